namespace WhisperUI.Services;

/// <summary>
/// The conversation that command generation builds on.
/// </summary>
public interface IConversationHelper
{
    void ClearHistory();
}

/// <summary>
/// Connects to an SSH host, turns requests into shell commands and runs them there.
/// </summary>
public interface IAISSHService
{
    IConversationHelper ConversationHelper { get; }

    Task<string> GenerateSSHCommandAsync(string userInput, object arg2, object arg3, bool isConnected);

    Task<(int exitCode, string output, bool isError)> ExecuteRemoteCommandAsync(string command, Action<string, bool> onOutput);

    Task<bool> ConnectAsync(string host, int port, string username, string password);

    Task DisconnectAsync();
}
