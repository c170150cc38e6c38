/*
 * Session-init output; ConnectAsync uses Nonce for crypto and RpVersion for status.
 */
namespace DilemmaRemotePlayHost;

internal sealed record PlayStationSessionInitResult(
    byte[] Nonce,
    string RpVersion,
    int HttpStatusCode,
    string ApplicationReason);
