/*
 * Voice-question tests against the chat view model. One drives the hotkey HTTP listener with
 * record and stop signals while WHISPERUI_MICROPHONE_WAV points at a spoken WAV. One forces the
 * recorder to fail and checks the dialog. One checks that both listen clients report failure when
 * there is neither a host nor a model file. Each test saves the global settings it changes and
 * restores them in finally.
 */
using System.Diagnostics;
using Apps.ChatGPT.Services;
using bosxixi.Toolkit;
using bosxixi.Toolkit14;
using Microsoft.UI.Xaml.Media;
using Xunit;

namespace WhisperUI.Tests;

[Collection(AppCollection.Name)]
public class AskByVoiceTests(AppFixture app)
{
    /// <summary>
    /// Polls every 100 ms for up to 300 tries, about 30 s, then asserts once more, so a condition
    /// that turns true on the last try still passes.
    /// </summary>
    private static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 300 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(condition(), what);
    }

    [Fact]
    public Task HotkeySignalsRecordAndTheHeardWordsAreSentAndAnswered() => app.RunOnUI(async () =>
    {
        var wav = Path.Combine(Path.GetTempPath(), $"ask-by-voice-{Environment.ProcessId}.wav");
        // espeak-ng writes the phrase to the WAV, and the server's /inference transcription of
        // that same file becomes the expected text. The test therefore does not rest on exact
        // recognition of "one two three".
        Process.Start("espeak-ng", ["-w", wav, "one two three"])!.WaitForExit();
        using var http = new HttpClient();
        string heard;
        using (var form = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(wav)), "file", "q.wav" } })
        {
            heard = Newtonsoft.Json.Linq.JObject.Parse(await (await http.PostAsync(app.StandInUrl + "/inference", form)).Content.ReadAsStringAsync())["text"]!.ToString();
        }
        Assert.NotEmpty(heard);

        var vm = IOC.Container.GetInstance<Llama2ChatPageViewModel>();
        // The four settings are saved as one tuple and put back in finally. The hotkey port is set
        // to a fresh free port so the listener can bind.
        var (listen, host, hotkey, port) = (AppGlobalSettings.XChatGPTListenEnabled, AppGlobalSettings.XChatGPTListenHost, AppGlobalSettings.XChatGPTHotkeyEnabled, AppGlobalSettings.XChatGPTHotkeyPort);
        (AppGlobalSettings.XChatGPTListenEnabled, AppGlobalSettings.XChatGPTListenHost, AppGlobalSettings.XChatGPTHotkeyEnabled, AppGlobalSettings.XChatGPTHotkeyPort) = (true, app.StandInUrl, true, AppFixture.FreePort());
        Environment.SetEnvironmentVariable("WHISPERUI_MICROPHONE_WAV", wav);
        try
        {
            await vm.LoadAsync();
            // The message count taken before the turn: the question is expected at index sent and
            // the answer last.
            var sent = vm.Messages.Count;
            var hotkey_url = $"http://127.0.0.1:{AppGlobalSettings.XChatGPTHotkeyPort}/";
            // The request body text is the signal: "signal received" starts a recording and
            // "signal stopped" ends it, after which the heard words are sent.
            await http.PostAsync(hotkey_url, new StringContent("signal received"));
            await Until(() => vm.IsRecording, "the record signal did not start a recording");
            await http.PostAsync(hotkey_url, new StringContent("signal stopped"));
            // Waits for both the question and the answer, and for the answer's Message to be set.
            await Until(() => vm.Messages.Count >= sent + 2 && vm.Messages.Last().Message is not null, "the recording was not sent and answered");

            Assert.False(vm.IsRecording);
            Assert.Equal(heard, vm.Messages[sent].Message);
            Assert.True(vm.Messages.Last().IsSystemMessage);
            // Contains rather than Equal: the answer only has to include the heard words.
            Assert.Contains(heard, vm.Messages.Last().Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WHISPERUI_MICROPHONE_WAV", null);
            (AppGlobalSettings.XChatGPTListenEnabled, AppGlobalSettings.XChatGPTListenHost, AppGlobalSettings.XChatGPTHotkeyEnabled, AppGlobalSettings.XChatGPTHotkeyPort) = (listen, host, hotkey, port);
            File.Delete(wav);
        }
    });

    [Fact]
    public Task RecorderThatFailsShowsTheMicrophoneDialog() => app.RunOnUI(async () =>
    {
        var vm = IOC.Container.GetInstance<Llama2ChatPageViewModel>();
        var (device, xamlRoot) = (AppGlobalSettings.XChatGPTRecordDevice, vm.GetXamlRootCallback);
        // A device name that names no card, so the recorder cannot start.
        AppGlobalSettings.XChatGPTRecordDevice = "hw:CARD=NoSuchCard";
        // The dialog is shown on the main window's XamlRoot; the old callback is restored in
        // finally.
        vm.GetXamlRootCallback = () => app.Window.Content.XamlRoot;
        try
        {
            vm.RecordCommand!.Execute("signal received");
            // Looks through the popups open on the window's XamlRoot and takes the first one whose
            // child is a ContentDialog.
            ContentDialog? Dialog() => VisualTreeHelper.GetOpenPopupsForXamlRoot(app.Window.Content.XamlRoot).Select(p => p.Child).OfType<ContentDialog>().FirstOrDefault();
            await Until(() => Dialog() is not null, "no dialog");
            Assert.Equal("VoiceAssistant_MicrophoneNotConnectedTitle".Translate(), Dialog()!.Title);
            Assert.False(vm.IsRecording);
            // Hidden so the dialog does not stay open over the shared window for later tests.
            Dialog()!.Hide();
        }
        finally
        {
            (AppGlobalSettings.XChatGPTRecordDevice, vm.GetXamlRootCallback) = (device, xamlRoot);
        }
    });

    [Fact]
    public async Task ListenClientsFallThroughWhenTheHostDoesNotAnswerAndThereIsNoModel()
    {
        var (host, model) = (AppGlobalSettings.XChatGPTListenHost, AppGlobalSettings.XChatGPTListenModelPath);
        (AppGlobalSettings.XChatGPTListenHost, AppGlobalSettings.XChatGPTListenModelPath) = ($"http://127.0.0.1:{AppFixture.FreePort()}", Path.Combine(Path.GetTempPath(), "no-such-model.bin"));
        try
        {
            // Both clients are expected to return false from CreateNewSession rather than throw.
            Assert.False(await new RemoteWhisperListenClient(new LogCustomEvent()).CreateNewSession("s"));
            Assert.False(await new LocalWhisperListenClient(new LogCustomEvent()).CreateNewSession("s"));
        }
        finally
        {
            (AppGlobalSettings.XChatGPTListenHost, AppGlobalSettings.XChatGPTListenModelPath) = (host, model);
        }
    }
}
