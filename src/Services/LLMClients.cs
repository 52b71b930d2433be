using bosxixi.Toolkit14;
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
    public static Task<string> GetCurrentModelGPTPathAsync() => throw new NotImplementedException();
}

public class WordsIAsyncEnumerable : IAsyncEnumerable<string>
{
    private readonly WordsIAsyncEnumerator _content;

    public WordsIAsyncEnumerable(WordsIAsyncEnumerator content)
    {
        _content = content;
    }

    public Action<string> FinishedCallback { get; set; }

    public Action ReadyCallback { get; set; }

    public string[] Images { get; }

    public object References { get; }

    public IAsyncEnumerator<string> GetAsyncEnumerator(CancellationToken cancellationToken = default) => _content;

    public class WordsIAsyncEnumerator : IAsyncEnumerator<string>
    {
        public event EventHandler<string> Added;

        public int StopSeconds { get; set; }

        public string Current => throw new NotImplementedException();

        public void AddItem(string item) => throw new NotImplementedException();

        public string GetFullText() => throw new NotImplementedException();

        public ValueTask<bool> MoveNextAsync() => throw new NotImplementedException();

        public ValueTask DisposeAsync() => throw new NotImplementedException();
    }
}

public class OllamaGPTClient : IGPTClient
{
    public OllamaGPTClient(ICustomEvent customEvent) { }
    public string GGUF { get; set; }
    public IRAGService RAGService { get; set; }
    public string ModelName { get; }
    public Task<bool> CreateNewSession(string systemPrompt) => throw new NotImplementedException();
    public IAsyncEnumerable<string> InferAsync(string prompt, string[] images, CancellationToken token) => throw new NotImplementedException();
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
