namespace DilemmaRemotePlayHost;

internal static class PlayStationAutomaticRegistration
{
    public static Task<RemotePlayRegistration> RegisterAsync(string host, string hostId, string hostName,
        RemotePlayAccount account, CancellationToken ct = default) =>
        throw new NotSupportedException("Automatic registration (PlayStationAutomaticRegistration) is not written yet.");

    public static bool SelfTest() => throw new NotSupportedException("PlayStationAutomaticRegistration is not written yet.");
}
