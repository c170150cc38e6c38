/*
 * Runs serve in-process against a StandInConsole holding a registration from HostRun.RegisterWith.
 * The test sends controller packets over UDP until the console logs the decoded snapshot. It then
 * ends serve by killing the process passed as --parent-pid and checks the exit code and the
 * connected and disconnected status lines.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PlayStationStandIn;
using Polyfills;
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

public class ServeTests
{
    [Fact]
    public async Task Serve_DeliversAControllerSnapshotToTheConsole()
    {
        var log = new StringWriter();
        // The log writer is kept so the test can search it through Logged.
        var console = new StandInConsole(IPAddress.Parse("127.0.6.3"), 9300, log);
        var credentials = HostRun.RegisterWith(console);
        using var stop = new CancellationTokenSource();
        var consoleRun = console.RunAsync(stop.Token);
        // Killing this sleep process is what makes serve end, because its ID is passed as
        // --parent-pid.
        using var parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        var stdin = Console.In;
        // Console.In is swapped for an empty reader during the run and restored in finally.
        Console.SetIn(new StringReader(""));
        try
        {
            var serve = HostRun.RunAsync("serve", "--credentials", credentials, "--host", "127.0.6.3", "--host-id", "H",
                "--account-id", "42", "--controller-port", "29761", "--parent-pid", parent.Id.ToString());
            // DLRP version 1: buttons 0x10, left X 1234; repeated until the console prints it.
            var packet = new byte[22];
            "DLRP"u8.CopyTo(packet);
            packet[4] = 1;
            packet[6] = 0x10;
            // The signed 16-bit value 1234 goes into bytes 10 and 11.
            BitConverter.GetBytes((short)1234).CopyTo(packet, 10);
            using var sender = new UdpClient();
            const string received = "buttons 0x00000010, left stick (1234, 0)";
            // Sending stops after 99 packets, when serve exits early, or once the console has
            // logged the snapshot, whichever comes first.
            for (ushort sequence = 1; sequence < 100 && !serve.IsCompleted && !Logged(log, received); sequence++)
            {
                // Each send carries the next sequence number in bytes 20 and 21.
                BitConverter.GetBytes(sequence).CopyTo(packet, 20);
                await sender.SendAsync(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 29761));
                await Task.Delay(100);
            }
            parent.Kill();
            // Bounded, so a serve that never ends fails the test instead of hanging it.
            var (exitCode, output) = await serve.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.True(Logged(log, received), output);
            Assert.Equal(0, exitCode);
            Assert.Contains("\"status\":\"connected\"", output);
            Assert.Contains("\"status\":\"disconnected\"", output);
        }
        finally
        {
            Console.SetIn(stdin);
            stop.Cancel();
            // Cancelling the console makes its task end with OperationCanceledException, which is
            // expected here.
            try { await consoleRun; } catch (OperationCanceledException) { }
        }
    }

    // The stand-in writes its log under a lock on the writer.
    private static bool Logged(StringWriter log, string text)
    {
        // Taking the same lock keeps ToString from reading while the console is appending a line.
        lock (log)
            return log.ToString().Contains(text);
    }
}
