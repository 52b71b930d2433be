using System.ComponentModel;
using System.Windows.Input;

namespace bosxixi.UI2;

/// <summary>
/// What gives access to the app's window; the main window implements it.
/// </summary>
public interface IWindowAccessor
{
}

/// <summary>
/// A command whose CanExecute is the conjunction of its predicates, re-evaluated whenever the
/// owner raises one of the named properties.
/// </summary>
public class XamlCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<object, bool>[] _canExecute;

    public XamlCommand(Action<T> execute)
    {
        _execute = execute;
        _canExecute = Array.Empty<Func<object, bool>>();
    }

    public XamlCommand(Action<T> execute, INotifyPropertyChanged owner, string[] propertyNames, Func<object, bool>[] canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
        owner.PropertyChanged += (s, e) =>
        {
            if (propertyNames.Contains(e.PropertyName))
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute.All(c => c(parameter!));

    public void Execute(object? parameter)
    {
        _execute(parameter is T value ? value : default!);
    }
}

public static class WinUI3Helper
{
    /// <summary>
    /// Shows a dialog with up to three buttons. The task ends after the dialog has closed and
    /// the chosen button's action has run.
    /// </summary>
    public static async Task DisplayDialogAsync(XamlRoot xamlRoot, object title, object content,
        DialogButtonAction primary, DialogButtonAction? secondary = null, DialogButtonAction? close = null)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = primary.Text,
            SecondaryButtonText = secondary?.Text ?? string.Empty,
            CloseButtonText = close?.Text ?? string.Empty,
            DefaultButton = ContentDialogButton.Primary,
        };

        var result = await dialog.ShowAsync();
        var chosen = result switch
        {
            ContentDialogResult.Primary => primary,
            ContentDialogResult.Secondary => secondary,
            _ => close,
        };
        chosen?.Action?.Invoke();
    }

    public class DialogButtonAction
    {
        public DialogButtonAction(string text, Action action)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }

        public Action Action { get; }
    }
}
