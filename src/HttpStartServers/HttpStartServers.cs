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

public class LocalLLMHttpStartServer : IHttpStartServer, ICanUseGPU
{
    public bool UseGPU { get; set; }

    public Task StartServerAsync() => throw new NotImplementedException();
}

public class HotKeyHttpStartServerMini
{
    public event EventHandler<string> SignalReceived;

    public Task StartServerAsync() => throw new NotImplementedException();
}

public class RagHttpStartServerMini
{
    public static RagHttpStartServerMini Instance { get; private set; }

    public string Host { get; }

    public Task StartServerAsync() => throw new NotImplementedException();
}
