/*
 * Runs the host's commands through HostRun and checks their exit codes and printed JSON. The
 * commands are self-test, registration-status on an empty store, account-remove,
 * protocol-preflight and idle, plus the codes for an unknown command and a missing argument. The
 * preflight test also calls PlayStationProtocolPreflight directly once its listener is stopped.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

public class HostCommandTests
{
    [Fact]
    public async Task SelfTest_RunsTheRegistrationRequestAndAnswerCode()
    {
        var (code, output) = await HostRun.RunAsync("self-test");

        Assert.Equal(0, code);
        var printed = JsonDocument.Parse(output).RootElement;
        Assert.True(printed.GetProperty("ok").GetBoolean());
        Assert.True(printed.GetProperty("protocolSelfTests").GetBoolean());
        Assert.True(printed.GetProperty("automaticRegistrationSelfTests").GetBoolean());
    }

    [Fact]
    public async Task RegistrationStatus_ReportsUnregisteredForAnEmptyStore()
    {
        // The store holds nothing for H and A, so the status must be unregistered.
        var (code, output) = await HostRun.RunAsync("registration-status", "--credentials", HostRun.TempFile("c.json"),
            "--host-id", "H", "--account-id", "A");

        Assert.Equal(0, code);
        Assert.Contains("\"registered\":false", output);
    }

    [Fact]
    public async Task AccountRemove_DeletesTheStoredAccount()
    {
        var path = HostRun.TempFile("c.json");
        CredentialStore.UpsertAccount(path, new RemotePlayAccount { Id = "42", PsnAccountId = "KgAAAAAAAAA=" });

        var (code, output) = await HostRun.RunAsync("account-remove", "--credentials", path, "--account-id", "42");

        Assert.Equal(0, code);
        Assert.Contains("\"ok\":true", output);
        Assert.Null(CredentialStore.GetAccount(path, "42"));
    }

    [Fact]
    public async Task ProtocolPreflight_ReportsReachableOnlyWhileAListenerAnswers()
    {
        var listener = new TcpListener(IPAddress.Parse("127.0.0.9"), PlayStationProtocolPreflight.RemotePlayPort);
        listener.Start();
        try
        {
            var (code, output) = await HostRun.RunAsync("protocol-preflight", "--host", "127.0.0.9");
            Assert.Equal(0, code);
            Assert.Contains("\"TcpReachable\":true", output);
        }
        finally
        {
            listener.Stop();
        }

        // Once the listener is stopped, connections to that address are refused, and the result
        // reports this in Error.
        var closed = await PlayStationProtocolPreflight.RunAsync("127.0.0.9");
        Assert.False(closed.TcpReachable);
        Assert.Contains("not accepting connections", closed.Error);

        // An account id that is not base64 of 8 bytes makes PsnAccountIdValid false.
        var badAccount = await PlayStationProtocolPreflight.RunAsync("127.0.0.9", "not-base64-of-8");
        Assert.False(badAccount.PsnAccountIdValid);
    }

    [Fact]
    public async Task Idle_EndsWhenTheParentProcessExits()
    {
        // The parent exits after one second, so idle should end well within the 20 s wait.
        using var parent = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false })!;
        var idle = HostRun.RunAsync("idle", "--parent-pid", parent.Id.ToString());

        var finished = await Task.WhenAny(idle, Task.Delay(TimeSpan.FromSeconds(20)));

        // Same shows that idle finished first, not the delay.
        Assert.Same(idle, finished);
        Assert.Equal(0, (await idle).ExitCode);
        Assert.Contains("\"status\":\"idle\"", (await idle).Output);
    }

    [Fact]
    public async Task UnknownCommandsAndMissingArgumentsFail()
    {
        // An unknown command exits with 2, while a missing argument exits with 1.
        Assert.Equal(2, (await HostRun.RunAsync("no-such-command")).ExitCode);
        // --credentials is followed by another flag, so it has no value and counts as missing.
        var (code, output) = await HostRun.RunAsync("registration-status", "--credentials", "--host-id", "H");
        Assert.Equal(1, code);
        Assert.Contains("Missing required --credentials argument.", output);
    }
}
