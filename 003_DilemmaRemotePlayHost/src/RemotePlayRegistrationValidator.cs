/*
 * Decides whether a stored PS5 registration belongs to the requested console and account and has
 * well-formed key fields. The checks run in a fixed order, and the first one that fails supplies
 * the message. IsValid returns the result along with the message, and EnsureValid turns a failure
 * into an InvalidOperationException. NormalizeRegistKey checks a registration key from a response
 * and pads it.
 */
using System;
using System.Linq;

namespace DilemmaRemotePlayHost;

internal static class RemotePlayRegistrationValidator
{
    public static bool IsValid(RemotePlayRegistration? registration,
        string expectedHostId,
        string expectedAccountId,
        out string error)
    {
        error = null;
        if (registration == null)
        {
            error = "No PlayStation registration is stored for this console/account.";
            return false;
        }

        // Ids compare case-insensitively, and a blank expected id always fails, even against a
        // blank stored id.
        if (string.IsNullOrWhiteSpace(expectedHostId) ||
            !string.Equals(registration.HostId, expectedHostId, StringComparison.OrdinalIgnoreCase))
        {
            error = "The stored PlayStation registration belongs to a different console.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(expectedAccountId) ||
            !string.Equals(registration.AccountId, expectedAccountId, StringComparison.OrdinalIgnoreCase))
        {
            error = "The stored PlayStation registration belongs to a different PSN account.";
            return false;
        }

        // The target must be PS5_1, ignoring case.
        if (!string.Equals(registration.Target, "PS5_1", StringComparison.OrdinalIgnoreCase))
        {
            error = "The stored registration is not a PS5 Remote Play registration.";
            return false;
        }

        // RegistKey may hold up to 16 bytes of hex, while Morning must be exactly 16 bytes, that
        // is 32 hex digits after trimming.
        if (!IsHexBytesUpTo(registration.RegistKey, 16))
        {
            error = "The stored PS5 registration key is missing or invalid.";
            return false;
        }

        if (!IsHexBytes(registration.Morning, 16))
        {
            error = "The stored PS5 Remote Play key is missing or invalid.";
            return false;
        }

        if (!IsMac(registration.Ps5Mac))
        {
            error = "The stored PS5 MAC identity is missing or invalid.";
            return false;
        }

        // The key type must parse as an unsigned integer after trimming, so "-1" or "abc" fails.
        if (string.IsNullOrWhiteSpace(registration.RpKeyType) ||
            !uint.TryParse(registration.RpKeyType.Trim(), out _))
        {
            error = "The stored PS5 Remote Play key type is missing or invalid.";
            return false;
        }

        return true;
    }

    public static void EnsureValid(RemotePlayRegistration? registration,
        string expectedHostId,
        string expectedAccountId)
    {
        if (!IsValid(registration, expectedHostId, expectedAccountId, out var error))
            throw new System.InvalidOperationException(
                error ?? "The stored PlayStation registration is invalid.");
    }

    internal static string NormalizeRegistKey(string value)
    {
        if (!IsHexBytesUpTo(value, 16))
            throw new System.InvalidOperationException(
                "The PS5 registration response contained an invalid PS5-RegistKey.");
        // Example: " AB12 " passes the check and becomes "ab12", then is padded with '0' on the
        // right to 32 characters.
        return value.Trim().ToLowerInvariant().PadRight(32, '0');
    }

    private static bool IsHexBytes(string? value, int byteCount)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        if (text.Length != byteCount * 2) return false;
        foreach (var character in text)
            if (!Uri.IsHexDigit(character)) return false;
        return true;
    }

    private static bool IsHexBytesUpTo(string? value, int maxByteCount)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        // Example: "abc" fails for odd length, and 34 hex digits fail for exceeding 16 bytes.
        if (text.Length == 0 || text.Length > maxByteCount * 2 || (text.Length & 1) != 0)
            return false;
        foreach (var character in text)
            if (!Uri.IsHexDigit(character)) return false;
        return true;
    }

    private static bool IsMac(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        // Any mix of hex digits, ':' and '-' passes if it holds exactly 12 hex digits, so
        // "AA:BB:CC:DD:EE:FF", "AABBCCDDEEFF" and "AABB-CCDDEEFF" are all accepted.
        if (text.Any(c => !Uri.IsHexDigit(c) && c != ':' && c != '-')) return false;
        var hexOnly = new string(text.Where(Uri.IsHexDigit).ToArray());
        return hexOnly.Length == 12;
    }
}
