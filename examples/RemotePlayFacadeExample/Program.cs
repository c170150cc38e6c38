// Example of the Remote Play host's public RemotePlayFacade, the surface a parent program uses:
// check the stored registration, connect to a console, feed it controller snapshots over loopback
// UDP, change a live audio setting and disconnect. Run it against the PlayStation stand-in (see
// the README) after an account and a registration were stored with the host's own commands.
using System.Net;
using System.Net.Sockets;
using DilemmaRemotePlayHost;

namespace RemotePlayFacadeExample;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // --credentials FILE --host ADDRESS --host-id ID --account-id ID [--controller-port PORT]
        var options = Enumerable.Range(0, args.Length / 2)
            .ToDictionary(i => args[2 * i].TrimStart('-'), i => args[2 * i + 1], StringComparer.OrdinalIgnoreCase);
        var hostId = options["host-id"];
        var accountId = options["account-id"];
        var controllerPort = options.TryGetValue("controller-port", out var port) ? int.Parse(port) : 29743;

        using var facade = new RemotePlayFacade(options["credentials"]);
        facade.StatusChanged += (_, status) => Console.WriteLine($"status {status.Code}: {status.Message}");
        if (!facade.IsRegistered(hostId, accountId))
        {
            Console.Error.WriteLine("This console is not registered for the account; run the host's register-pin first.");
            return 1;
        }

        await facade.ConnectAsync(new RemotePlayConnectOptions
        {
            Host = options["host"], HostId = hostId, AccountId = accountId, ControllerPort = controllerPort
        });

        // The facade reads DLRP snapshots from the loopback controller port, the same 22 bytes
        // the serve command reads: "DLRP", version 1, a spare byte, buttons, four stick axes,
        // two triggers and a sequence number, little-endian.
        using (var sender = new UdpClient())
        {
            for (ushort sequence = 1; sequence <= 5; sequence++)
            {
                var packet = new byte[22];
                "DLRP"u8.CopyTo(packet);
                packet[4] = 1;
                BitConverter.GetBytes(1u << sequence).CopyTo(packet, 6);          // one button at a time
                BitConverter.GetBytes((short)(sequence * 6000)).CopyTo(packet, 10); // left stick right
                packet[19] = (byte)(sequence * 50);                                 // R2
                BitConverter.GetBytes(sequence).CopyTo(packet, 20);
                sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, controllerPort));
                Console.WriteLine($"sent snapshot {sequence}");
                await Task.Delay(100);
            }
        }

        // Settings change while the session runs; with no session they would be dropped.
        await facade.ApplyLiveSettingsAsync(new RemotePlayAudioSettings { AudioEnabled = false });
        Console.WriteLine("connected: " + facade.IsConnected);
        await facade.DisconnectAsync();
        Console.WriteLine("connected: " + facade.IsConnected);
        return 0;
    }
}
