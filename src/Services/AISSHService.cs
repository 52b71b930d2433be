/*
 * Turns plain-language requests into shell commands and runs them over SSH. AISSHService owns one
 * ConversationHelper, which opens an Ollama session on the first question and keeps its history
 * until ClearHistory drops it. GenerateSSHCommandAsync asks that conversation and returns the
 * first sh code block of the answer. Commands run on a single SshClient that ConnectAsync replaces
 * after disconnecting the old one. ExecuteRemoteCommandAsync requires that client to be connected
 * and reports output only once the command has ended.
 */
using System.Text;
using System.Text.RegularExpressions;
using Apps.ChatGPT.Services;
using bosxixi.Toolkit14;
using Renci.SshNet;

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

/// <summary>
/// One chat session on the chat's Ollama client, started by the first request; every request and answer
/// since stays in it until ClearHistory.
/// </summary>
public class ConversationHelper : IConversationHelper
{
    private readonly ICustomEvent customEvent;
    /// <summary>
    /// Null means no session, so the next AskAsync creates one, and the system prompt takes effect
    /// only at that moment.
    /// </summary>
    private OllamaGPTClient client;

    public ConversationHelper(ICustomEvent customEvent)
    {
        this.customEvent = customEvent;
    }

    /// <summary>The model's whole answer to the prompt, following the conversation so far.</summary>
    public async Task<string> AskAsync(string systemPrompt, string prompt)
    {
        if (client is null)
        {
            var session = new OllamaGPTClient(customEvent);
            // On failure client stays null, so the next call tries a new session again.
            if (!await session.CreateNewSession(systemPrompt))
            {
                throw new InvalidOperationException($"No language model answers at {AppGlobalSettings.OllamaHost}.");
            }
            client = session;
        }
        var answer = new StringBuilder();
        // The streamed pieces are joined into one string, with no way to cancel.
        await foreach (var word in client.InferAsync(prompt, null, CancellationToken.None))
        {
            answer.Append(word);
        }
        return answer.ToString();
    }

    /// <summary>
    /// Dropping the client discards the history; the next question starts a fresh session.
    /// </summary>
    public void ClearHistory() => client = null;
}

/// <summary>
/// One SSH.NET session to the host; commands are generated through the conversation with the language model.
/// </summary>
public class AISSHService : IAISSHService
{
    private const string SystemPrompt = "You are an assistant for a Linux host reached over SSH. Turn each request into one shell command to run on that host. Answer with the command alone, in one ```sh code block.";
    private readonly ConversationHelper conversation;
    private SshClient client;

    public AISSHService(ICustomEvent customEvent)
    {
        conversation = new ConversationHelper(customEvent);
    }

    public IConversationHelper ConversationHelper => conversation;

    public async Task<string> GenerateSSHCommandAsync(string userInput, object arg2, object arg3, bool isConnected)
    {
        // Appends the connection state. For example, "list files" with no session becomes "list
        // files", a blank line, then "(An SSH session to the host is not open yet.)".
        var answer = await conversation.AskAsync(SystemPrompt, $"{userInput}\n\n(An SSH session to the host is {(isConnected ? "open" : "not open yet")}.)");
        // Singleline lets the lazy group span lines, so the first block is taken, with its edge
        // whitespace dropped: "```sh\nls -la\n```" yields "ls -la".
        var block = Regex.Match(answer, @"```sh\s*(.*?)\s*```", RegexOptions.Singleline);
        return block.Success ? block.Groups[1].Value : throw new InvalidOperationException($"The answer holds no sh code block: {answer}");
    }

    public async Task<(int exitCode, string output, bool isError)> ExecuteRemoteCommandAsync(string command, Action<string, bool> onOutput)
    {
        if (client is not { IsConnected: true })
        {
            throw new InvalidOperationException("Not connected.");
        }
        using var cmd = client.CreateCommand(command);
        await cmd.ExecuteAsync();
        // Called twice, with stdout flagged false and then stderr flagged true, even when either
        // is empty.
        onOutput?.Invoke(cmd.Result, false);
        onOutput?.Invoke(cmd.Error, true);
        // A missing exit status counts as -1, which takes the error path.
        var exitCode = cmd.ExitStatus ?? -1;
        var output = (cmd.Result + cmd.Error).TrimEnd();
        // A non-zero exit code is appended. For example, exit 2 with output "no such file" gives
        // "no such file\n(exit code 2)" and isError true. With empty output, Trim leaves "(exit
        // code 2)".
        return exitCode == 0 ? (exitCode, output, false) : (exitCode, $"{output}\n(exit code {exitCode})".Trim(), true);
    }

    public async Task<bool> ConnectAsync(string host, int port, string username, string password)
    {
        // Any previous session is closed first, so at most one client is held.
        await DisconnectAsync();
        var session = new SshClient(host, port, username, password);
        try
        {
            await session.ConnectAsync(CancellationToken.None);
        }
        catch
        {
            // A failed connect disposes the new client and rethrows, leaving client null after the
            // disconnect above.
            session.Dispose();
            throw;
        }
        client = session;
        return session.IsConnected;
    }

    public Task DisconnectAsync()
    {
        // With no client this does nothing, and it leaves client null either way.
        client?.Disconnect();
        client?.Dispose();
        client = null;
        return Task.CompletedTask;
    }
}
