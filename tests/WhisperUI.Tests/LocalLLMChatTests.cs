/*
 * Tests of the chat's local-model paths. The first has the app start the server DLL as its local
 * LLM command, chat through it, stop a long streamed reply, and then find a host that never
 * answers. The second writes a tiny GGUF file with a script and drops it into the chat with
 * UseLlamaCpp set. Both save the settings they change, restore them in finally, and allow 120 s.
 */
using System.Collections.Specialized;
using WpfAppSCNotesLlama;
using Xunit;

namespace WhisperUI.Tests;

[Collection(AppCollection.Name)]
public class LocalLLMChatTests(AppFixture app)
{
    // One fact: the VM starts the local server once per run, so the host that never answers comes after.
    [Fact]
    public Task ChatTurnGoesThroughTheLocalServerTheAppStarts_ThenAHostThatNeverAnswersLeavesItNotReady() => app.RunOnUI(async () =>
    {
        var (useOllama, command, host) = (AppGlobalSettings.UseOllama, AppGlobalSettings.LocalLLMServerCommand, AppGlobalSettings.LocalLLMServerHost);
        try
        {
            // The same build-output path the fixture uses; here the DLL becomes the command the
            // app runs as its local LLM server.
            var standIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/StandInServer/bin",
                Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!), "net10.0/StandInServer.dll"));
            AppGlobalSettings.UseOllama = false;
            AppGlobalSettings.LocalLLMServerCommand = $"dotnet \"{standIn}\"";
            // A fresh free port becomes the host the view model reaches.
            AppGlobalSettings.LocalLLMServerHost = $"http://127.0.0.1:{AppFixture.FreePort()}";
            var vm = IOC.Container.GetInstance<Llama2ChatPageViewModel>();
            // Set only when unset, so a dialog the view model opens has a XamlRoot.
            vm.GetXamlRootCallback ??= () => app.Window.Content!.XamlRoot; // as the Chat page does
            await vm.LoadAsync();
            Assert.True(vm.IsReady);

            var streamed = new List<string>();
            // Every added message that has a MessageGenerator is enumerated here, collecting its
            // words as they stream.
            NotifyCollectionChangedEventHandler onAdded = async (s, e) =>
            {
                if (e.NewItems?[0] is MessageItem { MessageGenerator: { } words })
                {
                    await foreach (var word in words)
                    {
                        streamed.Add(word);
                    }
                }
            };
            vm.Messages.CollectionChanged += onAdded;
            vm.InputMessage = "hello from the local server test";
            vm.SendCommand!.Execute(null);
            // Up to 200 polls of 100 ms, until the last message is a system message whose
            // generator is gone.
            for (var i = 0; i < 200 && vm.Messages.LastOrDefault() is not { IsSystemMessage: true, MessageGenerator: null }; i++)
            {
                await Task.Delay(100);
            }
            vm.Messages.CollectionChanged -= onAdded;

            // The reply echoes the question, and the streamed words concatenate to the same text.
            Assert.Equal(["hello from the local server test", "hello from the local server test"], vm.Messages.Select(m => m.Message));
            Assert.True(vm.Messages[1].IsSystemMessage);
            Assert.Equal("hello from the local server test", string.Concat(streamed));
            Assert.False(vm.IsResponding);

            // Stopped while it streams, the request ends: its whole reply never replaces the streamed words.
            var longMessage = string.Join(" ", Enumerable.Range(1, 40).Select(i => $"word{i}")); // 2 s at the stand-in's pace
            vm.InputMessage = longMessage;
            vm.SendCommand!.Execute(null);
            // Waits up to 100 × 50 ms until the new question and its answer are both in the list.
            for (var i = 0; i < 100 && vm.Messages.Count < 4; i++)
            {
                await Task.Delay(50);
            }
            vm.StopRespondingCommand!.Execute(null);
            // 3 s is longer than the whole reply takes, so a reply that had kept going would be
            // finished by now.
            await Task.Delay(3000);
            // Still four messages: stopping added none.
            Assert.Equal(4, vm.Messages.Count);
            Assert.NotNull(vm.Messages[3].MessageGenerator);

            AppGlobalSettings.LocalLLMServerHost = $"http://127.0.0.1:{AppFixture.FreePort()}";
            // IsReady is cleared by hand so LoadAsync has to check the host again. Nothing listens
            // on the new host, so it stays false.
            vm.IsReady = false;
            await vm.LoadAsync();
            Assert.False(vm.IsReady);
        }
        finally
        {
            (AppGlobalSettings.UseOllama, AppGlobalSettings.LocalLLMServerCommand, AppGlobalSettings.LocalLLMServerHost) = (useOllama, command, host);
        }
    }, 120);

    [Fact]
    public Task ADroppedGgufIsTheModelLoadedAndItsAnswerEndsAtTheModelsEnd() => app.RunOnUI(async () =>
    {
        // Four settings are saved here, ModelFilePathForLLM among them, and all are restored in
        // finally.
        var (useLlamaCpp, active, folder, dropped) = (AppGlobalSettings.UseLlamaCpp, AppGlobalSettings.ActiveLLM, AppGlobalSettings.LocalLLMModelFolder, AppGlobalSettings.ModelFilePathForLLM);
        var dir = Directory.CreateTempSubdirectory("whisperui-gguf").FullName;
        try
        {
            var gguf = Path.Combine(dir, "tiny.gguf");
            // A Python script from the shared folder writes the model file. Its path climbs one
            // folder more than the server DLL's path.
            using (var script = System.Diagnostics.Process.Start("python3", [Path.Combine(AppContext.BaseDirectory, "../../../../../../shared/tiny-gguf.py"), gguf])) await script.WaitForExitAsync();
            AppGlobalSettings.UseLlamaCpp = true;
            AppGlobalSettings.ActiveLLM = "LLM";
            AppGlobalSettings.LocalLLMModelFolder = Path.Combine(dir, "models"); // holds no model: only the dropped one can load
            var vm = IOC.Container.GetInstance<Llama2ChatPageViewModel>();
            vm.GetXamlRootCallback ??= () => app.Window.Content!.XamlRoot;
            // Adding the .gguf file is what makes the chat ready, since the model folder holds
            // nothing.
            await vm.TryAddStorageItem(await StorageFile.GetFileFromPathAsync(gguf));
            Assert.True(vm.IsReady);

            vm.InputMessage = "hello tiny model";
            vm.SendCommand!.Execute(null);
            for (var i = 0; i < 300 && vm.Messages.LastOrDefault() is not { IsSystemMessage: true, MessageGenerator: null }; i++)
            {
                await Task.Delay(100);
            }
            // Trimmed, so whitespace around the answer does not matter; the exact text shows
            // generation stopped where the model ends.
            Assert.Equal("gguf model answer", vm.Messages[1].Message.Trim());
            Assert.False(vm.IsResponding);
        }
        finally
        {
            (AppGlobalSettings.UseLlamaCpp, AppGlobalSettings.ActiveLLM, AppGlobalSettings.LocalLLMModelFolder, AppGlobalSettings.ModelFilePathForLLM) = (useLlamaCpp, active, folder, dropped);
            // Removes the temp folder together with the model file and the models path inside it.
            Directory.Delete(dir, true);
        }
    }, 120);
}
