namespace DilemmaRemotePlayHost;

internal static class PsnOAuth
{
    public static Task<RemotePlayAccount> LoginAsync(CancellationToken ct = default) =>
        throw new NotSupportedException("PSN sign-in (PsnOAuth) is not written yet.");

    public static Task<RemotePlayAccount> RefreshIfNeededAsync(RemotePlayAccount account, CancellationToken ct = default) =>
        throw new NotSupportedException("PSN token refresh (PsnOAuth) is not written yet.");
}
