/*
 * Checks the single-instance handoff. The first SingleInstanceManager acquires the instance,
 * starts its pipe server and raises CommandReceived for a command that another sender passes to
 * the static SendCommandToFirstInstance. When nothing listens, sending returns false once its
 * timeout runs out.
 */
using CyvaNor.Settings;

namespace CyvaNor.Tests;

/// <summary>Both tests use the one fixed pipe name, so they share a class and run in turn.</summary>
public class SingleInstanceManagerTests
{
    [Fact]
    public async Task SecondInstanceHandsItsCommandToTheFirst()
    {
        using var first = new SingleInstanceManager();
        Assert.True(first.TryAcquire());
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the event handler on the server's thread.
        var received = new TaskCompletionSource<InstanceCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.CommandReceived += (_, command) => received.TrySetResult(command);
        first.StartPipeServer();

        // Once the first manager holds the instance, the static check reports another instance as
        // running.
        Assert.True(SingleInstanceManager.IsOtherInstanceRunning());
        var sent = SingleInstanceManager.SendCommandToFirstInstance(new InstanceCommand
        {
            CommandName = "build",
            WorkingDirectory = "/projects/app",
            DirectExec = "npm test",
            Shell = "pwsh.exe"
        });

        Assert.True(sent);
        // The command arrives on the server side, so the test waits up to ten seconds for it
        // instead of checking at once.
        var command = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("build", command.CommandName);
        Assert.Equal("/projects/app", command.WorkingDirectory);
        Assert.Equal("npm test", command.DirectExec);
        Assert.Equal("pwsh.exe", command.Shell);
    }

    [Fact]
    public void SendingFailsWhenNoFirstInstanceListens()
    {
        // No manager in this test acquires the instance or starts a server, so nothing answers and
        // the send gives false within 300 ms.
        Assert.False(SingleInstanceManager.SendCommandToFirstInstance(new InstanceCommand { CommandName = "x" }, timeoutMs: 300));
    }
}
