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
    public interface IUnkownFunctions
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
        public bool IsRecording { get; private set; }

        public Task StartRecordingAsync(Func<string, Task> onRecorded, CancellationToken cancellationToken) => throw new NotImplementedException();

        public Task StopRecordingAsync() => throw new NotImplementedException();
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
    public class AlsaUnkownFunctions : IUnkownFunctions
    {
        public IEnumerable<string> GetAudioCaptureDevices() => throw new NotImplementedException();

        public void StartAudioSessionWithDevice(string device) => throw new NotImplementedException();
    }
}
