namespace DilemmaRemotePlayHost;

public sealed partial class RemotePlayFacade
{
    /// <summary>
    /// The live session: forwards controller snapshots until <paramref name="lifetime"/> is canceled
    /// (DisconnectAsync, Dispose) or a send faults, and then tears the whole session down. The
    /// pump owns the backend, the receiver and the lifetime from the moment ConnectAsync
    /// publishes them, so this is the only place that releases them on the success path.
    /// </summary>
    private async Task PumpControllerAsync(IRemotePlayBackend backend, ControllerSnapshotReceiver receiver,
        CancellationTokenSource lifetime, EventHandler<BackendStatus> handler)
    {
        // Read once: the source is disposed below, after which its Token can no longer be read.
        CancellationToken token = lifetime.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                RemotePlayControllerState state;
                using (var inputTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // As in the serve command: at most 250 ms for a snapshot, then the neutral state,
                    // so input is released when the sender stops.
                    inputTimeout.CancelAfter(TimeSpan.FromMilliseconds(250));
                    try { state = await receiver.ReceiveLatestAsync(inputTimeout.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { state = default; }
                }
                await backend.SetControllerStateAsync(state, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A canceled lifetime is the normal end of a session.
        }
        catch (Exception ex)
        {
            // Nobody awaits the pump while the session runs, so a fault reaches the host only as
            // this status; DisconnectAsync later swallows it.
            RaiseStatus("error", ex.Message);
        }
        finally
        {
            // The backend's own statuses stop before its teardown, so the host sees no stray
            // backend status after `disconnected`.
            backend.StatusChanged -= handler;
            try { await backend.DisconnectAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            backend.Dispose();
            receiver.Dispose();
            lock (_sessionGate)
            {
                // Cleared only while they are still this session's, so a late pump can never
                // unpublish a newer session.
                if (ReferenceEquals(_backend, backend))
                {
                    _backend = null; _receiver = null; _sessionCts = null; _sessionPump = null;
                    _connected = false;
                }
            }
            lifetime.Dispose();
            RaiseStatus("disconnected", "The Remote Play session ended.");
        }
    }
}
