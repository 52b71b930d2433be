/*
 * Shared xUnit fixture that, once per test collection, points the settings file at a per-process
 * temp path, starts the StandInServer DLL on a free loopback port and, when an X display opens,
 * runs the app's host on a background thread. Tests in the App collection receive it through
 * AppCollection and pass their bodies to RunOnUI, which queues them on the main window's
 * dispatcher. A failed start does not throw: the message is kept in _startError and every RunOnUI
 * call fails with it. Dispose kills the server's process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

namespace WhisperUI.Tests;

/// <summary>
/// Starts the stand-in server and the app's own host once per run, the host on a thread of its own, and runs
/// test bodies on its UI thread. Every server setting points at the stand-in.
/// </summary>
public sealed class AppFixture : IDisposable
{
    private readonly Process _standIn;

    /// <summary>The stand-in server's address, http://127.0.0.1:port.</summary>
    public string StandInUrl { get; }

    /// <summary>A free port on 127.0.0.1.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS choose the port; the listener stops right away, so the port is only
        // reported and not held.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string? display);

    private readonly string? _startError;

    public AppFixture()
    {
        // Set before the host starts, so each test process gets its own settings JSON, e.g.
        // whisperui-tests-4242.json in the temp folder for process 4242.
        Environment.SetEnvironmentVariable("WHISPERUI_SETTINGS", Path.Combine(Path.GetTempPath(), $"whisperui-tests-{Environment.ProcessId}.json"));
        StandInUrl = $"http://127.0.0.1:{FreePort()}";
        // From a base such as tests/WhisperUI.Tests/bin/Debug/net10.0/ the five ../ reach the
        // repository root, and the configuration name is the folder above BaseDirectory (Debug
        // here), so the server DLL comes from the same configuration's output.
        var standIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/StandInServer/bin",
            Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!), "net10.0/StandInServer.dll"));
        _standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{standIn}\" --urls {StandInUrl}") { RedirectStandardOutput = true })!;
        // Output is redirected and drained with an empty handler, so the child's log lines are
        // read and dropped rather than left to fill the pipe.
        _standIn.OutputDataReceived += (s, e) => { };
        _standIn.BeginOutputReadLine();
        AppGlobalSettings.OllamaHost = StandInUrl;

        var display = Environment.GetEnvironmentVariable("DISPLAY");
        // With DISPLAY unset or naming no reachable X server, the error is stored and the
        // constructor returns. The fixture still builds, and each UI test then fails in RunOnUI
        // with this message.
        if (string.IsNullOrEmpty(display) || XOpenDisplay(display) == IntPtr.Zero)
        {
            _startError = $"No X server at DISPLAY='{display}': run the tests under xvfb-run.";
            return;
        }

        // Run blocks for the host's lifetime, so it gets its own thread, marked background so it
        // does not keep the test process alive.
        var thread = new Thread(() => Program.BuildHost().Run()) { IsBackground = true, Name = "Uno host" };
        thread.Start();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Both waits share one 60-second deadline. The first waits for the main window's content,
        // and the second waits until a GET of /api/tags on the server completes without an
        // exception.
        while (App.MainWindow?.Content is null && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
        }
        using var probe = new HttpClient();
        while (DateTime.UtcNow < deadline && !probe.GetAsync(StandInUrl + "/api/tags").ContinueWith(t => t.IsCompletedSuccessfully).Result)
        {
            Thread.Sleep(100);
        }
        // Only the window is checked here, so a server that never answered leaves no start error.
        if (App.MainWindow?.Content is null)
        {
            _startError = "The app's main window did not come up within 60 s.";
        }
    }

    public MainWindow Window => App.MainWindow!;

    public void Dispose()
    {
        _standIn.Kill(true);
    }

    /// <summary>Runs <paramref name="body"/> on the app's UI thread and waits for it.</summary>
    public async Task RunOnUI(Func<Task> body, int timeoutSeconds = 60)
    {
        Assert.True(_startError is null, _startError);
        // Continuations run asynchronously so completing done on the UI thread does not resume the
        // awaiting test code inline there.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var queued = Window.DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                await body();
                done.TrySetResult();
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        });
        Assert.True(queued, "The UI dispatcher refused the test body.");
        // Whichever task finishes first is compared with done.Task. The final await then rethrows
        // any exception the body stored through TrySetException.
        var finished = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds)));
        Assert.True(finished == done.Task, $"The test body did not finish within {timeoutSeconds} s.");
        await done.Task;
    }
}

[CollectionDefinition(Name)]
public sealed class AppCollection : ICollectionFixture<AppFixture>
{
    public const string Name = "App";
}
