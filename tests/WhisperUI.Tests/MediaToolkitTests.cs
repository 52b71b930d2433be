/*
 * Drives the media toolkit view model end to end with real files that ffmpeg makes in a fresh temp
 * directory. Files are opened through PickFileCommand. A command is asked for by putting the
 * wanted ffmpeg line in backticks in UserPrompt, then it is run and its output file is checked.
 * Commands start through ICommand.Execute, which gives no task, so the helpers poll IsBusy every
 * 50 ms until the work ends. Each test runs its view model work on the UI thread through
 * app.RunOnUI.
 */
using System.Diagnostics;
using System.Windows.Input;
using Windows.Storage;
using Xunit;

namespace WhisperUI.Tests;

[Collection(AppCollection.Name)]
public class MediaToolkitTests(AppFixture app)
{
    private static async Task<string> MakeClipAsync(string dir, string name, string args)
    {
        // "-v error" prints only errors and "-y" overwrites an existing file. The name comes last
        // as the output and resolves inside dir because that is the working directory.
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y {args} {name}") { WorkingDirectory = dir })!;
        // Waiting for exit makes sure the file is fully written before its path is returned.
        await ffmpeg.WaitForExitAsync();
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// The result is a 1-second 160x120 test pattern at 10 fps with a sine tone. "-shortest" ends
    /// at the shorter stream, and yuv420p sets the pixel format. The open test checks these values
    /// back as "160 x 120" and "10 fps".
    /// </summary>
    private static Task<string> MakeVideoAsync(string dir) =>
        MakeClipAsync(dir, "clip.mp4", "-f lavfi -i testsrc=size=160x120:rate=10 -f lavfi -i sine -t 1 -shortest -pix_fmt yuv420p");

    /// <summary>Runs the command as the page does and waits until the view model is no longer busy.</summary>
    private static async Task RunAsync(AIMediaToolkitPageViewModel vm, ICommand command, object parameter = null)
    {
        command.Execute(parameter);
        // Execute returns at once, so this loop is what waits for the command's work to finish.
        while (vm.IsBusy)
        {
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// PickFileCommand takes a StorageFile as its parameter, so the path is turned into one first.
    /// </summary>
    private static async Task OpenAsync(AIMediaToolkitPageViewModel vm, string path) =>
        await RunAsync(vm, vm.PickFileCommand, await StorageFile.GetFileFromPathAsync(path));

    private static async Task AskAndRunAsync(AIMediaToolkitPageViewModel vm, string command, string output)
    {
        // The assertions below expect GeneratedCommand to be exactly the text between the
        // backticks.
        vm.UserPrompt = $"please do this: `{command}`";
        vm.GenerateCommandCommand.Execute(null);
        // This is checked straight after Execute, while the request is still running, before any
        // waiting.
        Assert.StartsWith("Working...", vm.ElapsedTimeText);
        while (vm.IsBusy)
        {
            await Task.Delay(50);
        }
        Assert.Equal(command, vm.GeneratedCommand);
        Assert.True(vm.ChatMessages.Last().IsCommandMessage);
        // A successful generation clears the prompt.
        Assert.Empty(vm.UserPrompt);

        await RunAsync(vm, vm.ExecuteCommandCommand);
        Assert.Equal("Output", vm.ChatMessages.Last().Header);
        // The last message's content is the failure text, so the command's output shows if the
        // file was not written. The relative output name lands beside the opened file.
        Assert.True(File.Exists(output), vm.ChatMessages.Last().Content);
    }

    [Fact]
    public async Task VideoAndImageAreReadAndTheAskedCommandWritesItsFileBesideThem()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var video = await MakeVideoAsync(dir);
        // This makes a single red 64x48 frame, which the image assertions read back as PNG, rgb24.
        var image = await MakeClipAsync(dir, "pic.png", "-f lavfi -i color=red:size=64x48 -frames:v 1");
        await app.RunOnUI(async () =>
        {
            var vm = IOC.Container.GetInstance<AIMediaToolkitPageViewModel>();
            await OpenAsync(vm, video);
            Assert.True(vm.HasMediaFile && vm.IsVideoFile && !vm.IsAudioFile && !vm.IsImageFile);
            Assert.Equal(("160 x 120", "h264", "10 fps", video), (vm.VideoResolution, vm.VideoCodec, vm.VideoFramerate, vm.ReferenceAudioPath));
            Assert.NotNull(vm.VideoThumbnail);

            // A blank request does nothing.
            var count = vm.ChatMessages.Count;
            vm.UserPrompt = "  ";
            await RunAsync(vm, vm.GenerateCommandCommand);
            Assert.Equal(count, vm.ChatMessages.Count);

            // "-vn" drops the video stream, so only the sine audio goes into the mp3.
            await AskAndRunAsync(vm, "ffmpeg -y -i clip.mp4 -vn clip.mp3", Path.Combine(dir, "clip.mp3"));

            // Opening a second file replaces the first, and the type flags switch from video to
            // image.
            await OpenAsync(vm, image);
            Assert.True(vm.IsImageFile && !vm.IsVideoFile);
            Assert.Equal(("64 x 48", "PNG", "24-bit (rgb24)"), (vm.ImageDimensions, vm.ImageFormat, vm.ImageColorDepth));
            Assert.NotNull(vm.ImagePreview);
            await AskAndRunAsync(vm, "ffmpeg -y -i pic.png -vf hflip flipped.jpg", Path.Combine(dir, "flipped.jpg"));

            await RunAsync(vm, vm.CloseCommand);
            // Closing clears the loaded media.
            Assert.False(vm.HasMediaFile);
        });
    }

    [Fact]
    public async Task UnreadableFileAnswerWithoutCommandAndFailingCommandBecomeErrorMessages()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var video = await MakeVideoAsync(dir);
        var broken = Path.Combine(dir, "broken.mp4");
        // The text has an .mp4 name but is not media, so opening it must fail.
        await File.WriteAllTextAsync(broken, "not a video");
        await app.RunOnUI(async () =>
        {
            var vm = IOC.Container.GetInstance<AIMediaToolkitPageViewModel>();
            await OpenAsync(vm, video);
            await OpenAsync(vm, broken);
            Assert.Equal("Can't open the file", vm.ChatMessages.Last().Header);
            // A failed open keeps the earlier video loaded.
            Assert.Equal(video, vm.ReferenceAudioPath);

            // The stand-in repeats a request without backticks: the prompt carried the file's path and details.
            vm.UserPrompt = "make it smaller";
            await RunAsync(vm, vm.GenerateCommandCommand);
            // The failure content echoes the request that was sent. Here that request still
            // carries the video's path and details, not the broken file's.
            Assert.Equal("Failed to generate a command", vm.ChatMessages.Last().Header);
            Assert.Contains($"File: {video}\nDetails: video, resolution 160 x 120", vm.ChatMessages.Last().Content);
            // On failure the prompt is kept for a retry.
            Assert.Equal("make it smaller", vm.UserPrompt);

            vm.UserPrompt = "`ffmpeg -i missing.mp4 out.wav`";
            await RunAsync(vm, vm.GenerateCommandCommand);
            await RunAsync(vm, vm.ExecuteCommandCommand);
            Assert.Equal("Error", vm.ChatMessages.Last().Header);
            // The error carries ffmpeg's message naming the absent input, then a nonzero exit
            // code. "(.|\n)*" lets the match span lines.
            Assert.Matches(@"missing\.mp4(.|\n)*Exit code: [1-9]", vm.ChatMessages.Last().Content);
            Assert.False(File.Exists(Path.Combine(dir, "out.wav")));

            await RunAsync(vm, vm.CloseCommand);
        });
    }
}
