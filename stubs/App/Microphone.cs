// STAND-IN for a microphone (a device, not rebuilt here) where the machine has none (CI, Xvfb): while the
// environment variable WHISPERUI_MICROPHONE_WAV names a WAV file, a recording delivers a copy of that file
// when it is stopped. Otherwise the real recorder (arecord) records.
namespace bosxixi.UI2.Services;

public sealed class StandInMicrophone : IRecordClient
{
    private readonly ArecordRecordClient _arecord = new();
    private Func<string, Task>? _onRecorded;

    private static string? Wav => Environment.GetEnvironmentVariable("WHISPERUI_MICROPHONE_WAV") is { Length: > 0 } wav ? wav : null;

    public bool IsRecording => _onRecorded is not null || _arecord.IsRecording;

    public Task StartRecordingAsync(Func<string, Task> onRecorded, CancellationToken cancellationToken)
    {
        if (Wav is null)
        {
            return _arecord.StartRecordingAsync(onRecorded, cancellationToken);
        }

        if (!File.Exists(Wav))
        {
            throw new FileNotFoundException("The stand-in microphone's WAV file is missing.", Wav);
        }

        _onRecorded = onRecorded;
        return Task.CompletedTask;
    }

    public Task StopRecordingAsync()
    {
        if (_onRecorded is not { } onRecorded)
        {
            return _arecord.StopRecordingAsync();
        }

        _onRecorded = null;
        var copy = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.wav");
        File.Copy(Wav!, copy);
        _ = Task.Run(() => onRecorded(copy));
        return Task.CompletedTask;
    }
}
