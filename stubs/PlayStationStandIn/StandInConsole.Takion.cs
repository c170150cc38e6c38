// Part of the PlayStation stand-in (see Program.cs): not a real console or PSN.
using System.Net.Sockets;

namespace PlayStationStandIn;

internal sealed partial class StandInConsole
{
    private Task RunTakionAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>Serves /sie/ps5/rp/sess/ctrl on a connection whose request headers were read.</summary>
    private Task HandleControlSessionAsync(TcpClient client, NetworkStream stream,
        IReadOnlyDictionary<string, string> headers, byte[] pendingBytes, CancellationToken ct) =>
        Task.CompletedTask;
}
