/*
 * Chat clients that stream a model's answer word by word into a WordsIAsyncEnumerable.
 * OllamaGPTClient holds the flow: CreateNewSession picks a model and resets `history`, then each
 * InferAsync runs on a background task that adds retrieved context, appends the user message,
 * reads words from StreamAsync, pushes each to the enumerator on the UI thread, and finally
 * records the reply and finishes the stream. The subclasses reuse that flow and override only the
 * host, model choice, headers, URLs, message shape or stream parsing. LlamaGPTClient replaces
 * StreamAsync with an in-process session. CreateNewSession must succeed before InferAsync, since
 * the model name and history it sets are what the request is built from.
 */
using System.Runtime.CompilerServices;
using System.Text;
using bosxixi.Toolkit;
using bosxixi.Toolkit14;
using Newtonsoft.Json.Linq;
using WhisperUI;
using PDFAnalyzer.VectorDB;
using LLama;
using LLama.Common;
using LLama.Transformers;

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
    /// <summary>
    /// The single enumerator that every GetAsyncEnumerator call returns, so a second enumeration
    /// continues from where the first stopped instead of starting over.
    /// </summary>
    private readonly WordsIAsyncEnumerator _content;
    private Action<string> _finishedCallback;

    public WordsIAsyncEnumerable(WordsIAsyncEnumerator content)
    {
        _content = content;
        // `_ready` flips on the first Added event, so ReadyCallback runs once per stream no matter
        // how many words follow.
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
        // Each get wraps the stored callback in a new delegate that completes the enumerator
        // first. An unset callback reads as null, which is how InferAsync knows to complete the
        // stream itself.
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
        /// <summary>
        /// `_items` is locked because AddItem and MoveNextAsync can run on different threads.
        /// `_signal` gets one release per added word and one from Complete, so a waiting reader
        /// wakes for either.
        /// </summary>
        private readonly List<string> _items = new();
        private readonly SemaphoreSlim _signal = new(0);
        private int _position = -1;
        private bool _completed;

        public event EventHandler<string> Added;

        /// <summary>
        /// The number of seconds MoveNextAsync waits for a new word or Complete before ending the
        /// stream anyway.
        /// </summary>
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

        /// <summary>
        /// Trace: with words A and B added, the signal count is 2. The first two calls return A and
        /// B. A third call finds no item and consumes the two leftover releases, looping once for
        /// each. It then really waits for the next word, for Complete, or for the timeout.
        /// </summary>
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
                // A WaitAsync timeout returns false, so the stream ends after StopSeconds without
                // a word even if Complete never comes.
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
    /// <summary>
    /// Anonymous message objects serialized as the request's `messages`. They accumulate across
    /// InferAsync calls, so each request carries the whole conversation.
    /// </summary>
    protected readonly List<object> history = new();
    /// <summary>
    /// Shared by all instances with no timeout, because streamed answers can run long; requests are
    /// ended through their cancellation token instead.
    /// </summary>
    protected static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public OllamaGPTClient(ICustomEvent customEvent)
    {
        this.customEvent = customEvent;
    }

    /// <summary>
    /// The model file path that LlamaGPTClient loads.
    /// </summary>
    public string GGUF { get; set; }
    public IRAGService RAGService { get; set; }
    public string ModelName { get; protected set; }

    /// <summary>
    /// Trailing slashes are trimmed so that paths appended as "/api/..." don't double the slash.
    /// </summary>
    protected virtual string Host => AppGlobalSettings.OllamaHost.TrimEnd('/');

    protected virtual string WantedModel => AppGlobalSettings.OllamaModel;

    /// <summary>The models the server offers.</summary>
    protected virtual async Task<string[]> ModelsAsync() =>
        JObject.Parse(await http.GetStringAsync($"{Host}/api/tags"))["models"]?.Select(m => (string)m["name"]).ToArray() ?? [];

    /// <summary>
    /// Ollama's form: images go as an array of base64 strings beside the text, each file read
    /// whole.
    /// </summary>
    protected virtual object UserMessage(string prompt, string[] images) => images is { Length: > 0 }
        ? new { role = "user", content = prompt, images = images.Select(i => Convert.ToBase64String(File.ReadAllBytes(i))).ToArray() }
        : new { role = "user", content = prompt };

    /// <summary>
    /// Starts a conversation with the system prompt on the configured model, or the server's first one;
    /// false when the server doesn't answer or has no model.
    /// </summary>
    public virtual async Task<bool> CreateNewSession(string systemPrompt)
    {
        try
        {
            var models = await ModelsAsync();
            // A case-insensitive match of the wanted model wins. Otherwise the first listed model
            // is used, and an empty list leaves null.
            ModelName = models.FirstOrDefault(m => m.IsEqualToInsensitive(WantedModel)) ?? models.FirstOrDefault();
            if (ModelName is null)
            {
                return false;
            }
            // The history is cleared only once a model is found, so a failed call leaves the
            // previous conversation intact.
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
        // Not awaited, so InferAsync returns at once. The caller can still set FinishedCallback
        // afterwards, because it is read only when the stream ends.
        Task.Run(async () =>
        {
            var text = new StringBuilder();
            try
            {
                // With attached documents, the chunks most like the question go with it; they are the answer's References.
                (var asked, session.References) = await RagHelper.AddContextAsync(RAGService, prompt, token);
                // The user message is added before streaming, since the request sends the history
                // as it stands; LlamaGPTClient reads this entry back as history[^1].
                history.Add(UserMessage(asked, images));
                await foreach (var word in StreamAsync(token))
                {
                    text.Append(word);
                    // Words reach the enumerator on the UI thread, while `text` collects the same
                    // words on this background task.
                    IOC.RunAtUI(() => content.AddItem(word));
                }
                // The reply is recorded only when streaming finishes without an exception. After a
                // failure, the user message stays in the history with no answer.
                history.Add(new { role = "assistant", content = text.ToString() });
            }
            catch (Exception e)
            {
                customEvent.TrackError(e);
            }
            // This runs on success and on failure alike, so readers always see the stream end.
            // FinishedCallback gets whatever text arrived, which may be partial.
            IOC.RunAtUI(() =>
            {
                if (session.FinishedCallback is { } finished) finished(text.ToString());
                else content.Complete();
            });
        });
        return session;
    }

    protected virtual string ChatUrl => $"{Host}/api/chat";

    /// <summary>
    /// A hook for subclasses to add authentication headers to every request.
    /// </summary>
    protected virtual HttpRequestMessage Request(HttpMethod method, string url) => new(method, url);

    /// <summary>The lines of the server's streamed answer to the conversation so far.</summary>
    protected async IAsyncEnumerable<string> ChatLinesAsync([EnumeratorCancellation] CancellationToken token)
    {
        using var request = Request(HttpMethod.Post, ChatUrl);
        // The body holds the model name, the full history and stream = true.
        request.Content = new StringContent(new { model = ModelName, messages = history, stream = true }.ToJSONString(false), Encoding.UTF8, "application/json");
        // ResponseHeadersRead lets lines be read as they arrive instead of after the whole body. A
        // non-success status throws, and InferAsync's catch handles it.
        using var response = (await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)).EnsureSuccessStatusCode();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(token));
        string line;
        while ((line = await reader.ReadLineAsync(token)) is not null)
        {
            yield return line;
        }
    }

    /// <summary>The words of the answer to the conversation so far, as the server streams them.</summary>
    protected virtual async IAsyncEnumerable<string> StreamAsync([EnumeratorCancellation] CancellationToken token)
    {
        await foreach (var line in ChatLinesAsync(token))
        {
            if (line.IsEmptyItems()) continue;
            // Each Ollama line is a JSON object: the word is in message.content, and done = true
            // marks the last one.
            var chunk = JObject.Parse(line);
            var word = (string)chunk["message"]?["content"];
            if (word.IsNotEmptyItems()) yield return word;
            if ((bool?)chunk["done"] == true) yield break;
        }
    }

    public virtual void Dispose() { }
}

/// <summary>An Ollama server reached through a proxy: Ollama's API on the OllamaProxyHost setting.</summary>
public class OllamaGPTProxyClient(ICustomEvent customEvent) : OllamaGPTClient(customEvent)
{
    /// <summary>
    /// Only the host differs; the Ollama protocol and parsing are unchanged.
    /// </summary>
    protected override string Host => AppGlobalSettings.OllamaProxyHost.TrimEnd('/');
}

/// <summary>
/// OpenAI-style chat completions (Groq's API: {GroqHost}/models, streamed {GroqHost}/chat/completions) with the
/// GroqApiKey setting; no key, no session.
/// </summary>
public class GroqGPTClient(ICustomEvent customEvent) : OllamaGPTClient(customEvent)
{
    protected override string Host => AppGlobalSettings.GroqHost.TrimEnd('/');
    protected override string WantedModel => AppGlobalSettings.GroqModel;
    protected virtual string Key => AppGlobalSettings.GroqApiKey;
    protected virtual string ModelsUrl => $"{Host}/models";
    protected override string ChatUrl => $"{Host}/chat/completions";

    protected override HttpRequestMessage Request(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        // Bearer authentication with the API key.
        request.Headers.Authorization = new("Bearer", Key);
        return request;
    }

    protected override async Task<string[]> ModelsAsync()
    {
        // With no key or host, no model is offered, so CreateNewSession returns false.
        if (Key.IsEmptyItems() || Host.IsEmptyItems()) return [];
        using var response = (await http.SendAsync(Request(HttpMethod.Get, ModelsUrl))).EnsureSuccessStatusCode();
        // The OpenAI-style model list: data[].id.
        return JObject.Parse(await response.Content.ReadAsStringAsync())["data"]?.Select(m => (string)m["id"]).ToArray() ?? [];
    }

    /// <summary>
    /// OpenAI-style content parts: the text first, then each image as a base64 data URL labelled
    /// image/jpeg.
    /// </summary>
    protected override object UserMessage(string prompt, string[] images) => images is { Length: > 0 }
        ? new { role = "user", content = images.Select(i => (object)new { type = "image_url", image_url = new { url = "data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(i)) } }).Prepend(new { type = "text", text = prompt }).ToArray() }
        : new { role = "user", content = prompt };

    protected override async IAsyncEnumerable<string> StreamAsync([EnumeratorCancellation] CancellationToken token)
    {
        await foreach (var line in ChatLinesAsync(token))
        {
            // Server-sent events: "data: [DONE]" ends the answer, and other payload lines carry
            // the 6-character "data: " prefix before their JSON, whose word is
            // choices[0].delta.content.
            if (line == "data: [DONE]") yield break;
            if (!line.StartsWith("data: ")) continue;
            var word = (string)JObject.Parse(line[6..])["choices"]?[0]?["delta"]?["content"];
            if (word.IsNotEmptyItems()) yield return word;
        }
    }
}

/// <summary>
/// Azure OpenAI chat completions on the AzureOpenAIEndpoint, AzureOpenAIDeployment, AzureOpenAIKey and
/// AzureOpenAIApiVersion settings; the deployment is the model in use.
/// </summary>
public class AzureAIGPTClient(ICustomEvent customEvent) : GroqGPTClient(customEvent)
{
    protected override string Host => AppGlobalSettings.AzureOpenAIEndpoint.TrimEnd('/');
    protected override string WantedModel => AppGlobalSettings.AzureOpenAIDeployment;
    protected override string Key => AppGlobalSettings.AzureOpenAIKey;
    protected override string ModelsUrl => $"{Host}/openai/models?api-version={AppGlobalSettings.AzureOpenAIApiVersion}";
    /// <summary>
    /// The deployment goes into the path, so the chosen model name is not what selects the model
    /// here.
    /// </summary>
    protected override string ChatUrl => $"{Host}/openai/deployments/{WantedModel}/chat/completions?api-version={AppGlobalSettings.AzureOpenAIApiVersion}";

    protected override HttpRequestMessage Request(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        // Azure takes the key in an api-key header instead of a bearer token.
        request.Headers.Add("api-key", Key);
        return request;
    }

    /// <summary>
    /// The deployment is offered as the only model when the service lists any model at all. For
    /// example, deployment "x" and five listed models give ["x"], and CreateNewSession picks "x".
    /// </summary>
    protected override async Task<string[]> ModelsAsync() => WantedModel.IsNotEmptyItems() && (await base.ModelsAsync()).Length > 0 ? [WantedModel] : [];
}

/// <summary>
/// A local .gguf model run in process by LLamaSharp (CPU backend); no session where the file isn't there.
/// </summary>
public class LlamaGPTClient(ICustomEvent customEvent) : OllamaGPTClient(customEvent)
{
    private LLamaWeights _weights;
    private LLamaContext _context;
    private ChatSession _session;

    public bool IsCustomModel { get; set; }

    public override async Task<bool> CreateNewSession(string systemPrompt)
    {
        // A missing file returns before Dispose, so an already loaded model stays usable.
        if (!File.Exists(GGUF)) return false;
        try
        {
            Dispose();
            // The context size comes from a setting, cast to uint for ModelParams.
            var parameters = new ModelParams(GGUF) { ContextSize = (uint)AppGlobalSettings.XChatGPTChatLLMModelParamsContextSize };
            _weights = await LLamaWeights.LoadFromFileAsync(parameters);
            _context = _weights.CreateContext(parameters);
            var chat = new ChatHistory();
            if (systemPrompt.IsNotEmptyItems()) chat.AddMessage(AuthorRole.System, GPTCommon.WithLanguage(systemPrompt));
            // The system prompt starts the chat, and replies are formatted with the template that
            // the loaded weights provide.
            _session = new ChatSession(new InteractiveExecutor(_context), chat).WithHistoryTransform(new PromptTemplateTransformer(_weights, true));
            // For example, "/models/llama.gguf" gives "llama".
            ModelName = Path.GetFileNameWithoutExtension(GGUF);
            return true;
        }
        catch (Exception e)
        {
            this.customEvent.TrackError(e);
            return false;
        }
    }

    /// <summary>
    /// The local session keeps its own chat history, so only the newest history entry is sent; its
    /// content is read back by converting the anonymous object to a JObject. Generation stops after
    /// 1024 tokens or at the text of the end-of-sequence token.
    /// </summary>
    protected override IAsyncEnumerable<string> StreamAsync(CancellationToken token) =>
        _session.ChatAsync(new ChatHistory.Message(AuthorRole.User, (string)JObject.FromObject(history[^1])["content"]), new InferenceParams { MaxTokens = 1024, AntiPrompts = [_weights.Vocab.LLamaTokenToString(_weights.Vocab.EOS, true)] }, token);

    public override void Dispose()
    {
        _context?.Dispose();
        _weights?.Dispose();
    }
}
