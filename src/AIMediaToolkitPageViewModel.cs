using System.Collections.ObjectModel;
using System.Windows.Input;
using bosxixi.Toolkit14;

namespace WhisperUI;

public class MediaToolkitChatMessage
{
    public bool IsUserMessage { get; set; }
    public bool IsCommandMessage { get; set; }
    public string Content { get; set; }
    public string Timestamp { get; set; }
    public string Icon { get; set; }
    public string Header { get; set; }
    public Brush IconColor { get; set; }
}

public class ThemeColorViewModel
{
    public Func<XamlRoot> GetXamlRootCallback { get; set; }
    public (byte R, byte G, byte B) DarkThemeColor { get; set; }
    public (byte R, byte G, byte B) LightThemeColor { get; set; }
    public Action<Brush> BrushCallback { get; set; }
    public void ReloadThemeColor() { }
    public Task LoadAsync() => Task.CompletedTask;
}

public class AIMediaToolkitPageViewModel : ViewModelBase
{
    public Func<XamlRoot> GetXamlRootCallback { get; set; }
    public Action ScrollToBottomCallback { get; set; }
    public ICommand PickFileCommand { get; }
    public ICommand GenerateCommandCommand { get; }
    public ICommand ExecuteCommandCommand { get; }
    public ICommand CloseCommand { get; }
    public string UserPrompt { get; set; }
    public bool HasMediaFile { get; }
    public string GeneratedCommand { get; }
    public bool HasChatMessages { get; }
    public ObservableCollection<MediaToolkitChatMessage> ChatMessages { get; } = new();
    public string ElapsedTimeText { get; }
    public bool IsVideoFile { get; }
    public bool IsAudioFile { get; }
    public bool IsImageFile { get; }
    public ImageSource VideoThumbnail { get; }
    public ImageSource ImagePreview { get; }
    public string VideoResolution { get; }
    public string VideoDuration { get; }
    public string VideoCodec { get; }
    public string VideoFramerate { get; }
    public string VideoBitrate { get; }
    public string AudioFormat { get; }
    public string AudioDuration { get; }
    public string AudioSampleRate { get; }
    public string AudioBitrate { get; }
    public string AudioChannels { get; }
    public string ImageDimensions { get; }
    public string ImageFormat { get; }
    public string ImageColorDepth { get; }
    public string MediaFileSize { get; }
    public string ReferenceAudioPath { get; }
}
