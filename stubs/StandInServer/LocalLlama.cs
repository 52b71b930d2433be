// STAND-IN for the app's local LLM server: /api/llama/paths, /api/llama/ask and the SignalR hub /api/chatHub,
// on which each answer's words go out as ReceiveMessage(sid, word), one every 50 ms, before the whole answer is returned.
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer;

public static class LocalLlama
{
    /// <summary>The time the stand-in takes per word, as a model takes per token.</summary>
    private const int WordMilliseconds = 50;

    public class ChatHub : Hub
    {
    }

    public static void MapLocalLlama(this WebApplication app)
    {
        app.MapHub<ChatHub>("/api/chatHub");

        app.MapGet("/api/llama/paths", () => Results.Text(JsonConvert.SerializeObject(new { modelPath = Ollama.Model, embeddingPath = Ollama.Model }), "application/json"));

        app.MapPost("/api/llama/ask", async (HttpContext context, IHubContext<ChatHub> hub, string sid) =>
        {
            var body = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
            var answer = Answers.Answer(new JArray(new JObject { ["role"] = "user", ["content"] = body["prompt"] }));
            foreach (var word in Answers.Words(answer))
            {
                await hub.Clients.All.SendAsync("ReceiveMessage", sid, word);
                await Task.Delay(WordMilliseconds);
            }
            return Results.Text(JsonConvert.SerializeObject(answer), "application/json");
        });
    }
}
