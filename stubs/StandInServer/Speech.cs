// STAND-IN for the remote text-to-speech services: a Piper HTTP server (GET /voices, POST / with {"text": ...})
// and Azure text to speech (GET /cognitiveservices/voices/list, POST /cognitiveservices/v1 with SSML, both with
// the Ocp-Apim-Subscription-Key header). Debian's espeak-ng speaks the text; the WAV it writes is the answer.
using System.Diagnostics;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace StandInServer;

public static class Speech
{
    public static void MapSpeech(this WebApplication app)
    {
        app.MapGet("/voices", async () => Results.Json((await Voices()).DistinctBy(v => v.ShortName).ToDictionary(v => v.ShortName, v => new { language = v.Locale })));
        app.MapPost("/", async Task<IResult> (HttpContext context) =>
            Results.File(await Espeak((string)JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync())["text"]), "audio/wav"));

        app.MapGet("/cognitiveservices/voices/list", async Task<IResult> (HttpContext context) =>
            HasKey(context) ? Results.Json(await Voices()) : Results.Unauthorized());
        app.MapPost("/cognitiveservices/v1", async Task<IResult> (HttpContext context) =>
            HasKey(context) ? Results.File(await Espeak(XElement.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()).Value), "audio/wav") : Results.Unauthorized());
    }

    private static bool HasKey(HttpContext context) => !string.IsNullOrEmpty(context.Request.Headers["Ocp-Apim-Subscription-Key"]);

    /// <summary>espeak-ng's voices (espeak-ng --voices: Pty Language Age/Gender VoiceName File ...).</summary>
    private record Voice(string ShortName, string Locale, string Gender);

    private static async Task<Voice[]> Voices()
    {
        var lines = (await Run(new ProcessStartInfo("espeak-ng", "--voices") { RedirectStandardOutput = true })).Split('\n').Skip(1);
        return lines.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(c => c.Length > 3)
            .Select(c => new Voice(c[3], c[1], c[2].EndsWith('F') ? "Female" : "Male")).ToArray();
    }

    /// <summary>The text spoken by espeak-ng, as a WAV file's bytes.</summary>
    private static async Task<byte[]> Espeak(string text)
    {
        var wav = Path.GetTempFileName();
        try
        {
            await Run(new ProcessStartInfo("espeak-ng", ["--stdin", "-w", wav]) { RedirectStandardInput = true }, text);
            return await File.ReadAllBytesAsync(wav);
        }
        finally
        {
            File.Delete(wav);
        }
    }

    private static async Task<string> Run(ProcessStartInfo start, string input = null)
    {
        using var process = Process.Start(start);
        if (input is not null)
        {
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
        }
        var output = start.RedirectStandardOutput ? await process.StandardOutput.ReadToEndAsync() : null;
        await process.WaitForExitAsync();
        return output;
    }
}
