// Part of the PlayStation stand-in (see Program.cs): not a real console or PSN.
namespace PlayStationStandIn;

internal sealed partial class StandInConsole
{
    private Task RunPsnAsync(CancellationToken ct) => Task.CompletedTask;
}
