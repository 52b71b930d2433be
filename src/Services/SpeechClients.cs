using bosxixi.Toolkit14;

namespace Apps.ChatGPT.Services;

/// <summary>
/// Turns text into a spoken WAV file.
/// </summary>
public interface ISpeechClient : IDisposable
{
    Task<string> SpeekAsync(string text, CancellationToken token);
}

public class WinRTSpeechService : ISpeechClient
{
    public WinRTSpeechService(ICustomEvent customEvent) { }
    public Task<bool> CreateNewSession(string sessionId) => throw new NotImplementedException();
    public Task<string> SpeekAsync(string text, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}

public class RemotePiperSpeechService : ISpeechClient
{
    public RemotePiperSpeechService(ICustomEvent customEvent) { }
    public Task<bool> CreateNewSession(string sessionId) => throw new NotImplementedException();
    public Task<string> SpeekAsync(string text, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}

public class AzureSpeechService : ISpeechClient
{
    public AzureSpeechService(ICustomEvent customEvent) { }
    public Task<bool> CreateNewSession(string sessionId) => throw new NotImplementedException();
    public Task<string> SpeekAsync(string text, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}

public class OneOffLocalPiperSpeechService : ISpeechClient
{
    public OneOffLocalPiperSpeechService(ICustomEvent customEvent) { }
    public Task<bool> CreateNewSession(string sessionId) => throw new NotImplementedException();
    public Task<string> SpeekAsync(string text, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}
