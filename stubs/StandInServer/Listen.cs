// STAND-IN for a whisper speech-recognition server, in the request shape of whisper.cpp's server: POST /inference
// with the WAV as the multipart "file", answered with {"text": ...}. No whisper model runs here: ffmpeg makes the
// WAV 16 kHz mono and Debian's pocketsphinx (pocketsphinx-en-us) hears it.
using System.Diagnostics;
using Newtonsoft.Json;

namespace StandInServer;

public static class Listen
{
    public static void MapListen(this WebApplication app)
    {
        app.MapPost("/inference", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var wav = Path.GetTempFileName();
            var wav16k = wav + ".16k.wav";
            try
            {
                await using (var file = File.Create(wav))
                {
                    await form.Files["file"]!.CopyToAsync(file);
                }
                await Run("ffmpeg", "-y", "-loglevel", "error", "-i", wav, "-ar", "16000", "-ac", "1", wav16k);
                var text = (await Run("pocketsphinx_continuous", "-infile", wav16k)).Trim();
                return Results.Text(JsonConvert.SerializeObject(new { text }), "application/json");
            }
            finally
            {
                File.Delete(wav);
                File.Delete(wav16k);
            }
        });
    }

    /// <summary>Runs a program and returns its standard output (its log on standard error is dropped).</summary>
    private static async Task<string> Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        arguments.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        var log = process.StandardError.ReadToEndAsync();
        var output = await process.StandardOutput.ReadToEndAsync();
        await log;
        await process.WaitForExitAsync();
        return output;
    }
}
