using System.Windows.Input;

namespace bosxixi.Toolkit14;

/// <summary>
/// Telemetry: named operations with key/value updates, events and errors.
/// </summary>
public interface ICustomEvent
{
    IDisposable StartOp(string operationName);

    void TrackError(Exception exception);

    void TrackEvent(string eventName, Dictionary<string, string> properties);
}

/// <summary>
/// What the app navigates with; the main window implements it.
/// </summary>
public interface INavigation
{
}

/// <summary>
/// A progress indicator that the view hands to a view model.
/// </summary>
public interface IRelativeProgressBar
{
    void Start();

    void Stop();

    void Cancel();
}

/// <summary>
/// A command that runs an asynchronous action and can always execute.
/// </summary>
public class SimpleCommand : ICommand
{
    private readonly Func<object, Task> _execute;

    public SimpleCommand(Func<object, Task> execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public async void Execute(object? parameter)
    {
        await _execute(parameter!);
    }
}

public static class EnumerableEmptyExtensions
{
    /// <summary>
    /// True for null or no items. Whitespace counts as items.
    /// </summary>
    public static bool IsEmptyItems<T>(this IEnumerable<T>? source)
    {
        return source is null || !source.Any();
    }

    public static bool IsNotEmptyItems<T>(this IEnumerable<T>? source)
    {
        return !source.IsEmptyItems();
    }
}
