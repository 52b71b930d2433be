using System.Diagnostics;
using System.Text;
using CliWrap;
using Linux;
using WhisperUI;

namespace bosxixi.UI2.Services
{
    /// <summary>
    /// Records from the audio capture device into a WAV file.
    /// </summary>
    public interface IRecordClient
    {
        bool IsRecording { get; }

        Task StartRecordingAsync(Func<string, Task> onRecorded, CancellationToken cancellationToken);

        Task StopRecordingAsync();
    }

    /// <summary>
    /// Plays audio files.
    /// </summary>
    public interface IMediaPlayerInstance
    {
        void Stop();

        void Play(string path);

        Task PlayAsync(string path);
    }
}

namespace Linux
{
    /// <summary>
    /// The machine's audio capture devices.
    /// </summary>
    public interface IAudioCaptureFunctions
    {
        IEnumerable<string> GetAudioCaptureDevices();

        void StartAudioSessionWithDevice(string device);
    }
}

namespace bosxixi.UI2.Services
{
    /// <summary>Records from the audio capture device with arecord.</summary>
    public class ArecordRecordClient : IRecordClient
    {
        private CancellationTokenSource? _stop;
        private CommandTask<CommandResult>? _arecord;

        public bool IsRecording { get; private set; }

        /// <summary>
        /// Starts arecord on the device that the setting names, else on the session's device, into a 16 kHz mono
        /// WAV file that goes to <paramref name="onRecorded"/> when arecord ends. Throws when arecord can't open it.
        /// </summary>
        public async Task StartRecordingAsync(Func<string, Task> onRecorded, CancellationToken cancellationToken)
        {
            var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.wav");
            var device = AppGlobalSettings.XChatGPTRecordDevice is { Length: > 0 } named ? named : AlsaAudioCaptureFunctions.SessionDevice ?? "default";
            var error = new StringBuilder();
            _stop?.Cancel();
            _stop = new CancellationTokenSource();
            var arecord = _arecord = Cli.Wrap("arecord")
                .WithArguments(["-q", "-D", device, "-f", "S16_LE", "-r", "16000", "-c", "1", "-t", "wav", file])
                .WithStandardErrorPipe(PipeTarget.ToStringBuilder(error))
                .WithValidation(CommandResultValidation.None)
                .ExecuteAsync(cancellationToken, _stop.Token);
            if (await Task.WhenAny(arecord.Task, Task.Delay(500)) == arecord.Task)
            {
                File.Delete(file);
                throw new InvalidOperationException($"arecord could not record from {device}: {error}");
            }

            IsRecording = true;
            _ = Task.Run(async () =>
            {
                await Ended(arecord);
                IsRecording = false;
                await onRecorded(file);
            });
        }

        public async Task StopRecordingAsync()
        {
            _stop?.Cancel();
            if (_arecord is { } arecord)
            {
                await Ended(arecord);
            }
        }

        private static async Task Ended(CommandTask<CommandResult> arecord)
        {
            try
            {
                await arecord;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Plays audio files with aplay on the PlaybackDevice setting, one at a time. The file is read at once,
    /// so it may go as soon as playing starts.
    /// </summary>
    public class AplayMediaPlayerInstance : IMediaPlayerInstance
    {
        private System.Diagnostics.Process _aplay;

        public void Stop() => _aplay?.Kill();

        public void Play(string path) => _ = PlayAsync(path);

        /// <summary>Ends when the playback ends or is stopped.</summary>
        public Task PlayAsync(string path)
        {
            Stop();
            var audio = File.ReadAllBytes(path);
            var aplay = _aplay = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("aplay", ["-q", "-D", WhisperUI.AppGlobalSettings.PlaybackDevice, "-"]) { RedirectStandardInput = true });
            return Task.Run(async () =>
            {
                try
                {
                    await aplay.StandardInput.BaseStream.WriteAsync(audio);
                    aplay.StandardInput.Close();
                }
                catch (IOException)
                {
                    // Stopped while the audio was still being handed over.
                }
                await aplay.WaitForExitAsync();
            });
        }
    }
}

namespace Linux
{
    /// <summary>The ALSA capture devices (arecord -L).</summary>
    public class AlsaAudioCaptureFunctions : IAudioCaptureFunctions
    {
        /// <summary>The device the audio session was opened on; ArecordRecordClient records from it.</summary>
        public static string? SessionDevice { get; private set; }

        /// <summary>The PCM names that arecord -L lists, less "null", which only discards.</summary>
        public IEnumerable<string> GetAudioCaptureDevices()
        {
            using var arecord = Process.Start(new ProcessStartInfo("arecord", "-L") { RedirectStandardOutput = true })!;
            var names = arecord.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Length > 0 && !char.IsWhiteSpace(l[0]) && l != "null").ToArray();
            arecord.WaitForExit();
            return names;
        }

        public void StartAudioSessionWithDevice(string device) => SessionDevice = device;
    }
}
