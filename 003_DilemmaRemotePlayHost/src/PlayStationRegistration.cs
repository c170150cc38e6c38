namespace DilemmaRemotePlayHost;

internal static class PlayStationRegistration
{
    public static Task<RemotePlayRegistration> RegisterAsync(string host, string hostId, string hostName,
        RemotePlayAccount account, string pin, CancellationToken ct = default) =>
        throw new NotSupportedException("PIN registration (PlayStationRegistration) is not written yet.");

    public static bool SelfTest() => throw new NotSupportedException("PlayStationRegistration is not written yet.");
}
