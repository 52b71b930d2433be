/*
 * Checks the start state. The window's navigation selects "AI Media Toolkit", its frame shows
 * AIMediaToolkitPage, and that page's VM is the instance the IOC container returns.
 */
using bosxixi.Toolkit14;
using Xunit;

namespace WhisperUI.Tests;

[Collection(AppCollection.Name)]
public class StartTests(AppFixture app)
{
    [Fact]
    public Task WindowOpensOnTheMediaToolkitPage() => app.RunOnUI(async () =>
    {
        var nav = app.Window.NavigationView;
        Assert.Equal("AI Media Toolkit", ((NavigationViewItem)nav.SelectedItem).Content);
        var frame = (Frame)nav.Content;
        Assert.IsType<AIMediaToolkitPage>(frame.Content);
        Assert.Same(IOC.Container.GetInstance<AIMediaToolkitPageViewModel>(), ((AIMediaToolkitPage)frame.Content).VM);
    });
}
