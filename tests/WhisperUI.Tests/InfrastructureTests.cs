/*
 * Tests of shared infrastructure: ViewModelBase busy scopes and its cross-thread property
 * notifications driving XamlCommand, settings set by name and written to the settings file, and
 * the HTTP helper methods' results for good, missing and failing URLs.
 */
using bosxixi.Toolkit14;
using bosxixi.UI2;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WhisperUI.Tests;

[Collection(AppCollection.Name)]
public class InfrastructureTests(AppFixture app)
{
    private sealed class SampleViewModel : ViewModelBase
    {
        private string _text = string.Empty;

        public SampleViewModel(bool useLocalDispatcher) => UseLocalDispatcher = useLocalDispatcher;

        public string Text { get => _text; set => Set(ref _text, value); }

        public IDisposable Busy() => MakeBusy();
    }

    [Fact]
    public Task BusyScopesNotifyIsNotBusyAndCommandsFollowTheirOwner() => app.RunOnUI(async () =>
    {
        // true sets UseLocalDispatcher; the test at the end checks that a change made on another
        // thread reaches handlers on this thread.
        var vm = new SampleViewModel(true);
        var raised = new List<string>();
        vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName!);
        // The command is rechecked when Text changes and can run only while Text is non-empty.
        var command = new XamlCommand<string>(_ => { }, vm, ["Text"], [_ => vm.Text.Length > 0]);
        var canExecuteChanged = 0;
        command.CanExecuteChanged += (s, e) => canExecuteChanged++;

        var outer = vm.Busy();
        // The inner scope ends while the outer one is still held, so IsBusy stays true.
        using (vm.Busy()) { }
        Assert.True(vm.IsBusy);
        outer.Dispose();
        // Disposing the outer scope twice still yields a single IsBusy and IsNotBusy pair for the
        // whole nesting, as the four-name list shows.
        outer.Dispose();
        Assert.False(vm.IsBusy);
        Assert.Equal(["IsBusy", "IsNotBusy", "IsBusy", "IsNotBusy"], raised);

        Assert.False(command.CanExecute(null));
        var thread = 0;
        vm.PropertyChanged += (s, e) => thread = Environment.CurrentManagedThreadId;
        // Text is set on a pool thread. The handler records the thread it runs on, and the 200 ms
        // delay gives the notification time to arrive.
        await Task.Run(() => vm.Text = "set elsewhere");
        await Task.Delay(200);
        Assert.Equal(Environment.CurrentManagedThreadId, thread);
        // Exactly one CanExecuteChanged for the one Text change.
        Assert.Equal(1, canExecuteChanged);
        Assert.True(command.CanExecute(null));
    });

    [Fact]
    public async Task SettingsAreWrittenBackAndSetByName()
    {
        var before = AppGlobalSettings.AISSSHPort;
        try
        {
            // SetValue takes the setting's name and a string, converts the string to the setting's
            // type, and writes the file. An unknown name throws ArgumentException.
            AppGlobalSettings.CurrentSettingsAccessor.SetValue(nameof(AppGlobalSettings.AISSSHPort), "2200");
            Assert.Equal(2200, AppGlobalSettings.AISSSHPort);
            Assert.Equal(2200, (int)JObject.Parse(await File.ReadAllTextAsync(AppGlobalSettings.SettingsFile))["AISSSHPort"]!);
            Assert.Throws<ArgumentException>(() => AppGlobalSettings.CurrentSettingsAccessor.SetValue("NoSuchSetting", "1"));
        }
        finally
        {
            AppGlobalSettings.AISSSHPort = before;
        }
    }

    [Fact]
    public async Task HttpHelpersGiveEmptyTextWhenTheServerFailsOrIsAbsent()
    {
        Assert.Contains("stand-in", await bosxixi.ScorpioPlayer.Core.Extension.GetUrlStringAsync(app.StandInUrl + "/api/tags"));
        Assert.Equal(string.Empty, await bosxixi.ScorpioPlayer.Core.Extension.GetUrlStringAsync(app.StandInUrl + "/no/such/path"));
        // Nothing listens on a free port, so the helper returns empty text. With true as the third
        // argument, a 404 path throws HttpRequestException instead.
        Assert.Equal(string.Empty, await bosxixi.ScorpioPlayer.Core.Extension.PostUrlStringAsync($"http://127.0.0.1:{AppFixture.FreePort()}/", "{}"));
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            bosxixi.ScorpioPlayer.Core.Extension.PostUrlStringAsync(app.StandInUrl + "/no/such/path", "{}", true));
    }
}
