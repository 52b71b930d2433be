/*
 * Drives the AI SSH view model against a real SSH server whose host, port, user and password come
 * from environment variables. WithViewModel sets these on the view model and runs the test body on
 * the UI thread. Afterwards it disconnects, clears the chat and restores the saved settings, so
 * the next test starts from the same state. Run polls IsBusy after each command, and commands are
 * asked for in backticks in UserInput.
 */
using bosxixi.Toolkit14;
using Xunit;

namespace WhisperUI.Tests;

/// <summary>
/// The AI SSH assistant through its view model, against the SSH server that .ci/run starts and the stand-in.
/// </summary>
[Collection(AppCollection.Name)]
public class SSHAssistantTests(AppFixture app)
{
    /// <summary>
    /// This throws when the variable is unset or empty, so a missing server setup fails with
    /// instructions instead of a parse error.
    /// </summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value
        : throw new InvalidOperationException($"{name} is not set: run .ci/run, or start sshd and export WHISPERUI_SSH_HOST/PORT/USER/PASSWORD as it does.");

    /// <summary>Points the SSH settings at the test server, runs the body, then disconnects, clears and restores.</summary>
    private Task WithViewModel(string? password, Func<AISSHPageViewModel, Task> body) => app.RunOnUI(async () =>
    {
        var vm = IOC.Container.GetInstance<AISSHPageViewModel>();
        var saved = (vm.SSHHost, vm.SSHPort, vm.SSHUsername, vm.SSHPassword);
        try
        {
            (vm.SSHHost, vm.SSHPort, vm.SSHUsername) = (Env("WHISPERUI_SSH_HOST"), int.Parse(Env("WHISPERUI_SSH_PORT")), Env("WHISPERUI_SSH_USER"));
            // Null means use the real password. A non-null value lets a test try a wrong one.
            vm.SSHPassword = password ?? Env("WHISPERUI_SSH_PASSWORD");
            await body(vm);
        }
        finally
        {
            // ConnectCommand toggles, so running it while connected disconnects.
            if (vm.IsConnected) await Run(vm, vm.ConnectCommand);
            // Clearing the history keeps message counts exact in the next test, such as the count
            // of 2 in the disconnected test.
            await Run(vm, vm.ClearHistoryCommand);
            (vm.SSHHost, vm.SSHPort, vm.SSHUsername, vm.SSHPassword) = saved;
        }
    });

    private static async Task Run(AISSHPageViewModel vm, SimpleCommand command)
    {
        command.Execute(null);
        while (vm.IsBusy) await Task.Delay(50);
    }

    [Fact]
    public Task ConnectGenerateAndExecuteOnTheHost() => WithViewModel(null, async vm =>
    {
        await Run(vm, vm.ConnectCommand);
        Assert.True(vm.IsConnected, vm.ChatMessages.LastOrDefault()?.Content);
        // Connecting adds exactly two messages.
        Assert.Equal(["Connecting", "Connected"], vm.ChatMessages.Select(m => m.Header));
        Assert.Equal($"Connected to {vm.SSHUsername}@{vm.SSHHost}:{vm.SSHPort}", vm.ConnectionStatus);

        vm.UserInput = "who am I: `whoami`";
        await Run(vm, vm.GenerateCommandCommand);
        Assert.Equal(("You", "who am I: `whoami`"), (vm.ChatMessages.Last().Header, vm.ChatMessages.Last().Content));
        Assert.Equal("whoami", vm.GeneratedCommand);
        Assert.True(vm.ShowCommandPreview);

        await Run(vm, vm.ExecuteCommandCommand);
        // whoami prints the login user, so the output equals the configured username.
        Assert.Equal([("Executing", "whoami"), ("Output", vm.SSHUsername)], vm.ChatMessages.TakeLast(2).Select(m => (m.Header, m.Content)));

        // A failing command comes back as an error with its output and exit code.
        vm.UserInput = "`ls /nonexistent-dir`";
        await Run(vm, vm.GenerateCommandCommand);
        await Run(vm, vm.ExecuteCommandCommand);
        Assert.Equal("Error", vm.ChatMessages.Last().Header);
        // ls exits with status 2 when it cannot access a path.
        Assert.Matches("nonexistent-dir(.|\n)*exit code 2", vm.ChatMessages.Last().Content);

        await Run(vm, vm.ConnectCommand);
        Assert.False(vm.IsConnected);
        // The second ConnectCommand disconnects and adds a "Disconnected" message.
        Assert.Equal("Disconnected", vm.ChatMessages.Last().Header);
    });

    [Fact]
    public Task AWrongPasswordFailsToConnect() => WithViewModel("not-the-password", async vm =>
    {
        await Run(vm, vm.ConnectCommand);
        Assert.False(vm.IsConnected);
        Assert.Equal("Connection failed", vm.ChatMessages.Last().Header);
        // After a failed connection, ConnectionStatus stays empty.
        Assert.Empty(vm.ConnectionStatus);
    });

    [Fact]
    public Task ExecuteWhileDisconnectedAsksToConnectFirst() => WithViewModel(null, async vm =>
    {
        vm.UserInput = "list files: `ls -la /tmp`";
        await Run(vm, vm.GenerateCommandCommand);
        await Run(vm, vm.ExecuteCommandCommand);
        // Only the user's request and the reply asking to connect are present. Generation adds
        // just the request, and executing while disconnected runs nothing.
        Assert.Equal(2, vm.ChatMessages.Count);
        Assert.Equal("Please connect to a host first.", vm.ChatMessages.Last().Content);
        // The generated command survives the failed execute.
        Assert.Equal("ls -la /tmp", vm.GeneratedCommand);

        // An answer without a sh code block gives no command, and the request stays for a retry.
        vm.UserInput = "list files";
        await Run(vm, vm.GenerateCommandCommand);
        Assert.StartsWith("Failed to generate a command:", vm.ChatMessages.Last().Content);
        Assert.Equal("list files", vm.UserInput);
    });
}
