/*
 * Runs a PS5 Remote Play session for controller and audio: registration helpers, a connect
 * sequence, live setting changes, controller-state sends and teardown. ConnectAsync works in a
 * fixed order. It validates the saved registration and requests session-init, then decodes the
 * 16-byte hex keys and builds session crypto from the init nonce. Next it authenticates the
 * control channel, negotiates login and session ID, and opens and launches the Takion stream. It
 * can then enable the microphone, and finally starts three background tasks under one linked
 * cancellation source. Each stage reports through StatusChanged with a stage key. The channel,
 * transport, task handles and microphone flags form shared state that DisconnectAsync clears and
 * disposes.
 */
namespace DilemmaRemotePlayHost;

/// <summary>
/// PlayStation 5 Remote Play backend: session-init, encrypted control channel, Takion stream,
/// controller state, audio output and microphone input. Video is not supported.
/// </summary>
internal sealed class ManagedPlayStationRemotePlayBackend : IRemotePlayBackend, IDisposable
{
    /// <summary>
    /// Set once by Dispose; every public method except DisconnectAsync rejects calls after it.
    /// </summary>
    private bool _disposed;
    private bool _connected;
    /// <summary>
    /// Linked to the connect token, so cancelling the caller's token also stops the background
    /// tasks; DisconnectAsync cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _sessionLifetime;
    private PlayStationAuthenticatedControlChannel? _controlChannel;
    private PlayStationTakionTransport? _takion;
    private Task? _controlMaintenanceTask;
    private Task? _takionReceiveTask;
    private Task? _takionHeartbeatTask;
    /// <summary>
    /// True once ConnectMicrophoneAsync has run on the current control channel, so it is not
    /// repeated; cleared on failure and disconnect.
    /// </summary>
    private bool _microphoneControlConnected;
    /// <summary>
    /// True while the console microphone is unmuted and Takion capture is on; used to send mute
    /// changes only on transitions.
    /// </summary>
    private bool _microphoneEnabled;
    public event EventHandler<BackendStatus>? StatusChanged;

    /// <summary>
    /// PlayStation 5 automatic registration through PSN; the result is validated against the
    /// host and account before it is returned.
    /// </summary>
    public async Task<RemotePlayRegistration> RegisterPs5AutomaticallyAsync(
        string host,
        string hostId,
        string hostName,
        RemotePlayAccount account,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        StatusChanged?.Invoke(this, new("registering", "Attempting automatic PlayStation 5 registration through PSN."));
        var registration = await PlayStationAutomaticRegistration.RegisterAsync(
            host, hostId, hostName, account, ct).ConfigureAwait(false);
        // Only the automatic path validates here; ConnectAsync validates whatever registration it
        // is given before use.
        RemotePlayRegistrationValidator.EnsureValid(registration, hostId, account.Id);
        StatusChanged?.Invoke(this, new("registered", "Automatic PlayStation 5 registration completed."));
        return registration;
    }

    public async Task<RemotePlayRegistration> RegisterPs5WithPinAsync(
        string host,
        string hostId,
        string hostName,
        RemotePlayAccount account,
        string pin,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        StatusChanged?.Invoke(this, new("registering", "Registering DilemmaFN with the PlayStation 5."));
        var registration = await PlayStationRegistration.RegisterAsync(
            host, hostId, hostName, account, pin, ct).ConfigureAwait(false);
        StatusChanged?.Invoke(this, new("registered", "PlayStation 5 registration completed."));
        return registration;
    }

    public async Task ConnectAsync(RemotePlaySessionOptions options, CancellationToken ct)
    {
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();
        // _connected is set only after every connect step succeeds, so a failed attempt can be
        // retried.
        if (_connected)
            throw new InvalidOperationException("A PlayStation Remote Play session is already connected.");
        if (options.VideoEnabled)
            throw new InvalidOperationException("Dilemma Remote Play is controller/audio only; video is intentionally disabled.");
        RemotePlayRegistrationValidator.EnsureValid(options.Registration, options.HostId, options.Account.Id);

        StatusChanged?.Invoke(this, new("session-init", "Requesting a PlayStation 5 Remote Play session with the saved registration."));
        var initResult = await PlayStationSessionInit.RequestAsync(
            options.Host, options.Registration.RegistKey, ct).ConfigureAwait(false);
        StatusChanged?.Invoke(this, new("session-init-ok",
            $"PlayStation 5 accepted Remote Play session-init (RP-Version {initResult.RpVersion})."));
        byte[] registKey;
        byte[] morning;
        try
        {
            // Keys are stored as hex text; a 32-character string decodes to 16 bytes, while 30
            // characters give 15 and are rejected below.
            registKey = Convert.FromHexString(options.Registration.RegistKey.Trim());
            morning = Convert.FromHexString(options.Registration.Morning.Trim());
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException(
                "The stored PS5 Remote Play session credentials are not valid hexadecimal.", ex);
        }
        if (registKey.Length != 16 || morning.Length != 16)
            throw new InvalidOperationException("The stored PS5 Remote Play session credentials have an invalid length.");
        // The same crypto object serves control authentication and the stream launch.
        var crypto = PlayStationSessionCrypto.Create(initResult.Nonce, morning);
        // Locals own these resources until success; they are nulled after moving to fields, so the
        // catch disposes only what was not handed over.
        PlayStationAuthenticatedControlChannel? controlChannel = null;
        PlayStationTakionTransport? takion = null;
        try
        {
            StatusChanged?.Invoke(this, new("control-auth", "Authenticating the encrypted PlayStation 5 Remote Play control channel."));
            var authResult = await PlayStationControlChannel.AuthenticateAsync(
                options.Host, crypto, registKey, ct).ConfigureAwait(false);
            controlChannel = authResult.Channel;
            StatusChanged?.Invoke(this, new("control-auth-ok",
                $"Encrypted Remote Play control authentication accepted (server type {authResult.ServerType})."));
            StatusChanged?.Invoke(this, new("control-login", "Waiting for the PlayStation 5 Remote Play control login and session ID."));
            var login = await controlChannel.NegotiateLoginAndSessionIdAsync(ct).ConfigureAwait(false);
            StatusChanged?.Invoke(this, new("control-login-ok",
                login.UsedFallbackSessionId
                    ? "PS5 control negotiation completed; using a fallback session ID because the console did not provide a usable one."
                    : "PS5 control negotiation completed and the Remote Play session ID was received."));
            StatusChanged?.Invoke(this, new("stream-transport", "Opening the PS5 Remote Play Takion stream transport on UDP 9296 (MTU fallback 1454)."));
            takion = await PlayStationTakionTransport.ConnectAsync(options.Host, ct).ConfigureAwait(false);
            StatusChanged?.Invoke(this, new("stream-transport-ok", $"PS5 accepted the Takion transport handshake (remote tag 0x{takion.RemoteTag:X8})."));
            StatusChanged?.Invoke(this, new("stream-launch", "Launching the PS5 Remote Play stream transport (BIG/ECDH/GKCrypt)."));
            // Uses the session ID from login, which may be the fallback value.
            var launchResult = await takion.LaunchControllerStreamAsync(
                login.SessionId,
                crypto,
                options.AudioEnabled, options.AudioDeviceId, options.AudioDeviceName,
                ct).ConfigureAwait(false);
            StatusChanged?.Invoke(this, new("stream-launch-ok",
                $"PS5 accepted BIG/ECDH and encrypted Takion stream setup (server version {launchResult})."));
            StatusChanged?.Invoke(this, new("controller-channel-ok", "PS5 STREAMINFO was accepted and the Remote Play controller channel was announced."));
            if (options.AudioEnabled)
                StatusChanged?.Invoke(this, new("audio-output-ok", "PS5 Remote Play audio output is active."));

            // Order matters: connect the microphone on the control channel, unmute it, then start
            // Takion capture.
            if (options.MicrophoneEnabled)
            {
                await controlChannel.ConnectMicrophoneAsync(ct).ConfigureAwait(false);
                _microphoneControlConnected = true;
                await controlChannel.SetMicrophoneMutedAsync(false, ct).ConfigureAwait(false);
                takion.ConfigureMicrophoneInput(true, options.MicrophoneDeviceId, options.MicrophoneDeviceName);
                _microphoneEnabled = true;
                StatusChanged?.Invoke(this, new("microphone-input-ok", "PS5 Remote Play microphone capture/transmission is active."));
            }

            // Fields are assigned only after all handshakes succeed, so a failure leaves no
            // half-built session in them.
            _sessionLifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _controlChannel = controlChannel;
            controlChannel = null;
            _takion = takion;
            takion = null;
            // Started without awaiting. Their faults surface through ThrowIfSessionFaulted on
            // later calls, and DisconnectAsync swallows them.
            _controlMaintenanceTask = _controlChannel.RunMaintenanceAsync(_sessionLifetime.Token);
            _takionReceiveTask = _takion.RunReceivePumpAsync(_sessionLifetime.Token);
            _takionHeartbeatTask = _takion.RunHeartbeatAsync(_sessionLifetime.Token);
            _connected = true;
            StatusChanged?.Invoke(this, new("controller-feedback-ok", "PS5 Remote Play controller feedback state/history transmission is active."));
        }
        catch
        {
            // The microphone connect belonged to the channel disposed below.
            _microphoneControlConnected = false;
            // The transport is disposed before the control channel; disposal errors are swallowed
            // so the original exception is rethrown.
            if (takion is not null)
                try {
                    await takion.DisposeAsync().ConfigureAwait(false);
                } catch {
                    // Preserve the connection failure.
                }
            if (controlChannel is not null)
                try {
                    await controlChannel.DisposeAsync().ConfigureAwait(false);
                } catch {
                    // Preserve the connection failure.
                }
            throw;
        }
    }

    public async Task ApplyLiveSettingsAsync(RemotePlayLiveSettings settings, CancellationToken ct)
    {
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();
        if (!_connected || _takion is null || _controlChannel is null)
            throw new InvalidOperationException("A PlayStation Remote Play session is not connected.");
        // Rejects changes once any background task has faulted, reporting its root cause.
        ThrowIfSessionFaulted();

        // Audio output is reconfigured on every call, whether or not it changed.
        _takion.ConfigureAudioOutput(settings.AudioEnabled, settings.AudioDeviceId, settings.AudioDeviceName);
        // Off to on: connect if needed, unmute, start capture. On to on: only the capture device
        // is reapplied. On to off: stop capture, then mute.
        if (settings.MicrophoneEnabled)
        {
            if (!_microphoneControlConnected)
            {
                await _controlChannel.ConnectMicrophoneAsync(ct).ConfigureAwait(false);
                _microphoneControlConnected = true;
            }
            if (!_microphoneEnabled)
                await _controlChannel.SetMicrophoneMutedAsync(false, ct).ConfigureAwait(false);
            _takion.ConfigureMicrophoneInput(true, settings.MicrophoneDeviceId, settings.MicrophoneDeviceName);
            _microphoneEnabled = true;
        }
        else
        {
            _takion.ConfigureMicrophoneInput(false, null, null);
            if (_microphoneEnabled)
                await _controlChannel.SetMicrophoneMutedAsync(true, ct).ConfigureAwait(false);
            _microphoneEnabled = false;
        }
    }

    public async ValueTask SetControllerStateAsync(RemotePlayControllerState state, CancellationToken ct)
    {
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();
        if (!_connected || _takion is null)
            throw new InvalidOperationException("A PlayStation Remote Play session is not connected.");
        ThrowIfSessionFaulted();
        await _takion.SendControllerStateAsync(state, ct).ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken ct)
    {
        // Flags are cleared first, so controller sends during teardown fail the connected check.
        var wasConnected = _connected;
        _connected = false;
        _microphoneEnabled = false;
        _microphoneControlConnected = false;
        // Sends a default controller state while the transport is still open; failures here are
        // ignored.
        if (wasConnected && _takion is not null)
            try { await _takion.SendControllerStateAsync(default(RemotePlayControllerState), ct).ConfigureAwait(false); }
            catch { /* The Takion shutdown below is authoritative. */ }
        // Background tasks are cancelled and awaited before the transport and channel they use are
        // disposed.
        _sessionLifetime?.Cancel();
        await AwaitMaintenanceTaskAsync(_takionHeartbeatTask).ConfigureAwait(false);
        await AwaitMaintenanceTaskAsync(_takionReceiveTask).ConfigureAwait(false);
        await AwaitMaintenanceTaskAsync(_controlMaintenanceTask).ConfigureAwait(false);
        _takionHeartbeatTask = null;
        _takionReceiveTask = null;
        _controlMaintenanceTask = null;
        // When nothing was connected, null fields are skipped and only the flags change.
        if (_takion is not null)
        {
            try
            {
                await _takion.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Shutdown is best-effort.
            }
            _takion = null;
        }
        if (_controlChannel is not null)
        {
            try
            {
                await _controlChannel.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Shutdown is best-effort after normal session cancellation.
            }
            _controlChannel = null;
        }
        _sessionLifetime?.Dispose();
        _sessionLifetime = null;
    }

    private void ThrowIfSessionFaulted()
    {
        // Checks the control, receive and heartbeat tasks in that order and reports the first that
        // faulted.
        var faulted = new[] { _controlMaintenanceTask, _takionReceiveTask, _takionHeartbeatTask }
            .FirstOrDefault(static task => task?.IsFaulted == true);
        if (faulted?.Exception is { } failure)
        {
            // Unwraps the AggregateException so the message names the underlying failure.
            var baseFailure = failure.GetBaseException();
            throw new InvalidOperationException(
                "The PS5 Remote Play session transport stopped: " + baseFailure.Message,
                baseFailure);
        }
    }

    /// <summary>
    /// Waits for a background task to end, swallowing any exception because teardown proceeds
    /// regardless.
    /// </summary>
    private static async Task AwaitMaintenanceTaskAsync(Task? task)
    {
        if (task is null)
            return;
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Disconnect cancellation is expected.
        }
        catch (ObjectDisposedException)
        {
            // The task may race against disposal.
        }
        catch
        {
            // Disconnect is already tearing down.
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(ManagedPlayStationRemotePlayBackend));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Blocks on DisconnectAsync; any error is swallowed so Dispose never throws.
        try { DisconnectAsync(CancellationToken.None).GetAwaiter().GetResult(); }
        catch { /* Disposal should not fail process shutdown. */ }
    }
}
