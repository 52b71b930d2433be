// STAND-IN for an Ollama server: /api/tags and /api/chat (streamed as NDJSON, or whole).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer;

public static class Ollama
{
    public const string Model = "stand-in";

    public static void MapOllama(this WebApplication app)
    {
        // Unlike Ollama's list, the one model here has no size, digest or details.
        app.MapGet("/api/tags", () => Results.Text(JsonConvert.SerializeObject(new { models = new[] { new { name = Model, model = Model } } }), "application/json"));

        app.MapPost("/api/chat", async (HttpContext context) =>
        {
            var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
            var answer = Answers.Answer((JArray)request["messages"]);
            var model = (string)request["model"] ?? Model;
            context.Response.ContentType = "application/x-ndjson";
            if ((bool?)request["stream"] == false)
            {
                await context.Response.WriteAsync(Chunk(model, answer, true));
                return;
            }
            foreach (var word in Answers.Words(answer))
            {
                await context.Response.WriteAsync(Chunk(model, word, false));
                await context.Response.Body.FlushAsync();
            }
            await context.Response.WriteAsync(Chunk(model, string.Empty, true));
        });
    }

    /// <summary>
    /// Unlike Ollama's chunks, these have no created_at and no final timing counts.
    /// </summary>
    private static string Chunk(string model, string content, bool done) =>
        JsonConvert.SerializeObject(new { model, message = new { role = "assistant", content }, done }) + "\n";
}
