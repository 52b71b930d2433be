using System.Runtime.CompilerServices;
using System.Text;
using bosxixi.Toolkit;
using bosxixi.Toolkit14;
using Newtonsoft.Json.Linq;
using WhisperUI;
using PDFAnalyzer.VectorDB;

namespace Apps.ChatGPT.Services;

/// <summary>
/// A chat session with a language model.
/// </summary>
public interface IGPTClient : IDisposable
{
    IAsyncEnumerable<string> InferAsync(string prompt, string[] images, CancellationToken token);

    IRAGService RAGService { get; set; }

    string ModelName { get; }
}

public static class GPTCommon
{
    /// <summary>The folder of the local models (setting LocalLLMModelFolder), made when missing.</summary>
    public static Task<string> GetCurrentModelGPTPathAsync() => Task.FromResult(Directory.CreateDirectory(AppGlobalSettings.LocalLLMModelFolder).FullName);

    /// <summary>A system prompt's ###LANG### becomes the target language setting.</summary>
    public static string WithLanguage(string systemPrompt) => systemPrompt.Replace("###LANG###", AppGlobalSettings.TargetLanguage);
}

/// <summary>
/// A streamed answer: the client adds each word as it arrives (on the UI thread); the reader gets
/// them in order. The stream ends when the client finishes it, or after StopSeconds without a word.
/// </summary>
public class WordsIAsyncEnumerable : IAsyncEnumerable<string>
{
    private readonly WordsIAsyncEnumerator _content;
    private Action<string> _finishedCallback;

    public WordsIAsyncEnumerable(WordsIAsyncEnumerator content)
    {
        _content = content;
        _content.Added += (s, word) =>
        {
            if (!_ready)
            {
                _ready = true;
                ReadyCallback?.Invoke();
            }
        };
    }

    private bool _ready;

    /// <summary>Called with the whole answer when it is complete; calling it also ends the stream.</summary>
    public Action<string> FinishedCallback
    {
        get => _finishedCallback is null ? null : text =>
        {
            _content.Complete();
            _finishedCallback(text);
        };
        set => _finishedCallback = value;
    }

    /// <summary>Called on the first word.</summary>
    public Action ReadyCallback { get; set; }

    public string[] Images { get; set; }

    public object References { get; set; }

    public IAsyncEnumerator<string> GetAsyncEnumerator(CancellationToken cancellationToken = default) => _content;

    public class WordsIAsyncEnumerator : IAsyncEnumerator<string>
    {
        private readonly List<string> _items = new();
        private readonly SemaphoreSlim _signal = new(0);
        private int _position = -1;
        private bool _completed;

        public event EventHandler<string> Added;

        public int StopSeconds { get; set; } = 30;

        public string Current { get; private set; }

        public void AddItem(string item)
        {
            lock (_items)
            {
                _items.Add(item);
            }
            _signal.Release();
            Added?.Invoke(this, item);
        }

        /// <summary>No word follows.</summary>
        public void Complete()
        {
            _completed = true;
            _signal.Release();
        }

        public string GetFullText()
        {
            lock (_items)
            {
                return string.Concat(_items);
            }
        }

        public async ValueTask<bool> MoveNextAsync()
        {
            while (true)
            {
                lock (_items)
                {
                    if (_position + 1 < _items.Count)
                    {
                        Current = _items[++_position];
                        return true;
                    }
                }
                if (_completed || !await _signal.WaitAsync(TimeSpan.FromSeconds(StopSeconds)))
                {
                    return false;
                }
            }
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

/// <summary>
/// A chat session with an Ollama server (its /api/tags and streamed /api/chat), on the OllamaHost setting.
/// </summary>
public class OllamaGPTClient : IGPTClient
{
    protected readonly ICustomEvent customEvent;
    protected readonly List<object> history = new();
    protected static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public OllamaGPTClient(ICustomEvent customEvent)
    {
        this.customEvent = customEvent;
    }

    public string GGUF { get; set; }
    public IRAGService RAGService { get; set; }
    public string ModelName { get; protected set; }

    protected virtual string Host => AppGlobalSettings.OllamaHost.TrimEnd('/');

    /// <summary>
    /// Starts a conversation with the system prompt on the configured model, or the server's first one;
    /// false when the server doesn't answer or has no model.
    /// </summary>
    public virtual async Task<bool> CreateNewSession(string systemPrompt)
    {
        try
        {
            var tags = JObject.Parse(await http.GetStringAsync($"{Host}/api/tags"));
            var models = tags["models"]?.Select(m => (string)m["name"]).ToArray() ?? Array.Empty<string>();
            ModelName = models.FirstOrDefault(m => m.IsEqualToInsensitive(AppGlobalSettings.OllamaModel)) ?? models.FirstOrDefault();
            if (ModelName is null)
            {
                return false;
            }
            history.Clear();
            if (systemPrompt.IsNotEmptyItems())
            {
                history.Add(new { role = "system", content = GPTCommon.WithLanguage(systemPrompt) });
            }
            return true;
        }
        catch (Exception e)
        {
            customEvent.TrackError(e);
            return false;
        }
    }

    public IAsyncEnumerable<string> InferAsync(string prompt, string[] images, CancellationToken token)
    {
        var content = new WordsIAsyncEnumerable.WordsIAsyncEnumerator { StopSeconds = AppGlobalSettings.XChatGPTChatLLMStopSeconds };
        var session = new WordsIAsyncEnumerable(content) { Images = images };
        Task.Run(async () =>
        {
            var text = new StringBuilder();
            try
            {
                // With attached documents, the chunks most like the question go with it; they are the answer's References.
                (var asked, session.References) = await RagHelper.AddContextAsync(RAGService, prompt, token);
                history.Add(images is { Length: > 0 }
                    ? new { role = "user", content = asked, images = images.Select(i => Convert.ToBase64String(File.ReadAllBytes(i))).ToArray() }
                    : new { role = "user", content = asked });
                await foreach (var word in StreamAsync(token))
                {
                    text.Append(word);
                    IOC.RunAtUI(() => content.AddItem(word));
                }
                history.Add(new { role = "assistant", content = text.ToString() });
            }
            catch (Exception e)
            {
                customEvent.TrackError(e);
            }
            IOC.RunAtUI(() =>
            {
                if (session.FinishedCallback is { } finished) finished(text.ToString());
                else content.Complete();
            });
        });
        return session;
    }

    /// <summary>The words of the answer to the conversation so far, as the server streams them.</summary>
    protected virtual async IAsyncEnumerable<string> StreamAsync([EnumeratorCancellation] CancellationToken token)
    {
        var body = new { model = ModelName, messages = history, stream = true }.ToJSONString(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Host}/api/chat") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(token));
        string line;
        while ((line = await reader.ReadLineAsync(token)) is not null)
        {
            if (line.IsEmptyItems()) continue;
            var chunk = JObject.Parse(line);
            var word = (string)chunk["message"]?["content"];
            if (word.IsNotEmptyItems()) yield return word;
            if ((bool?)chunk["done"] == true) yield break;
        }
    }

    public void Dispose() { }
}

public class OllamaGPTProxyClient : IGPTClient
{
    public OllamaGPTProxyClient(ICustomEvent customEvent) { }
    public IRAGService RAGService { get; set; }
    public string ModelName { get; }
    public Task<bool> CreateNewSession(string systemPrompt) => throw new NotImplementedException();
    public IAsyncEnumerable<string> InferAsync(string prompt, string[] images, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}

public class GroqGPTClient : IGPTClient
{
    public GroqGPTClient(ICustomEvent customEvent) { }
    public IRAGService RAGService { get; set; }
    public string ModelName { get; }
    public Task<bool> CreateNewSession(string systemPrompt) => throw new NotImplementedException();
    public IAsyncEnumerable<string> InferAsync(string prompt, string[] images, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}

public class AzureAIGPTClient : IGPTClient
{
    public AzureAIGPTClient(ICustomEvent customEvent) { }
    public IRAGService RAGService { get; set; }
    public string ModelName { get; }
    public Task<bool> CreateNewSession(string systemPrompt) => throw new NotImplementedException();
    public IAsyncEnumerable<string> InferAsync(string prompt, string[] images, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}

public class LlamaGPTClient : IGPTClient
{
    public LlamaGPTClient(ICustomEvent customEvent) { }
    public string GGUF { get; set; }
    public bool IsCustomModel { get; set; }
    public IRAGService RAGService { get; set; }
    public string ModelName { get; }
    public Task<bool> CreateNewSession(string systemPrompt) => throw new NotImplementedException();
    public IAsyncEnumerable<string> InferAsync(string prompt, string[] images, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}
