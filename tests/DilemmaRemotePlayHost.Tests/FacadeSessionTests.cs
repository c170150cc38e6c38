/*
 * Runs RemotePlayFacade sessions against an in-process console on its own loopback address and
 * records every status the facade raises. ConnectAsync registers with the console, starts it and
 * connects the facade with a UDP controller port. If the connect fails, it disposes the facade and
 * stops the console before rethrowing. One test sends controller snapshots to that port until the
 * console logs them, then disconnects. The other stops the console and expects an error status
 * followed by disconnected.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PlayStationStandIn;
using Polyfills;
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

/// <summary>RemotePlayFacade's session against the in-process stand-in console.</summary>
public class FacadeSessionTests
{
    private readonly StringWriter _log = new();
    private readonly List<RemotePlayCoreStatus> _statuses = new();
    /// <summary>
    /// Continuations run asynchronously, so an awaiting test does not resume inline inside the
    /// facade's StatusChanged callback.
    /// </summary>
    private readonly TaskCompletionSource<bool> _disconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task Session_DeliversASnapshot_AndDisconnectEndsIt()
    {
        using var stop = new CancellationTokenSource();
        var (consoleRun, facade) = await ConnectAsync("127.0.8.1", 29781, stop);
        try
        {
            // DLRP version 1: buttons 0x10, left X 1234; repeated until the console prints it.
            var packet = new byte[22];
            "DLRP"u8.CopyTo(packet);
            packet[4] = 1;
            packet[6] = 0x10;
            BitConverter.GetBytes((short)1234).CopyTo(packet, 10);
            using var sender = new UdpClient();
            // The console log line expected for buttons 0x10 and left X 1234.
            const string received = "buttons 0x00000010, left stick (1234, 0)";
            // Each send carries the next sequence number, about 100 ms apart. The loop stops after
            // 49 sends or as soon as the line is logged.
            for (ushort sequence = 1; sequence < 50 && !Logged(received); sequence++)
            {
                BitConverter.GetBytes(sequence).CopyTo(packet, 20);
                await sender.SendAsync(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 29781));
                await Task.Delay(100);
            }

            // Bounded to 10 s, so a hung disconnect fails the test instead of stalling it.
            await facade.DisconnectAsync().WaitAsync(TimeSpan.FromSeconds(10));

            Assert.True(Logged(received), _log.ToString());
            Assert.False(facade.IsConnected);
            Assert.True(_disconnected.Task.IsCompleted);
            Assert.DoesNotContain(Codes(), code => code == "error");
        }
        finally
        {
            facade.Dispose();
            stop.Cancel();
            try { await consoleRun; } catch (OperationCanceledException) { }
        }
    }

    [Fact]
    public async Task ConsoleEndingTheStream_EndsTheSessionWithAnErrorStatus()
    {
        using var stop = new CancellationTokenSource();
        var (consoleRun, facade) = await ConnectAsync("127.0.8.2", 29782, stop);
        using (facade)
        {
            // The stand-in shutting down ends its streams, as a console going to rest would; the
            // next neutral send (at most 250 ms later) then finds the transport stopped.
            stop.Cancel();
            // Cancelling ends the console's run with OperationCanceledException, which is
            // expected.
            try { await consoleRun; } catch (OperationCanceledException) { }
            // disconnected is set by the StatusChanged handler attached in ConnectAsync.
            await _disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.False(facade.IsConnected);
            RemotePlayCoreStatus[] statuses;
            lock (_statuses) statuses = _statuses.ToArray();
            // Requires exactly one error status, and it must name the stopped transport.
            var error = Assert.Single(statuses, status => status.Code == "error");
            Assert.Contains("session transport stopped", error.Message);
            // Keeps only the three lifecycle codes and requires them in this order. Other codes
            // may come between them.
            Assert.Equal(new[] { "connected", "error", "disconnected" }, Codes().Where(code => code is "connected" or "error" or "disconnected"));
        }
    }

    private async Task<(Task ConsoleRun, RemotePlayFacade Facade)> ConnectAsync(string address, int controllerPort, CancellationTokenSource stop)
    {
        // 9300 is the console's PSN port. The per-test address keeps the two tests' consoles
        // apart.
        var console = new StandInConsole(IPAddress.Parse(address), 9300, _log);
        var credentials = HostRun.RegisterWith(console);
        var consoleRun = console.RunAsync(stop.Token);
        var facade = new RemotePlayFacade(credentials);
        // Subscribed before connecting, so the connected status is recorded too.
        facade.StatusChanged += (_, status) =>
        {
            lock (_statuses) _statuses.Add(status);
            if (status.Code == "disconnected") _disconnected.TrySetResult(true);
        };
        try
        {
            await facade.ConnectAsync(new RemotePlayConnectOptions { Host = address, HostId = "H", AccountId = "42", ControllerPort = controllerPort })
                .WaitAsync(TimeSpan.FromSeconds(15));
            Assert.True(facade.IsConnected);
            return (consoleRun, facade);
        }
        catch
        {
            // The caller never gets the facade or console from a failed connect, so both are
            // cleaned up here.
            facade.Dispose();
            stop.Cancel();
            throw;
        }
    }

    private string[] Codes()
    {
        lock (_statuses) return _statuses.Select(status => status.Code).ToArray();
    }

    // The stand-in writes its log under a lock on the writer.
    private bool Logged(string text)
    {
        lock (_log) return _log.ToString().Contains(text);
    }
}
