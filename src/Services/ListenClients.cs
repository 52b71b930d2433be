using System.Text;
using bosxixi.Toolkit14;
using Newtonsoft.Json.Linq;
using Whisper.net;
using WhisperUI;

namespace Apps.ChatGPT.Services;

/// <summary>
/// Turns a recorded WAV file into text.
/// </summary>
public interface IListenClient : IDisposable
{
    Task<string> TranscribeAsync(string audioPath, CancellationToken token);
}

/// <summary>
/// A whisper speech-recognition server (whisper.cpp's server: POST /inference with the WAV as the multipart
/// "file", answering {"text": ...}) at the setting XChatGPTListenHost.
/// </summary>
public class RemoteWhisperListenClient : IListenClient
{
    private readonly HttpClient _http = new();

    public RemoteWhisperListenClient(ICustomEvent customEvent) { }

    /// <summary>True when the host answers at all.</summary>
    public async Task<bool> CreateNewSession(string sessionId)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var _ = await _http.GetAsync(AppGlobalSettings.XChatGPTListenHost, timeout.Token);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<string> TranscribeAsync(string audioPath, CancellationToken token)
    {
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(await File.ReadAllBytesAsync(audioPath, token)), "file", Path.GetFileName(audioPath) },
            { new StringContent("json"), "response_format" },
        };
        using var response = await _http.PostAsync($"{AppGlobalSettings.XChatGPTListenHost.TrimEnd('/')}/inference", form, token);
        response.EnsureSuccessStatusCode();
        return ((string?)JObject.Parse(await response.Content.ReadAsStringAsync(token))["text"])?.Trim() ?? string.Empty;
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Whisper.net on the ggml model file that the setting XChatGPTListenModelPath names.
/// </summary>
public class LocalWhisperListenClient : IListenClient
{
    private WhisperFactory? _factory;

    public LocalWhisperListenClient(ICustomEvent customEvent) { }

    /// <summary>False when no model file is there.</summary>
    public Task<bool> CreateNewSession(string sessionId)
    {
        var model = AppGlobalSettings.XChatGPTListenModelPath;
        if (!File.Exists(model))
        {
            return Task.FromResult(false);
        }

        _factory = WhisperFactory.FromPath(model);
        return Task.FromResult(true);
    }

    public async Task<string> TranscribeAsync(string audioPath, CancellationToken token)
    {
        using var processor = _factory!.CreateBuilder().WithLanguage("auto").Build();
        using var wav = File.OpenRead(audioPath);
        var text = new StringBuilder();
        await foreach (var segment in processor.ProcessAsync(wav, token))
        {
            text.Append(segment.Text);
        }

        return text.ToString().Trim();
    }

    public void Dispose() => _factory?.Dispose();
}
