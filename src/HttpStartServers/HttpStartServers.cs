using System.Diagnostics;
using bosxixi.Toolkit14;

namespace WhisperUI.HttpStartServers;

/// <summary>
/// Starts the app's local LLM server.
/// </summary>
public interface IHttpStartServer
{
    Task StartServerAsync();
}

public interface ICanUseGPU
{
    bool UseGPU { get; set; }
}

/// <summary>
/// Starts the program that the LocalLLMServerCommand setting names (a command line) on GlobalApp.Host, told
/// whether to use the GPU, unless a server already answers there; it returns at once and the server stops
/// with the app.
/// </summary>
public class LocalLLMHttpStartServer : IHttpStartServer, ICanUseGPU
{
    public bool UseGPU { get; set; }

    public async Task StartServerAsync()
    {
        var command = AppGlobalSettings.LocalLLMServerCommand.Trim();
        if (command.IsEmptyItems() || (await bosxixi.ScorpioPlayer.Core.Extension.GetUrlStringAsync(GlobalApp.Host + "/api/llama/paths")).IsNotEmptyItems())
        {
            return;
        }

        var quoted = command.StartsWith('"');
        var end = quoted ? command.IndexOf('"', 1) : command.IndexOf(' ');
        var file = end < 0 ? command.Trim('"') : command[(quoted ? 1 : 0)..end];
        var arguments = end < 0 ? string.Empty : command[(end + 1)..];
        var server = Process.Start(new ProcessStartInfo(file, $"{arguments} --urls {GlobalApp.Host} --usegpu {UseGPU}"));
        AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Kill();
    }
}

/// <summary>
/// Lets another program send record signals: each request to http://127.0.0.1:{XChatGPTHotkeyPort}/ raises
/// SignalReceived with its body as the signal ("signal received" starts a recording, any other stops it).
/// </summary>
public class HotKeyHttpStartServerMini
{
    private readonly System.Net.HttpListener _listener = new();

    public event EventHandler<string> SignalReceived;

    /// <summary>Returns once the port listens; requests are then served in the background.</summary>
    public Task StartServerAsync()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{AppGlobalSettings.XChatGPTHotkeyPort}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    var signal = (await reader.ReadToEndAsync()).Trim();
                    context.Response.Close();
                    SignalReceived?.Invoke(this, signal);
                }
            }
        });
        return Task.CompletedTask;
    }
}

public class RagHttpStartServerMini
{
    public static RagHttpStartServerMini Instance { get; private set; }

    public string Host { get; }

    public Task StartServerAsync() => throw new NotImplementedException();
}
