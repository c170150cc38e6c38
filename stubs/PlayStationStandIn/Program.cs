// PlayStation stand-in: NOT a real console or PSN. It plays a PS5 on this machine (Remote Play TCP 9295
// and UDP 9296 on --bind, 127.0.0.1 by default) and PSN's web services on --psn-port, so the host's
// registration, sign-in and session code can run where no console or PSN can be reached. It prints
// what a user would read off the console (the Link Device PIN) and what it receives.
using System.Net;
using DilemmaRemotePlayHost;

namespace PlayStationStandIn;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var options = CommandLine.Parse(args);
        var address = IPAddress.Parse(options.TryGetValue("bind", out var bind) && bind != null ? bind : "127.0.0.1");
        // A stand-in answers this machine only; it never listens on a real network.
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || !IPAddress.IsLoopback(address))
        {
            Console.Error.WriteLine("--bind must be an IPv4 loopback address (127.x.x.x).");
            return 2;
        }
        var psnPort = options.TryGetValue("psn-port", out var port) && port != null ? int.Parse(port) : 9300;
        using var lifetime = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            lifetime.Cancel();
        };
        var console = new StandInConsole(address, psnPort, Console.Out);
        // The console's host id, which PSN's link service knows it by (StandInConsole.DefaultHostId when not given).
        if (options.TryGetValue("host-id", out var hostId) && !string.IsNullOrWhiteSpace(hostId)) console.HostId = hostId!.Trim();
        try { await console.RunAsync(lifetime.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        return 0;
    }
}
