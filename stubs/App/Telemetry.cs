// Stand-in for the app's telemetry service (an outside service that can't be had here): every
// operation, its updates, events and errors are written to the log (standard error) instead of
// being sent anywhere.
using System.Text;

namespace bosxixi.Toolkit14;

public sealed class LogCustomEvent : ICustomEvent
{
    public IDisposable StartOp(string operationName) => new TelemetryOperation(operationName);

    public void TrackError(Exception exception) => XamarinExtension.TrackError(exception);

    public void TrackEvent(string eventName, Dictionary<string, string> properties)
    {
        TelemetryLog.Write($"event {eventName} {string.Join(", ", properties.Select(c => $"{c.Key}={c.Value}"))}");
    }
}

/// <summary>
/// One named operation; its updates are written when it ends.
/// </summary>
public sealed class TelemetryOperation : IDisposable
{
    private readonly StringBuilder _updates = new();
    private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();

    public TelemetryOperation(string name)
    {
        Name = name;
        TelemetryLog.Write($"start {name}");
    }

    public string Name { get; }

    public void AddUpdate(string key, string value)
    {
        lock (_updates)
        {
            _updates.Append($" {key}={value}");
        }
    }

    public void Dispose()
    {
        TelemetryLog.Write($"end {Name} ({_watch.ElapsedMilliseconds} ms){_updates}");
    }
}

public static class XamarinExtension
{
    public static void AddUpdate(IDisposable operation, string key, string value)
    {
        (operation as TelemetryOperation)?.AddUpdate(key, value);
    }

    public static void TrackError(Exception exception)
    {
        TelemetryLog.Write($"error {exception.GetType().Name}: {exception.Message}");
    }
}

internal static class TelemetryLog
{
    public static void Write(string line)
    {
        Console.Error.WriteLine($"[telemetry {DateTime.Now:HH:mm:ss}] {line}");
    }
}
