namespace DilemmaRemotePlayHost;

internal sealed class PlayStationTakionTransport : IAsyncDisposable
{
    public uint RemoteTag { get; private set; }

    public static Task<PlayStationTakionTransport> ConnectAsync(string host, CancellationToken ct) =>
        throw new NotSupportedException("The Takion stream transport (PlayStationTakionTransport) is not written yet.");

    public Task<uint> LaunchControllerStreamAsync(string sessionId, PlayStationSessionCrypto crypto, bool audioEnabled,
        string? audioDeviceId, string? audioDeviceName, CancellationToken ct) => throw new NotSupportedException();

    public void ConfigureAudioOutput(bool enabled, string? deviceId, string? deviceName) => throw new NotSupportedException();
    public void ConfigureMicrophoneInput(bool enabled, string? deviceId, string? deviceName) => throw new NotSupportedException();
    public Task RunReceivePumpAsync(CancellationToken ct) => throw new NotSupportedException();
    public Task RunHeartbeatAsync(CancellationToken ct) => throw new NotSupportedException();
    public ValueTask SendControllerStateAsync(RemotePlayControllerState state, CancellationToken ct) => throw new NotSupportedException();
    public ValueTask DisposeAsync() => default;
}
