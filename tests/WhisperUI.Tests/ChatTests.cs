/*
 * Chat tests that drive Llama2ChatPageViewModel against several backends. They cover a streamed
 * Ollama turn, fall-through to a Groq-style endpoint when the Ollama host has nothing listening,
 * the not-ready state when nothing answers, stopping an answer that never ends, and translation.
 * Tests that change hosts restore them in finally to the fixture's StandInUrl or fixed defaults.
 */
using System.Net;
using System.Text;
using Xunit;

namespace WhisperUI.Tests;

/// <summary>The chat through its view model, as the Chat page drives it, against the stand-in server.</summary>
[Collection(AppCollection.Name)]
public class ChatTests(AppFixture app)
{
    private static Llama2ChatPageViewModel VM => IOC.Container.GetInstance<Llama2ChatPageViewModel>();

    private static async Task WaitFor(Func<bool> done, int seconds = 20)
    {
        // 20 polls of 50 ms per second: the default 20 s gives up to 400 tries, followed by one
        // final check.
        for (var i = 0; i < seconds * 20 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>Sends a message as the page does; returns whether the answer streamed in before it was final.</summary>
    private static async Task<bool> Send(Llama2ChatPageViewModel vm, string message)
    {
        var streamed = false;
        // An answer counts as streamed when it is added to the list while it still has a
        // MessageGenerator.
        vm.Messages.CollectionChanged += (s, e) => streamed |= e.NewItems?.Cast<WpfAppSCNotesLlama.MessageItem>().Any(m => m.MessageGenerator is not null) == true;
        vm.InputMessage = message;
        vm.SendCommand!.Execute(null);
        // The question is expected at index 0, so the message list must be empty before sending.
        Assert.Equal(message, vm.Messages[0].Message);
        // Done means the answer sits at index 1 with no generator left and IsResponding is false.
        await WaitFor(() => vm.Messages.Count == 2 && vm.Messages[1].MessageGenerator is null && !vm.IsResponding);
        return streamed;
    }

    [Fact]
    public Task OllamaChatTurnStreamsTheAnswer() => app.RunOnUI(async () =>
    {
        var vm = VM;
        await vm.LoadAsync();
        Assert.True(vm.IsReady);
        Assert.Equal("stand-in", Llama2LogoControl.OllamaModel);
        Assert.True(await Send(vm, "hello chat"));
        // The WhisperUI system prompt asks for a JSON array: the stand-in answers with one.
        Assert.Equal("[\"hello chat\"]", vm.Messages[1].Message);
        Assert.True(vm.Messages[1].IsSystemMessage);
    });

    [Fact]
    public Task WithoutOllamaTheChainFallsThroughToGroq() => app.RunOnUI(async () =>
    {
        var vm = VM;
        AppGlobalSettings.OllamaHost = $"http://127.0.0.1:{AppFixture.FreePort()}";
        // Groq is pointed at the server's /openai/v1 path with a non-empty key, while Ollama
        // points at a port with nothing listening.
        AppGlobalSettings.GroqHost = app.StandInUrl + "/openai/v1";
        AppGlobalSettings.GroqApiKey = "test-key";
        try
        {
            await vm.LoadAsync();
            Assert.True(vm.IsReady);
            Assert.True(await Send(vm, "hello groq"));
            Assert.Equal("[\"hello groq\"]", vm.Messages[1].Message);
        }
        finally
        {
            AppGlobalSettings.OllamaHost = app.StandInUrl;
            // Restored to fixed values, not to the values held before the test.
            AppGlobalSettings.GroqHost = "https://api.groq.com/openai/v1";
            AppGlobalSettings.GroqApiKey = string.Empty;
        }
    });

    [Fact]
    public Task WhenNoBackendAnswersTheChatIsNotReady() => app.RunOnUI(async () =>
    {
        var vm = VM;
        AppGlobalSettings.OllamaHost = $"http://127.0.0.1:{AppFixture.FreePort()}";
        try
        {
            await vm.LoadAsync();
            Assert.False(vm.IsReady);
            // The not-ready state is checked through Templates containing LogoControl's name.
            Assert.Contains(nameof(LogoControl), vm.Templates);
        }
        finally
        {
            AppGlobalSettings.OllamaHost = app.StandInUrl;
        }
    });

    [Fact]
    public Task StopEndsARunningAnswer() => app.RunOnUI(async () =>
    {
        // An Ollama server that sends one word of its answer and then goes silent.
        var port = AppFixture.FreePort();
        // /api/tags gets a full reply naming one model, slow. Any other request gets one chunk
        // with done false, and its response is left open, so the answer never ends.
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath == "/api/tags"
                    ? "{\"models\":[{\"name\":\"slow\"}]}"
                    : "{\"message\":{\"role\":\"assistant\",\"content\":\"partial\"},\"done\":false}\n";
                context.Response.SendChunked = true;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                await context.Response.OutputStream.FlushAsync();
                if (body.StartsWith("{\"models")) context.Response.Close();
            }
        });
        var vm = VM;
        AppGlobalSettings.OllamaHost = $"http://127.0.0.1:{port}";
        try
        {
            await vm.LoadAsync();
            vm.InputMessage = "never ends";
            vm.SendCommand!.Execute(null);
            await WaitFor(() => vm.Messages.Count == 2);
            // With only the partial chunk received, the turn is still responding and the answer
            // still has its generator.
            Assert.True(vm.IsResponding);
            Assert.NotNull(vm.Messages[1].MessageGenerator);

            vm.StopRespondingCommand!.Execute(null);
            // Stop gets 5 s to end the turn; the partial word stays as the final message.
            await WaitFor(() => vm.Messages.Count == 2 && vm.Messages[1].MessageGenerator is null, 5);
            Assert.Equal("partial", vm.Messages[1].Message);
            Assert.False(vm.IsResponding);
        }
        finally
        {
            AppGlobalSettings.OllamaHost = app.StandInUrl;
            server.Stop();
        }
    });

    [Fact]
    public Task TranslationIsParsedFromTheJsonArrayAnswer() => app.RunOnUI(async () =>
    {
        var vm = VM;
        await vm.LoadAsync();
        using var source = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The answer comes back as a JSON array holding the input text, so the parsed translation
        // equals it. The 20 s token bounds the call.
        Assert.Equal("Bonjour tout le monde", await vm.TranslateWithTextAsync("Bonjour tout le monde", source));
        Assert.Equal("Bonjour tout le monde", vm.TranslatedText);
        Assert.True(vm.CopyCommand!.CanExecute(null));
    });
}
