using System.Net;
using System.Text;
using bosxixi.Toolkit;
using PDFAnalyzer.VectorDB;
using WhisperUI;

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

/// <summary>
/// The app's RAG search server, on localhost at the RagServerPort setting. GET /api/rag/search?f=file&amp;q=query
/// answers SearchHit JSON: the file's whole text for [COMMAND_GETALL], else its lines most similar to the query
/// (embedded with model e; the lines' vectors are kept in folder r under the file hash fs).
/// </summary>
public class RagHttpStartServerMini
{
    private readonly HttpListener _listener = new();

    public RagHttpStartServerMini()
    {
        Instance = this;
    }

    public static RagHttpStartServerMini Instance { get; private set; }

    public string Host { get; } = $"http://localhost:{AppGlobalSettings.RagServerPort}";

    public Task StartServerAsync()
    {
        _listener.Prefixes.Add(Host + "/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(() => AnswerAsync(context));
            }
        });
        return Task.CompletedTask;
    }

    private static async Task AnswerAsync(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            var query = context.Request.QueryString;
            if (context.Request.Url!.AbsolutePath != "/api/rag/search")
            {
                response.StatusCode = 404;
                return;
            }
            var text = await File.ReadAllTextAsync(query["f"]!);
            SearchHit[] hits;
            if (query["q"] == "[COMMAND_GETALL]")
            {
                hits = [new SearchHit { Text = text }];
            }
            else
            {
                var index = Path.Combine(query["r"]!, query["fs"] + ".json");
                var lines = File.Exists(index) ? (await File.ReadAllTextAsync(index)).FromJSONObject<SqlVectorRecord[]>() : null;
                if (lines is null)
                {
                    var texts = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var vectors = await RagHelper.EmbedAsync(texts, query["e"]);
                    lines = texts.Select((t, i) => new SqlVectorRecord(i.ToString(), vectors[i], t)).ToArray();
                    Directory.CreateDirectory(query["r"]!);
                    await File.WriteAllTextAsync(index, lines.ToJSONString());
                }
                var vector = (await RagHelper.EmbedAsync([query["q"]], query["e"]))[0];
                hits = lines.OrderByDescending(l => RagHelper.CosineSimilarity(vector, l.Vectors)).Take(RagHelper.TopHits)
                    .Select(l => new SearchHit { Text = l.Text }).ToArray();
            }
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(hits.ToJSONString()));
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(e.Message));
        }
    }
}
