/*
 * Declares a disposable remote-play backend contract for registering with a host (automatically or
 * by PIN), connecting, pushing live settings and controller input, disconnecting, and reporting
 * status changes through an event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DilemmaRemotePlayHost;

internal interface IRemotePlayBackend : IDisposable
{
    event EventHandler<BackendStatus>? StatusChanged;

    Task<RemotePlayRegistration> RegisterPs5AutomaticallyAsync(string host, string hostId, string hostName, RemotePlayAccount account, CancellationToken ct = default);
    /// <summary>
    /// Takes the same arguments as the automatic variant plus a PIN, and yields the same
    /// registration type.
    /// </summary>
    Task<RemotePlayRegistration> RegisterPs5WithPinAsync(string host, string hostId, string hostName, RemotePlayAccount account, string pin, CancellationToken ct = default);
    Task ConnectAsync(RemotePlaySessionOptions options, CancellationToken ct);
    Task ApplyLiveSettingsAsync(RemotePlayLiveSettings settings, CancellationToken ct);
    /// <summary>
    /// Returns ValueTask, so each result must be awaited only once and not stored for reuse.
    /// </summary>
    ValueTask SetControllerStateAsync(RemotePlayControllerState state, CancellationToken ct);
    Task DisconnectAsync(CancellationToken ct);
}
