using System.Diagnostics;
using Microsoft.UI.Xaml.Data;
using SimpleInjector;
using Windows.Storage.Pickers;

namespace WhisperUI;

/// <summary>
/// The app's service container, and the way back to the UI thread.
/// </summary>
public static class IOC
{
    public static Container Container { get; } = new();

    /// <summary>
    /// Runs the action on the main window's UI thread: at once when already there, else queued.
    /// </summary>
    public static void RunAtUI(Action action)
    {
        var dispatcher = App.MainWindow?.DispatcherQueue;
        if (dispatcher is null || dispatcher.HasThreadAccess)
        {
            action();
        }
        else
        {
            dispatcher.TryEnqueue(() => action());
        }
    }
}

public static class GlobalApp
{
    /// <summary>
    /// Groups what this run of the app indexes.
    /// </summary>
    public static string CurrentGuid { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Base address of the app's local LLM server.
    /// </summary>
    public static string Host => AppGlobalSettings.LocalLLMServerHost.TrimEnd('/');

    /// <summary>
    /// Whether a picked or dropped file can be used: it is there and can be read.
    /// </summary>
    public static bool IsAvailable(StorageFile file)
    {
        return file is not null && File.Exists(file.Path);
    }

    /// <summary>
    /// Opens the file with the system's handler (xdg-open on Linux).
    /// </summary>
    public static Task OpenFileAsync(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ties a picker to the main window, as WinUI 3 desktop pickers need.
    /// </summary>
    public static void Initialize(FileOpenPicker picker)
    {
        if (App.MainWindow is not null)
        {
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        }
    }
}

/// <summary>
/// A converter that runs the function its parameter names. A trailing "_r" reverses a boolean
/// function. BoolVisibilityConverter_ shows an element for true.
/// </summary>
public sealed class FuncConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var name = parameter as string ?? string.Empty;
        var reversed = name.EndsWith("_r", StringComparison.Ordinal);
        if (name.StartsWith("BoolVisibilityConverter_", StringComparison.Ordinal))
        {
            return (value is true) != reversed ? Visibility.Visible : Visibility.Collapsed;
        }

        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
