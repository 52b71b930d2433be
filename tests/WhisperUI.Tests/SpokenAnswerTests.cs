using System.Diagnostics;
using Xunit;

namespace WhisperUI.Tests;

/// <summary>
/// Spoken answers: the chat speaks its answer sentence by sentence through the speech service that LoadAsync picks,
/// and aplay plays each WAV. The playback device takes its time like a speaker (pv at twice the rate of espeak-ng's
/// 16-bit 22050 Hz mono) and appends what it is given to a file.
/// </summary>
[Collection(AppCollection.Name)]
public class SpokenAnswerTests(AppFixture app)
{
    private static readonly string PiperStandIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/piper"));

    [Theory]
    [InlineData("Auto", true)] // the Piper server answers
    [InlineData("Azure", true)] // Azure answers
    [InlineData("Piper", false)] // the Piper server doesn't answer: the chain falls through to the Piper program
    [InlineData("WinRT", false)] // no system voices where Uno runs on Linux: the same
    public async Task AnswerIsSpokenSentenceBySentenceInOrder(string activeSpeech, bool hostsAnswer)
    {
        // The stand-in answers with a JSON array holding the prompt; the chat speaks it up to each ! and ?.
        var played = await Speak(activeSpeech, hostsAnswer, "The first one is short! Is the second one a question? The third ends it");
        var at = 0;
        foreach (var sentence in new[] { "[\"The first one is short", " Is the second one a question", " The third ends it\"]" })
        {
            var found = played.AsSpan(at).IndexOf(Pcm(sentence));
            Assert.True(found >= 0, $"'{sentence}' was not played after byte {at} of {played.Length}.");
            at += found + 1;
        }
    }

    [Fact]
    public async Task StopCutsTheSpeechShort()
    {
        const string Long = "This sentence goes on for a while, so that it takes several seconds to say it all out loud through the speaker";
        var played = await Speak("Auto", true, $"{Long}! {Long}", async (vm, file) =>
        {
            await Until(() => new FileInfo(file).Length > 0);
            vm.Stop();
            await Task.Delay(3000);
        });

        Assert.NotEmpty(played);
        Assert.True(played.Length < Pcm("[\"" + Long).Length, $"{played.Length} bytes were played after Stop.");
    }

    /// <summary>One chat turn with speech on; gives what reached the playback device.</summary>
    private async Task<byte[]> Speak(string activeSpeech, bool hostsAnswer, string prompt, Func<Llama2ChatPageViewModel, string, Task>? whileSpeaking = null)
    {
        var played = Path.GetTempFileName();
        var host = hostsAnswer ? app.StandInUrl : $"http://127.0.0.1:{AppFixture.FreePort()}";
        var settings = new Dictionary<string, object>
        {
            [nameof(AppGlobalSettings.XChatGPTSpeechEnabled)] = true,
            [nameof(AppGlobalSettings.ActiveSpeech)] = activeSpeech,
            [nameof(AppGlobalSettings.PlaybackDevice)] = $"file:'|pv -qL 88200 -B 4096 >>{played}',raw",
            [nameof(AppGlobalSettings.PiperHost)] = host,
            [nameof(AppGlobalSettings.AzureSpeechEndpoint)] = host,
            [nameof(AppGlobalSettings.AzureSpeechKey)] = "stand-in key",
            [nameof(AppGlobalSettings.PiperPath)] = hostsAnswer ? string.Empty : PiperStandIn,
        };
        var properties = settings.Keys.Select(k => typeof(AppGlobalSettings).GetProperty(k)!).ToArray();
        var saved = properties.Select(p => p.GetValue(null)).ToArray();
        try
        {
            foreach (var p in properties) p.SetValue(null, settings[p.Name]);
            await app.RunOnUI(async () =>
            {
                var vm = IOC.Container.GetInstance<Llama2ChatPageViewModel>();
                await vm.LoadAsync();
                vm.InputMessage = prompt;
                vm.SendCommand!.Execute(null);
                await Until(() => vm.IsResponding);
                if (whileSpeaking is not null) await whileSpeaking(vm, played);
                await Until(() => !vm.IsResponding);
            }, 90);
            return File.ReadAllBytes(played);
        }
        finally
        {
            for (var i = 0; i < properties.Length; i++) properties[i].SetValue(null, saved[i]);
            File.Delete(played);
        }
    }

    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < 30_000, "Timed out.");
            await Task.Delay(20);
        }
    }

    /// <summary>The samples espeak-ng makes of the text, without the WAV header.</summary>
    private static byte[] Pcm(string text)
    {
        var wav = Path.GetTempFileName();
        using (var espeak = Process.Start(new ProcessStartInfo("espeak-ng", ["--stdin", "-w", wav]) { RedirectStandardInput = true })!)
        {
            espeak.StandardInput.Write(text);
            espeak.StandardInput.Close();
            espeak.WaitForExit();
        }
        var samples = File.ReadAllBytes(wav)[44..];
        File.Delete(wav);
        return samples;
    }
}
