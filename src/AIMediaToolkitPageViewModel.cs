/*
 * Runs a page where the user opens a media file, asks in words for an ffmpeg job on it, and runs
 * the single command a language model answers with. Opening goes through ffprobe and, for video,
 * an ffmpeg snapshot. SetFile then stores the path, the display fields and a one-line text of
 * details, and clears any earlier command. Generating sends the path, details and request to the
 * model and keeps the first fenced code block of its answer as GeneratedCommand; executing hands
 * that text to the system shell in the file's folder. Each step adds cards to ChatMessages, and
 * the long steps hold the busy state with a running count of seconds.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Apps.ChatGPT.Services;
using bosxixi.Toolkit;
using bosxixi.Toolkit14;
using CliWrap;
using CliWrap.Buffered;
using FFMpegCore;
using Humanizer;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;

namespace WhisperUI;

/// <summary>
/// One chat bubble: the user's request, the assistant's command (with Execute and Copy), or a
/// plain card for output, errors and notices. Timestamp is local time such as "14:05:09".
/// </summary>
public class MediaToolkitChatMessage
{
    public bool IsUserMessage { get; set; }
    public bool IsCommandMessage { get; set; }
    public string Content { get; set; }
    /// <summary>
    /// Set when the message object is built, so it records when the card was added.
    /// </summary>
    public string Timestamp { get; set; } = DateTime.Now.ToString("HH:mm:ss");
    public string Icon { get; set; }
    public string Header { get; set; }
    public Brush IconColor { get; set; }
}

/// <summary>
/// Gives a page the background color it was handed for the app's current theme, dark or light.
/// </summary>
public class ThemeColorViewModel
{
    public Func<XamlRoot> GetXamlRootCallback { get; set; }
    public (byte R, byte G, byte B) DarkThemeColor { get; set; }
    public (byte R, byte G, byte B) LightThemeColor { get; set; }
    public Action<Brush> BrushCallback { get; set; }

    /// <summary>
    /// Picks the dark or light triple and hands over a fully opaque brush made from it; with no
    /// BrushCallback set, nothing is handed over.
    /// </summary>
    public void ReloadThemeColor()
    {
        // Before the page is in the tree there is no XamlRoot, and the app's theme decides.
        var dark = (GetXamlRootCallback?.Invoke()?.Content as FrameworkElement)?.ActualTheme is { } theme
            ? theme == ElementTheme.Dark
            : Application.Current.RequestedTheme == ApplicationTheme.Dark;
        var c = dark ? DarkThemeColor : LightThemeColor;
        BrushCallback?.Invoke(new SolidColorBrush(Windows.UI.Color.FromArgb(255, c.R, c.G, c.B)));
    }

    /// <summary>
    /// Only applies the theme color; the returned Task is already complete.
    /// </summary>
    public Task LoadAsync()
    {
        ReloadThemeColor();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Backs the AI Media Toolkit page: the open media file and its ffprobe details, the chat, and
/// the one ffmpeg command the assistant last proposed, which runs in the file's folder.
/// </summary>
public class AIMediaToolkitPageViewModel : ViewModelBase
{
    /// <summary>
    /// The reply format asked for here, a code block tagged sh, is what GenerateCommandCommand's
    /// regex takes the command out of; an answer without a fenced block becomes an error card.
    /// </summary>
    private const string SystemPrompt = "You are an ffmpeg expert. Answer with exactly one ffmpeg command that does the user's request on the user's media file, in a ```sh code block. The command runs in the file's folder: write the result there under a new name, never over the input file.";

    private readonly ICustomEvent customEvent;
    private string _userPrompt = string.Empty;
    private string _generatedCommand = string.Empty;
    private string _elapsedTimeText = string.Empty;
    /// <summary>
    /// A null _filePath means no file is open, which is what HasMediaFile reads; _details is the
    /// text SetFile builds and each request sends to the model along with the path.
    /// </summary>
    private string _filePath;
    private string _details;

    public AIMediaToolkitPageViewModel(ICustomEvent customEvent)
    {
        this.customEvent = customEvent;
        UseLocalDispatcher = false;
        // HasChatMessages is computed from the count, so it has to be raised by hand whenever the
        // collection changes.
        ChatMessages.CollectionChanged += (s, e) => RaisePropertyChanged(nameof(HasChatMessages));

        PickFileCommand = new SimpleCommand(async p =>
        {
            try
            {
                // A drop hands the file in; Choose file, Change file and the drop zone pass null.
                var file = p as StorageFile;
                if (file is null)
                {
                    var picker = new FileOpenPicker();
                    // Any file type may be chosen here; whether it is media is left to ffprobe in
                    // OpenAsync.
                    picker.FileTypeFilter.Add("*");
                    GlobalApp.Initialize(picker);
                    file = await picker.PickSingleFileAsync();
                }
                if (file is not null)
                {
                    await OpenAsync(file.Path);
                }
            }
            catch (Exception e)
            {
                customEvent.TrackError(e);
                AddError("Can't open the file", e.Message);
            }
        });

        // Closing passes nulls through SetFile, which clears the path, every display field and the
        // proposed command the same way opening a file does.
        CloseCommand = new SimpleCommand(async _ => SetFile(null, null, null));

        GenerateCommandCommand = new SimpleCommand(async _ =>
        {
            // A blank request does nothing: no card is added and the busy state is not entered.
            if (string.IsNullOrWhiteSpace(UserPrompt))
                return;

            using var busy = MakeBusyWithElapsedTime();
            using var op = customEvent.StartOp($"{nameof(AIMediaToolkitPageViewModel)}_{nameof(GenerateCommandCommand)}");
            var request = UserPrompt;
            // The request card is added before any check, so it shows in the chat even when the
            // step fails right after it.
            Add(new MediaToolkitChatMessage { IsUserMessage = true, Content = request });
            try
            {
                if (!HasMediaFile)
                    throw new Exception("Open a media file first.");

                XamarinExtension.AddUpdate(op, "user_input", request);
                var client = new OllamaGPTClient(customEvent);
                // When no session can be made, the error card names the host read from
                // AppGlobalSettings.OllamaHost.
                if (!await client.CreateNewSession(SystemPrompt))
                    throw new Exception($"No language model answers at {AppGlobalSettings.OllamaHost}.");

                var answer = new TaskCompletionSource<string>();
                // The prompt puts the file path, the ffprobe details and the request on three
                // lines. The answer arrives whole through FinishedCallback, which completes the
                // TaskCompletionSource awaited on the next line.
                var words = (WordsIAsyncEnumerable)client.InferAsync($"File: {_filePath}\nDetails: {_details}\nRequest: {request}", null, CancellationToken.None);
                words.FinishedCallback = answer.SetResult;
                var text = await answer.Task;

                // Takes the body of the first fenced block, whatever its tag; Singleline lets the
                // body span lines. For an answer whose block is tagged sh and holds ffmpeg -i
                // in.mp4 out.mp3, group 1 is that line plus its newline, which Trim reduces to the
                // command.
                var block = Regex.Match(text, @"```[^\n]*\n(.*?)```", RegexOptions.Singleline);
                if (!block.Success || block.Groups[1].Value.Trim().IsEmptyItems())
                    throw new Exception($"The answer holds no command: {text}");

                // Replaces any earlier command, so only the latest proposal can be executed.
                GeneratedCommand = block.Groups[1].Value.Trim();
                XamarinExtension.AddUpdate(op, "command_generated", GeneratedCommand);
                Add(new MediaToolkitChatMessage
                {
                    IsCommandMessage = true,
                    Header = "ffmpeg command",
                    Content = GeneratedCommand,
                    Icon = "\uE756",
                    IconColor = new SolidColorBrush(Microsoft.UI.Colors.Orange),
                });
                // On failure the request stays, so it can be sent again without retyping.
                UserPrompt = string.Empty;
            }
            catch (Exception e)
            {
                customEvent.TrackError(e);
                XamarinExtension.AddUpdate(op, "error", e.Message);
                AddError("Failed to generate a command", e.Message);
            }
        });

        ExecuteCommandCommand = new SimpleCommand(async _ =>
        {
            // There is nothing to run until a command has been generated for the open file.
            if (GeneratedCommand.IsEmptyItems())
                return;

            using var busy = MakeBusyWithElapsedTime();
            using var op = customEvent.StartOp($"{nameof(AIMediaToolkitPageViewModel)}_{nameof(ExecuteCommandCommand)}");
            XamarinExtension.AddUpdate(op, "command", GeneratedCommand);
            try
            {
                // On Windows the whole command becomes one argument string after /c, for cmd to
                // parse; elsewhere it is passed as the single argument after -c, so /bin/sh does
                // the parsing and quoting.
                var shell = OperatingSystem.IsWindows()
                    ? Cli.Wrap("cmd").WithArguments($"/c {GeneratedCommand}")
                    : Cli.Wrap("/bin/sh").WithArguments(new[] { "-c", GeneratedCommand });
                // Working in the input's folder makes bare output names land next to the input.
                // With validation off, a non-zero exit code comes back in the result instead of as
                // an exception. Both streams are buffered in full before anything is shown.
                var result = await shell.WithWorkingDirectory(Path.GetDirectoryName(_filePath))
                    .WithValidation(CommandResultValidation.None)
                    .ExecuteBufferedAsync();
                XamarinExtension.AddUpdate(op, "exit_code", result.ExitCode.ToString());

                // ffmpeg writes its log to standard error, also when it succeeds.
                var output = $"{result.StandardOutput}\n{result.StandardError}".Trim();
                // Exit code 0 gives an Output card, or "No output." when both streams were empty;
                // any other code gives an error card that ends with the code, such as "Exit code:
                // 1".
                if (result.ExitCode == 0)
                {
                    Add(new MediaToolkitChatMessage { Header = "Output", Content = output.IfEmptyUse("No output."), Icon = "\uE8FB" });
                }
                else
                {
                    AddError("Error", $"{output}\nExit code: {result.ExitCode}".Trim());
                }
            }
            catch (Exception e)
            {
                customEvent.TrackError(e);
                XamarinExtension.AddUpdate(op, "error", e.Message);
                AddError("Execution error", e.Message);
            }
        });
    }

    /// <summary>
    /// GetXamlRootCallback is set by the view. ScrollToBottomCallback runs after each added card
    /// and may be null, in which case nothing scrolls.
    /// </summary>
    public Func<XamlRoot> GetXamlRootCallback { get; set; }
    public Action ScrollToBottomCallback { get; set; }
    public ICommand PickFileCommand { get; }
    public ICommand GenerateCommandCommand { get; }
    public ICommand ExecuteCommandCommand { get; }
    public ICommand CloseCommand { get; }
    public string UserPrompt { get => _userPrompt; set => Set(ref _userPrompt, value); }
    public string GeneratedCommand { get => _generatedCommand; private set => Set(ref _generatedCommand, value); }
    public string ElapsedTimeText { get => _elapsedTimeText; private set => Set(ref _elapsedTimeText, value); }
    public ObservableCollection<MediaToolkitChatMessage> ChatMessages { get; } = new();
    public bool HasChatMessages => ChatMessages.Count > 0;
    public bool HasMediaFile => _filePath is not null;

    // The open file's kind and details, all raised together when a file opens or closes.
    public bool IsVideoFile { get; private set; }
    public bool IsAudioFile { get; private set; }
    public bool IsImageFile { get; private set; }
    public ImageSource VideoThumbnail { get; private set; }
    public ImageSource ImagePreview { get; private set; }
    public string VideoResolution { get; private set; }
    public string VideoDuration { get; private set; }
    public string VideoCodec { get; private set; }
    public string VideoFramerate { get; private set; }
    public string VideoBitrate { get; private set; }
    public string AudioFormat { get; private set; }
    public string AudioDuration { get; private set; }
    public string AudioSampleRate { get; private set; }
    public string AudioBitrate { get; private set; }
    public string AudioChannels { get; private set; }
    public string ImageDimensions { get; private set; }
    public string ImageFormat { get; private set; }
    public string ImageColorDepth { get; private set; }
    public string MediaFileSize { get; private set; }
    /// <summary>
    /// Set to the open path for any kind of file, not only audio.
    /// </summary>
    public string ReferenceAudioPath { get; private set; }

    /// <summary>
    /// Reads the file with ffprobe. A file that ffprobe can't read, or that holds neither video
    /// nor audio, leaves the open file as it was and adds an error message.
    /// </summary>
    private async Task OpenAsync(string path)
    {
        using var busy = MakeBusyWithElapsedTime();
        using var op = customEvent.StartOp($"{nameof(AIMediaToolkitPageViewModel)}_{nameof(PickFileCommand)}");
        try
        {
            // If ffprobe can't read the file, this throws into the catch below, so SetFile never
            // runs and the file already open stays as it was.
            var info = await FFProbe.AnalyseAsync(path);
            var video = info.PrimaryVideoStream;
            var audio = info.PrimaryAudioStream;
            // Still pictures come through ffmpeg's image demuxers; cover art in an audio file is an attached picture.
            var image = video is not null && (info.Format.FormatName.EndsWith("_pipe") || info.Format.FormatName == "image2");
            // Because image was decided from the format name before this line, an audio file with
            // embedded cover art opens as audio only and gets no thumbnail.
            if (video?.Disposition?.GetValueOrDefault("attached_pic") == true)
                video = null;
            if (video is null && audio is null)
                throw new Exception("ffprobe finds no video, audio or image stream in it.");

            ImageSource preview = null;
            if (image)
            {
                preview = await LoadImageAsync(path);
            }
            else if (video is not null)
            {
                // The snapshot goes to a uniquely named temporary PNG. LoadImageAsync copies it
                // into memory first, which lets the file be deleted straight after.
                var thumbnail = Path.Combine(Path.GetTempPath(), $"whisperui-{Guid.NewGuid()}.png");
                await FFMpeg.Snapshot(path, thumbnail).ProcessAsynchronously();
                preview = await LoadImageAsync(thumbnail);
                File.Delete(thumbnail);
            }

            SetFile(path, info, preview, image, video, audio);
        }
        catch (Exception e)
        {
            customEvent.TrackError(e);
            XamarinExtension.AddUpdate(op, "error", e.Message);
            AddError("Can't open the file", $"{path}\n{e.Message}");
        }
    }

    /// <summary>
    /// Sets every field from one analysis; for a closed file every argument is null and the fields
    /// become null or keep only their fixed text, such as " x " or " fps". The kind flags exclude
    /// each other: image wins over video, and audio counts only when there is no video stream.
    /// Bitrates fall back to the container's bitrate only when the file has no stream of that kind.
    /// At the end every public property is raised, because these setters raise nothing themselves.
    /// </summary>
    private void SetFile(string path, IMediaAnalysis info, ImageSource preview, bool image = false, VideoStream video = null, AudioStream audio = null)
    {
        _filePath = path;
        IsImageFile = image;
        IsVideoFile = !image && video is not null;
        IsAudioFile = video is null && audio is not null;
        ImagePreview = image ? preview : null;
        VideoThumbnail = IsVideoFile ? preview : null;
        // Formats the duration as hours, minutes and seconds: 90.5 seconds gives "00:01:30".
        var duration = info?.Duration.ToString(@"hh\:mm\:ss");
        VideoResolution = $"{video?.Width} x {video?.Height}";
        VideoDuration = AudioDuration = duration;
        VideoCodec = video?.CodecName;
        // An average rate of 29.97003 prints as "29.97 fps", and 25 prints as "25 fps".
        VideoFramerate = $"{video?.AverageFrameRate:0.##} fps";
        VideoBitrate = Kbps(video?.BitRate ?? info?.Format.BitRate);
        AudioFormat = audio?.CodecLongName;
        AudioSampleRate = $"{audio?.SampleRateHz} Hz";
        AudioBitrate = Kbps(audio?.BitRate ?? info?.Format.BitRate);
        AudioChannels = $"{audio?.Channels} ({audio?.ChannelLayout})";
        ImageDimensions = VideoResolution;
        // "png_pipe" becomes "PNG" and "image2" becomes "IMAGE2"; this is computed for every kind
        // of file.
        ImageFormat = info?.Format.FormatName.Replace("_pipe", "").ToUpperInvariant();
        ImageColorDepth = image ? $"{video.GetPixelFormatInfo().BitsPerPixel}-bit ({video.PixelFormat})" : null;
        // Humanizer's byte size with at most one decimal: 1,536,000 bytes gives "1.5 MB".
        MediaFileSize = path is null ? null : new FileInfo(path).Length.Bytes().Humanize("0.#");
        ReferenceAudioPath = path;
        // The one-line description sent with each request, ending with the size. An audio file,
        // for example, gives something like "audio, format MP3 (MPEG audio layer 3), duration
        // 00:03:12, sample rate 44100 Hz, bitrate 320 kb/s, channels 2 (stereo), size 7.3 MB".
        _details = IsVideoFile ? $"video, resolution {VideoResolution}, duration {duration}, codec {VideoCodec}, frame rate {VideoFramerate}, bitrate {VideoBitrate}, audio {audio?.CodecName ?? "none"}"
            : IsAudioFile ? $"audio, format {AudioFormat}, duration {duration}, sample rate {AudioSampleRate}, bitrate {AudioBitrate}, channels {AudioChannels}"
            : $"image, dimensions {ImageDimensions}, format {ImageFormat}, color depth {ImageColorDepth}";
        _details += $", size {MediaFileSize}";
        // A command proposed for another file is not run on this one.
        GeneratedCommand = string.Empty;
        // GetProperties returns the public instance properties, so commands and collections are
        // raised too, and a bound view refreshes every file field at once.
        foreach (var p in GetType().GetProperties())
        {
            RaisePropertyChanged(p.Name);
        }
    }

    /// <summary>
    /// Integer division truncates: 128000 gives "128 kb/s" and 1999 gives "1 kb/s"; null stays
    /// null.
    /// </summary>
    private static string Kbps(long? bitsPerSecond) => bitsPerSecond is null ? null : $"{bitsPerSecond / 1000} kb/s";

    /// <summary>
    /// The bytes are read into memory before decoding, so the bitmap does not keep the file open.
    /// </summary>
    private static async Task<ImageSource> LoadImageAsync(string path)
    {
        var bitmap = new BitmapImage();
        await bitmap.SetSourceAsync(new MemoryStream(await File.ReadAllBytesAsync(path)).AsRandomAccessStream());
        return bitmap;
    }

    /// <summary>
    /// Busy until disposed; meanwhile ElapsedTimeText counts the seconds of the work.
    /// </summary>
    private IDisposable MakeBusyWithElapsedTime()
    {
        // Tick starts without being awaited and refreshes the text every 250 ms for as long as
        // IsBusy holds. After 3.6 s it reads "Working... 4 s", because the format rounds. Nothing
        // clears the text when the work ends.
        var busy = MakeBusy();
        var started = DateTime.Now;
        _ = Tick();
        return busy;

        async Task Tick()
        {
            while (IsBusy)
            {
                ElapsedTimeText = $"Working... {(DateTime.Now - started).TotalSeconds:0} s";
                await Task.Delay(250);
            }
        }
    }

    /// <summary>
    /// Error cards use the plain card layout, with IsUserMessage and IsCommandMessage both false;
    /// the header and the icon set them apart from Output cards.
    /// </summary>
    private void AddError(string header, string content) => Add(new MediaToolkitChatMessage { Header = header, Content = content, Icon = "\uE783" });

    /// <summary>
    /// The view scrolls after the list has taken the new message.
    /// </summary>
    private void Add(MediaToolkitChatMessage message)
    {
        ChatMessages.Add(message);
        ScrollToBottomCallback?.Invoke();
    }
}
