// Types that only the branches of the family's other apps use (AssistantMax, ChatVideo); this
// build never takes those branches, so each holds just the members called, in their plainest form.
namespace WhisperUI
{
    /// <summary>
    /// Progress of a dictation (ChatVideo app).
    /// </summary>
    public class DictationPageViewModel
    {
    }

    /// <summary>
    /// Dialog page that makes subtitles for a video (ChatVideo app).
    /// </summary>
    public class MediaInfoSrtPage : Page
    {
        public MediaInfoSrtPageViewModel VM { get; } = new();
    }

    public class MediaInfoSrtPageViewModel
    {
        public string SrtFile { get; private set; }

        public string Title { get; private set; }

        public Task RunAsync(Action<DictationPageViewModel> onDictation) => Task.CompletedTask;
    }
}

namespace WhisperUI.HttpStartServers
{
    /// <summary>
    /// Terminal agent server (AssistantMax app). Nothing here runs one, so it never gets ready
    /// and answers nothing.
    /// </summary>
    public class AgenticTerminalHttpStartServer
    {
        public bool IsReady { get; private set; }

        public Task StartServerAsync() => Task.CompletedTask;

        public Task<bool> AskAsync(string prompt, Action<bool, string> callback) => Task.FromResult(false);
    }
}
