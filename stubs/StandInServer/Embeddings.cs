// STAND-IN for Ollama's embedding endpoint, /api/embed. No model runs here: each text's vector is its word
// counts hashed into Dimensions buckets, scaled to length 1, so texts sharing words lie close together.
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer;

public static class Embeddings
{
    public const int Dimensions = 256;

    public static void MapEmbeddings(this WebApplication app)
    {
        app.MapPost("/api/embed", async (HttpContext context) =>
        {
            var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
            var input = request["input"] is JArray array ? array.Select(t => (string)t) : [(string)request["input"]];
            var body = new { model = (string)request["model"], embeddings = input.Select(Embed) };
            return Results.Text(JsonConvert.SerializeObject(body), "application/json");
        });
    }

    private static float[] Embed(string text)
    {
        var vector = new float[Dimensions];
        foreach (Match word in Regex.Matches(text.ToLowerInvariant(), @"\w+"))
        {
            var hash = word.Value.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u);
            vector[hash % Dimensions]++;
        }
        var length = MathF.Sqrt(vector.Sum(v => v * v));
        return length == 0 ? vector : vector.Select(v => v / length).ToArray();
    }
}
