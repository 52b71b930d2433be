using Apps.ChatGPT.Services;
using bosxixi.Toolkit14;
using Xunit;

namespace WhisperUI.Tests;

[Collection(AppCollection.Name)]
public class LLMClientTests(AppFixture app)
{
    [Fact]
    public Task OllamaAnswerStreamsThenFinishesWithTheWholeText() => app.RunOnUI(async () =>
    {
        var client = new OllamaGPTClient(IOC.Container.GetInstance<ICustomEvent>());
        Assert.True(await client.CreateNewSession("You are helpful."));
        Assert.Equal("stand-in", client.ModelName);

        // The cast gives access to the callbacks, which must be set before enumeration starts.
        var words = (WordsIAsyncEnumerable)client.InferAsync("say hello to the tests", null, CancellationToken.None);
        var events = new List<string>();
        var finished = new TaskCompletionSource<string>();
        words.ReadyCallback = () => events.Add("ready");
        words.FinishedCallback = text => { events.Add("finished"); finished.SetResult(text); };
        var streamed = new List<string>();
        await foreach (var word in words)
        {
            streamed.Add(word);
        }

        Assert.Equal("say hello to the tests", await finished.Task);
        Assert.Equal(["ready", "finished"], events);
        Assert.Equal("say hello to the tests", string.Concat(streamed));
    });
}
