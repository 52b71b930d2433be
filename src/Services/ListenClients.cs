using bosxixi.Toolkit14;

namespace Apps.ChatGPT.Services;

/// <summary>
/// Turns a recorded WAV file into text.
/// </summary>
public interface IListenClient : IDisposable
{
    Task<string> TranscribeAsync(string audioPath, CancellationToken token);
}

public class RemoteWhisperListenClient : IListenClient
{
    public RemoteWhisperListenClient(ICustomEvent customEvent) { }
    public Task<bool> CreateNewSession(string sessionId) => throw new NotImplementedException();
    public Task<string> TranscribeAsync(string audioPath, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}

public class LocalWhisperListenClient : IListenClient
{
    public LocalWhisperListenClient(ICustomEvent customEvent) { }
    public Task<bool> CreateNewSession(string sessionId) => throw new NotImplementedException();
    public Task<string> TranscribeAsync(string audioPath, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}
