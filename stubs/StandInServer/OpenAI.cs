// STAND-IN for OpenAI-style chat completion servers: Groq (/openai/v1/models, /openai/v1/chat/completions) and
// Azure OpenAI (/openai/models, /openai/deployments/{deployment}/chat/completions?api-version=...), streamed
// as server-sent events when asked. A key header must be there; its value isn't checked.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer;

public static class OpenAI
{
    public static void MapOpenAI(this WebApplication app)
    {
        app.MapGet("/openai/v1/models", (HttpContext context) => Models(context, "Authorization"));
        app.MapGet("/openai/models", (HttpContext context) => Models(context, "api-key"));
        app.MapPost("/openai/v1/chat/completions", (HttpContext context) => Chat(context, "Authorization", null));
        app.MapPost("/openai/deployments/{deployment}/chat/completions", (HttpContext context, string deployment) => Chat(context, "api-key", deployment));
    }

    private static IResult Models(HttpContext context, string keyHeader) => context.Request.Headers.ContainsKey(keyHeader)
        ? Results.Text(JsonConvert.SerializeObject(new { @object = "list", data = new[] { new { id = Ollama.Model, @object = "model" } } }), "application/json")
        : Results.Unauthorized();

    private static async Task Chat(HttpContext context, string keyHeader, string deployment)
    {
        // Only the presence of the key header is checked, and its value is ignored, unlike the
        // real services, which reject an invalid key with 401.
        if (!context.Request.Headers.ContainsKey(keyHeader) || deployment is not null && !context.Request.Query.ContainsKey("api-version"))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
        var answer = Answers.Answer((JArray)request["messages"]);
        var model = deployment ?? (string)request["model"] ?? Ollama.Model;
        if ((bool?)request["stream"] != true)
        {
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonConvert.SerializeObject(new
            {
                @object = "chat.completion", model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
            }));
            return;
        }
        context.Response.ContentType = "text/event-stream";
        foreach (var word in Answers.Words(answer))
        {
            await context.Response.WriteAsync(Chunk(model, new { content = word }, null));
            await context.Response.Body.FlushAsync();
        }
        await context.Response.WriteAsync(Chunk(model, new { }, "stop") + "data: [DONE]\n\n");
    }

    private static string Chunk(string model, object delta, string finish) =>
        "data: " + JsonConvert.SerializeObject(new { @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta, finish_reason = finish } } }) + "\n\n";
}
