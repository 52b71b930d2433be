using System.Diagnostics;
using bosxixi.Toolkit14;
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
