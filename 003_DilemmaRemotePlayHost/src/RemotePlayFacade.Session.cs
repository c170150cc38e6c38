namespace DilemmaRemotePlayHost;

public sealed partial class RemotePlayFacade
{
    private Task PumpControllerAsync(IRemotePlayBackend backend, ControllerSnapshotReceiver receiver,
        CancellationTokenSource lifetime, EventHandler<BackendStatus> handler) =>
        throw new NotSupportedException("The facade's controller pump is not written yet.");
}
