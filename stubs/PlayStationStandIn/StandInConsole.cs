// Part of the PlayStation stand-in (see Program.cs): not a real console or PSN.
using System.Collections.Concurrent;
using System.IO;
using System.Net;

namespace PlayStationStandIn;

/// <summary>
/// One stand-in console with its PSN side. Each part lives in its own file of this partial class:
/// StandInConsole.RemotePlay.cs (TCP 9295), StandInConsole.Psn.cs (PSN's web services) and
/// StandInConsole.Takion.cs (UDP 9296 and the control channel).
/// </summary>
internal sealed partial class StandInConsole
{
    private readonly TextWriter _log;

    public StandInConsole(IPAddress address, int psnPort, TextWriter log)
    {
        Address = address;
        PsnPort = psnPort;
        _log = log;
    }

    public IPAddress Address { get; }
    public int PsnPort { get; }

    /// <summary>RP-Key (Morning, 16 bytes) of each registration this console issued, by registration key hex as session-init sends it.</summary>
    public ConcurrentDictionary<string, byte[]> IssuedRegistrations { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The registration key hex (all 16 bytes, as the host holds it), nonce and RP-Key of the newest accepted session-init.</summary>
    public (string RegistKeyHex, byte[] Nonce, byte[] Morning)? PendingSession { get; set; }

    public Task RunAsync(CancellationToken ct) =>
        Task.WhenAll(RunRemotePlayAsync(ct), RunPsnAsync(ct), RunTakionAsync(ct));

    public void Log(string message)
    {
        lock (_log)
        {
            _log.WriteLine("[PS5 stand-in] " + message);
            _log.Flush();
        }
    }
}
