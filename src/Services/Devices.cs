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
