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

    /// <summary>Plays audio files with aplay.</summary>
    public class AplayMediaPlayerInstance : IMediaPlayerInstance
    {
        public void Stop() { }

        public void Play(string path) => throw new NotImplementedException();

        public Task PlayAsync(string path) => throw new NotImplementedException();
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
