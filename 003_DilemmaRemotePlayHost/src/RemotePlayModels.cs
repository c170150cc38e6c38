namespace DilemmaRemotePlayHost;

internal sealed record BackendStatus(string Code, string Message);

/// <summary>
/// A signed-in PSN account. Id is the PSN user id, DisplayName the online id, and PsnAccountId the
/// user id as 8 little-endian bytes in Base64, the form Remote Play sends.
/// </summary>
internal sealed record RemotePlayAccount
{
    public required string Id { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public required string PsnAccountId { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public DateTimeOffset AccessTokenExpiresAt { get; init; }
}

/// <summary>
/// A console pairing for one account; RemotePlayRegistrationValidator checks every field.
/// </summary>
internal sealed record RemotePlayRegistration
{
    public required string HostId { get; init; }
    public required string AccountId { get; init; }
    public string Target { get; init; } = "PS5_1";
    public required string RegistKey { get; init; }
    public required string Morning { get; init; }
    public required string Ps5Mac { get; init; }
    public required string RpKeyType { get; init; }
}

internal sealed class RemotePlaySessionOptions
{
    public required string Host { get; init; }
    public required string HostId { get; init; }
    public required RemotePlayAccount Account { get; init; }
    public required RemotePlayRegistration Registration { get; init; }
    public bool VideoEnabled { get; init; }
    public bool AudioEnabled { get; init; }
    public string? AudioDeviceId { get; init; }
    public string? AudioDeviceName { get; init; }
    public bool MicrophoneEnabled { get; init; }
    public string? MicrophoneDeviceId { get; init; }
    public string? MicrophoneDeviceName { get; init; }
}

internal sealed class RemotePlayLiveSettings
{
    public bool AudioEnabled { get; init; }
    public string? AudioDeviceId { get; init; }
    public string? AudioDeviceName { get; init; }
    public bool MicrophoneEnabled { get; init; }
    public string? MicrophoneDeviceId { get; init; }
    public string? MicrophoneDeviceName { get; init; }
}

/// <summary>
/// Raised when automatic device pairing cannot be tried at all; callers fall back to the PIN.
/// </summary>
internal sealed class AutomaticRegistrationUnavailableException : Exception
{
    public AutomaticRegistrationUnavailableException(string message) : base(message)
    {
    }

    public AutomaticRegistrationUnavailableException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

internal static class RemotePlayBackendFactory
{
    public static IRemotePlayBackend Create() => new ManagedPlayStationRemotePlayBackend();
}
