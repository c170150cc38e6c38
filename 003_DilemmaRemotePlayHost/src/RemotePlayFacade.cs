/*
 * Keeps PlayStation accounts and console registrations in a credential store at one path, and runs
 * at most one Remote Play session at a time. Login and registration write through to that store,
 * and registration falls back from the automatic method to a PIN. ConnectAsync first ends any
 * current session, then checks the stored account and registration, refreshes the account and
 * connects a backend with video off. Only after that does it publish the backend, receiver,
 * cancellation source and pump task under one lock. DisconnectAsync cancels that source and awaits
 * the pump.
 */
using System.Runtime.ExceptionServices;

namespace DilemmaRemotePlayHost;

public sealed record RemotePlayAccountSummary(string Id, string DisplayName, string PsnAccountId);
public sealed record RemotePlayRegistrationSummary(bool Ok, string RegistrationMethod, string? AutomaticFailure);
public sealed record RemotePlayCoreStatus(string Code, string Message);
public sealed class RemotePlayConnectOptions
{
    public required string Host { get; init; }
    public required string HostId { get; init; }
    public required string AccountId { get; init; }
    /// <summary>
    /// Passed to the ControllerSnapshotReceiver that ConnectAsync constructs for the session.
    /// </summary>
    public int ControllerPort { get; init; } = 29743;
    public bool AudioEnabled { get; init; }
    public string? AudioDeviceId { get; init; }
    public string? AudioDeviceName { get; init; }
    public bool MicrophoneEnabled { get; init; }
    public string? MicrophoneDeviceId { get; init; }
    public string? MicrophoneDeviceName { get; init; }
}
/// <summary>
/// Holds the same audio and microphone fields as the connect options; ApplyLiveSettingsAsync copies
/// them one by one into the backend's live settings.
/// </summary>
public sealed class RemotePlayAudioSettings
{
    public bool AudioEnabled { get; init; }
    public string? AudioDeviceId { get; init; }
    public string? AudioDeviceName { get; init; }
    public bool MicrophoneEnabled { get; init; }
    public string? MicrophoneDeviceId { get; init; }
    public string? MicrophoneDeviceName { get; init; }
}

public sealed partial class RemotePlayFacade : IAsyncDisposable, IDisposable
{
    private readonly string _credentialsPath;
    /// <summary>
    /// Guards _backend, _receiver, _sessionCts, _sessionPump and _connected; _disposed is read and
    /// written without it.
    /// </summary>
    private readonly object _sessionGate = new();
    private IRemotePlayBackend? _backend;
    private ControllerSnapshotReceiver? _receiver;
    private CancellationTokenSource? _sessionCts;
    /// <summary>
    /// Task running PumpControllerAsync for the published session; DisconnectAsync awaits it after
    /// cancelling _sessionCts.
    /// </summary>
    private Task? _sessionPump;
    private bool _connected;
    private bool _disposed;

    public RemotePlayFacade(string credentialsPath)
    {
        // Whitespace-only paths are rejected as well as null and empty ones.
        if (string.IsNullOrWhiteSpace(credentialsPath)) throw new ArgumentException("A Remote Play credential path is required.", nameof(credentialsPath));
        _credentialsPath = credentialsPath;
    }

    public event EventHandler<RemotePlayCoreStatus>? StatusChanged;
    public bool IsConnected { get { lock (_sessionGate) return _connected; } }

    /// <summary>
    /// Both registration self-tests must pass; &amp;&amp; short-circuits, so the automatic one is
    /// skipped once the first fails.
    /// </summary>
    public static bool SelfTest() => PlayStationRegistration.SelfTest()
        && PlayStationAutomaticRegistration.SelfTest();

    public async Task<RemotePlayAccountSummary> LoginAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        RemotePlayAccount account = await PsnOAuth.LoginAsync(ct).ConfigureAwait(false);
        // Upsert inserts a new account or replaces a stored one, so logging in again with the same
        // account overwrites its entry.
        CredentialStore.UpsertAccount(_credentialsPath, account);
        return new RemotePlayAccountSummary(account.Id, account.DisplayName, account.PsnAccountId);
    }
    public void RemoveAccount(string accountId)
    {
        ThrowIfDisposed();
        // A blank id is ignored silently rather than rejected.
        if (!string.IsNullOrWhiteSpace(accountId)) CredentialStore.RemoveAccount(_credentialsPath, accountId);
    }
    public bool IsRegistered(string hostId, string accountId)
    {
        ThrowIfDisposed();
        // The stored registration is passed straight to the validator, and the validator's out
        // value is discarded, so callers only get a yes or no.
        return RemotePlayRegistrationValidator.IsValid(CredentialStore.GetRegistration(_credentialsPath, hostId, accountId), hostId, accountId, out _);
    }
    public void RemoveRegistration(string hostId, string accountId)
    {
        ThrowIfDisposed();
        CredentialStore.RemoveRegistration(_credentialsPath, hostId, accountId);
    }

    // Register a PS5. Automatic registration is tried first; only an
    // automatic-method failure falls back to the eight-digit PIN. Other
    // failures bubble out directly.
    public async Task<RemotePlayRegistrationSummary> RegisterAutomaticallyAsync(string host, string hostId, string hostName, string accountId, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        RemotePlayAccount account = CredentialStore.GetAccount(_credentialsPath, accountId) ?? throw new InvalidOperationException("The selected PlayStation account is not available in the Remote Play credential store.");
        account = await PsnOAuth.RefreshIfNeededAsync(account, ct).ConfigureAwait(false);
        // The refreshed account is saved before any backend work, so a newer token persists even
        // if registration later fails.
        CredentialStore.UpsertAccount(_credentialsPath, account);
        using IRemotePlayBackend backend = RemotePlayBackendFactory.Create();
        string method = "automatic";
        string? automaticFailure = null;
        RemotePlayRegistration registration;
        try
        {
            // The 45-second deadline is linked to the caller's token. Its expiry raises
            // OperationCanceledException, which does not match the filter below, so it propagates
            // instead of falling back to the PIN.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(45));
            registration = await backend.RegisterPs5AutomaticallyAsync(host, hostId, hostName, account, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is AutomaticRegistrationUnavailableException or AutomaticRegistrationFailedException)
        {
            // From here the summary reports "pin", and the automatic error message is kept for the
            // caller.
            method = "pin"; automaticFailure = ex.Message;
            string pin;
            // A canceled prompt while the caller's token is still live becomes an
            // InvalidOperationException carrying the automatic failure; if the caller canceled,
            // the OperationCanceledException propagates unchanged.
            try { pin = await RegistrationPinPrompt.GetPinAsync(hostName, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new InvalidOperationException("Automatic PS5 registration failed: " + automaticFailure + " Link Device registration was canceled."); }
            // The PIN path runs on the caller's token only, without the 45-second limit.
            registration = await backend.RegisterPs5WithPinAsync(host, hostId, hostName, account, pin, ct).ConfigureAwait(false);
        }
        // The store is written only after the registration has been checked against this host and
        // account.
        RemotePlayRegistrationValidator.EnsureValid(registration, hostId, accountId);
        CredentialStore.UpsertRegistration(_credentialsPath, registration);
        // Ok is true on every path that returns; failures leave by exception.
        return new RemotePlayRegistrationSummary(true, method, automaticFailure);
    }

    public async Task ConnectAsync(RemotePlayConnectOptions options, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // Any current session is cancelled and its pump awaited first, so a new connect replaces
        // the old session.
        await DisconnectAsync().ConfigureAwait(false);
        RemotePlayAccount account = CredentialStore.GetAccount(_credentialsPath, options.AccountId) ?? throw new InvalidOperationException("The selected PlayStation account is not available in the Remote Play credential store.");
        // Both a stored account and a stored, valid registration are required before any network
        // refresh is attempted.
        RemotePlayRegistration registration = CredentialStore.GetRegistration(_credentialsPath, options.HostId, options.AccountId) ?? throw new InvalidOperationException("This PS5 is not registered for the selected PlayStation account.");
        RemotePlayRegistrationValidator.EnsureValid(registration, options.HostId, options.AccountId);
        account = await PsnOAuth.RefreshIfNeededAsync(account, ct).ConfigureAwait(false);
        CredentialStore.UpsertAccount(_credentialsPath, account);

        // These objects stay local until the lock below publishes them; until then the catch block
        // owns their cleanup.
        IRemotePlayBackend backend = RemotePlayBackendFactory.Create();
        ControllerSnapshotReceiver receiver = new ControllerSnapshotReceiver(options.ControllerPort);
        CancellationTokenSource lifetime = new CancellationTokenSource();
        // Forwards each backend status to StatusChanged under the same code and message.
        EventHandler<BackendStatus> handler = (_, status) => RaiseStatus(status.Code, status.Message);
        backend.StatusChanged += handler;
        try
        {
            RaiseStatus("starting", "Connecting to " + options.HostId + ".");
            await backend.ConnectAsync(new RemotePlaySessionOptions
            {
                Host = options.Host,
                HostId = options.HostId,
                Account = account,
                Registration = registration,
                VideoEnabled = false,
                AudioEnabled = options.AudioEnabled,
                AudioDeviceId = options.AudioDeviceId,
                AudioDeviceName = options.AudioDeviceName,
                MicrophoneEnabled = options.MicrophoneEnabled,
                MicrophoneDeviceId = options.MicrophoneDeviceId,
                MicrophoneDeviceName = options.MicrophoneDeviceName
            }, ct).ConfigureAwait(false);
            // Establish a neutral controller state immediately.
            await backend.SetControllerStateAsync(default, ct).ConfigureAwait(false);
            lock (_sessionGate)
            {
                // If Dispose ran during the awaits above, this throws into the catch, which tears
                // down the unpublished session.
                ThrowIfDisposed();
                _backend = backend; _receiver = receiver; _sessionCts = lifetime;
                _connected = true;
                // Task.Run gets CancellationToken.None so the pump always starts; stopping it goes
                // through the lifetime source. The handler is handed to the pump together with the
                // session objects.
                _sessionPump = Task.Run(() => PumpControllerAsync(backend, receiver, lifetime, handler), CancellationToken.None);
            }
            RaiseStatus("connected", "Connected to " + options.HostId + ".");
        }
        catch (Exception ex)
        {
            // Teardown order: unsubscribe, cancel, release the receiver, make a best-effort
            // backend disconnect whose errors are ignored, dispose, then rethrow with the original
            // stack trace.
            backend.StatusChanged -= handler;
            lifetime.Cancel(); lifetime.Dispose(); receiver.Dispose();
            try { await backend.DisconnectAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            backend.Dispose();
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    public async Task ApplyLiveSettingsAsync(RemotePlayAudioSettings settings, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        IRemotePlayBackend? backend;
        // The backend is read under the lock; IsConnected takes the lock again. With no session
        // the method returns without raising a status.
        lock (_sessionGate) backend = _backend;
        if (backend is null || !IsConnected) return;
        await backend.ApplyLiveSettingsAsync(new RemotePlayLiveSettings
        {
            AudioEnabled = settings.AudioEnabled,
            AudioDeviceId = settings.AudioDeviceId,
            AudioDeviceName = settings.AudioDeviceName,
            MicrophoneEnabled = settings.MicrophoneEnabled,
            MicrophoneDeviceId = settings.MicrophoneDeviceId,
            MicrophoneDeviceName = settings.MicrophoneDeviceName
        }, ct).ConfigureAwait(false);
        // Raised only if the backend call completed without throwing.
        RaiseStatus("audio-settings-applied", "Remote Play audio settings updated.");
    }

    /// <summary>
    /// Does not call ThrowIfDisposed, so both dispose methods can use it after setting _disposed.
    /// </summary>
    public async Task DisconnectAsync()
    {
        Task? pump;
        CancellationTokenSource? lifetime;
        lock (_sessionGate)
        {
            pump = _sessionPump; lifetime = _sessionCts;
            // Nothing published means no session, so only the flag is cleared.
            if (pump is null && _backend is null) { _connected = false; return; }
        }
        try { lifetime?.Cancel(); } catch { }
        // Every exception from the pump is swallowed, so awaiting the pump never makes this method
        // throw.
        if (pump is not null) { try { await pump.ConfigureAwait(false); } catch (OperationCanceledException) { } catch { } }
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, which for forwarded statuses is whatever
    /// thread the backend raises them on.
    /// </summary>
    private void RaiseStatus(string code, string message) => StatusChanged?.Invoke(this, new RemotePlayCoreStatus(code, message));
    private void ThrowIfDisposed() { if (_disposed) throw new ObjectDisposedException(GetType().FullName); }

    public void Dispose()
    {
        if (_disposed) return;
        // Dispose blocks on the async disconnect and ignores its errors, so disposing never
        // throws; a second call returns early. The flag is set first, so a connect that has not
        // yet published its session sees it and tears that session down itself.
        _disposed = true;
        try { DisconnectAsync().GetAwaiter().GetResult(); } catch { }
    }
    /// <summary>
    /// Same early return and flag-first ordering as Dispose, but awaits the disconnect instead of
    /// blocking on it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        try { await DisconnectAsync().ConfigureAwait(false); } catch { }
    }
}
