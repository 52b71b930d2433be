using System.Text;
using System.Xml.Linq;
using bosxixi.Toolkit;
using bosxixi.Toolkit14;
using CliWrap;
using Windows.Media.SpeechSynthesis;
using WhisperUI;

namespace Apps.ChatGPT.Services;

/// <summary>
/// Turns text into a spoken WAV file.
/// </summary>
public interface ISpeechClient : IDisposable
{
    Task<string> SpeakAsync(string text, CancellationToken token);
}

/// <summary>
/// What the speech services share: each sentence becomes a WAV file in the session's temporary folder;
/// a failed or cancelled one gives null, which the chat skips.
/// </summary>
public abstract class SpeechService : ISpeechClient
{
    protected static readonly HttpClient http = new();
    protected readonly ICustomEvent customEvent;
    private string _folder;

    protected SpeechService(ICustomEvent customEvent)
    {
        this.customEvent = customEvent;
    }

    /// <summary>False when the service isn't there; the chat then tries the next one.</summary>
    public async Task<bool> CreateNewSession(string sessionId)
    {
        _folder = Path.Combine(Path.GetTempPath(), "WhisperUI-speech", sessionId);
        try
        {
            return await IsAvailableAsync();
        }
        catch (Exception e)
        {
            customEvent.TrackError(e);
            return false;
        }
    }

    public async Task<string> SpeakAsync(string text, CancellationToken token)
    {
        try
        {
            var path = Path.Combine(Directory.CreateDirectory(_folder).FullName, $"{Guid.NewGuid():N}.wav");
            await SynthesizeAsync(text, path, token);
            return path;
        }
        catch (Exception e)
        {
            if (!token.IsCancellationRequested) customEvent.TrackError(e);
            return null;
        }
    }

    protected abstract Task<bool> IsAvailableAsync();

    protected abstract Task SynthesizeAsync(string text, string path, CancellationToken token);

    /// <summary>Sends the request and saves the WAV it answers with.</summary>
    protected static async Task SaveAsync(HttpRequestMessage request, string path, CancellationToken token)
    {
        using var response = await http.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file, token);
    }

    public virtual void Dispose()
    {
        try
        {
            if (_folder is not null && Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }
        catch (IOException e)
        {
            customEvent.TrackError(e);
        }
    }
}

/// <summary>The system's voices (Windows.Media.SpeechSynthesis); Uno doesn't run them on Linux.</summary>
public class WinRTSpeechService : SpeechService
{
    private SpeechSynthesizer _synthesizer;

    public WinRTSpeechService(ICustomEvent customEvent) : base(customEvent) { }

    protected override Task<bool> IsAvailableAsync()
    {
        _synthesizer = new SpeechSynthesizer();
        return Task.FromResult(SpeechSynthesizer.AllVoices.Count > 0);
    }

    protected override async Task SynthesizeAsync(string text, string path, CancellationToken token)
    {
        using var speech = await _synthesizer.SynthesizeTextToStreamAsync(text).AsTask(token);
        await using var file = File.Create(path);
        await speech.AsStreamForRead().CopyToAsync(file, token);
    }

    public override void Dispose()
    {
        _synthesizer?.Dispose();
        base.Dispose();
    }
}

/// <summary>A Piper HTTP server on PiperHost: POST / with {"text": ...} answers a WAV; GET /voices lists its voices.</summary>
public class RemotePiperSpeechService : SpeechService
{
    public RemotePiperSpeechService(ICustomEvent customEvent) : base(customEvent) { }

    private static string Host => AppGlobalSettings.PiperHost.TrimEnd('/');

    protected override async Task<bool> IsAvailableAsync() => (await http.GetAsync($"{Host}/voices")).IsSuccessStatusCode;

    protected override Task SynthesizeAsync(string text, string path, CancellationToken token) =>
        SaveAsync(new HttpRequestMessage(HttpMethod.Post, $"{Host}/") { Content = new StringContent(new { text }.ToJSONString(), Encoding.UTF8, "application/json") }, path, token);
}

/// <summary>Azure text to speech: SSML in the AzureSpeechVoice to AzureSpeechEndpoint with the AzureSpeechKey.</summary>
public class AzureSpeechService : SpeechService
{
    public AzureSpeechService(ICustomEvent customEvent) : base(customEvent) { }

    private static HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, $"{AppGlobalSettings.AzureSpeechEndpoint.TrimEnd('/')}/cognitiveservices/{path}");
        request.Headers.Add("Ocp-Apim-Subscription-Key", AppGlobalSettings.AzureSpeechKey);
        request.Headers.UserAgent.ParseAdd("speech-client");
        return request;
    }

    protected override async Task<bool> IsAvailableAsync() =>
        AppGlobalSettings.AzureSpeechKey.IsNotEmptyItems() && (await http.SendAsync(Request(HttpMethod.Get, "voices/list"))).IsSuccessStatusCode;

    protected override Task SynthesizeAsync(string text, string path, CancellationToken token)
    {
        var voice = AppGlobalSettings.AzureSpeechVoice;
        var ssml = new XElement("speak", new XAttribute("version", "1.0"), new XAttribute(XNamespace.Xml + "lang", string.Join('-', voice.Split('-').Take(2))),
            new XElement("voice", new XAttribute("name", voice), text));
        var request = Request(HttpMethod.Post, "v1");
        request.Content = new StringContent(ssml.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/ssml+xml");
        request.Headers.Add("X-Microsoft-OutputFormat", "riff-24khz-16bit-mono-pcm");
        return SaveAsync(request, path, token);
    }
}

/// <summary>The Piper program at PiperPath, run once per sentence: the text on its stdin, the voice PiperModel.</summary>
public class OneOffLocalPiperSpeechService : SpeechService
{
    public OneOffLocalPiperSpeechService(ICustomEvent customEvent) : base(customEvent) { }

    protected override Task<bool> IsAvailableAsync() => Task.FromResult(File.Exists(AppGlobalSettings.PiperPath));

    protected override Task SynthesizeAsync(string text, string path, CancellationToken token) =>
        Cli.Wrap(AppGlobalSettings.PiperPath).WithArguments(["--model", AppGlobalSettings.PiperModel, "--output_file", path])
            .WithStandardInputPipe(PipeSource.FromString(text)).ExecuteAsync(token);
}
