/*
 * Tests RemotePlayRegistrationValidator: a baseline registration that passes, copies that each
 * break one field to check the message the validator returns, and NormalizeRegistKey's padding and
 * rejection.
 */
using Xunit;

namespace DilemmaRemotePlayHost.Tests;

public class RegistrationRulesTests
{
    /// <summary>
    /// A baseline that passes despite loose input: mixed MAC separators, a key type with spaces,
    /// and a host ID whose case differs from the one queried. Morning is 32 hex digits, that is 16
    /// bytes.
    /// </summary>
    private static RemotePlayRegistration Valid() => new()
    {
        HostId = "HOST1",
        AccountId = "42",
        RegistKey = "a1b2",
        Morning = new string('0', 31) + "f",
        Ps5Mac = "aa:bb:cc-dd-eeff",
        RpKeyType = " 1 "
    };

    [Fact]
    public void Validator_AcceptsAMatchingRegistrationIgnoringCase()
    {
        Assert.True(RemotePlayRegistrationValidator.IsValid(Valid(), "host1", "42", out var error));
        Assert.Null(error);
    }

    [Fact]
    public void Validator_NamesTheFirstFieldThatIsWrong()
    {
        // Asserts that the registration is rejected and returns the validator's message.
        string Error(RemotePlayRegistration? registration, string hostId = "HOST1", string accountId = "42")
        {
            Assert.False(RemotePlayRegistrationValidator.IsValid(registration, hostId, accountId, out var error));
            return error;
        }

        Assert.Contains("No PlayStation registration", Error(null));
        // An empty host ID counts as a different console.
        Assert.Contains("different console", Error(Valid(), hostId: ""));
        Assert.Contains("different PSN account", Error(Valid(), accountId: "43"));
        Assert.Contains("not a PS5", Error(Valid() with { Target = "PS4" }));
        Assert.Contains("registration key", Error(Valid() with { RegistKey = "abc" }));
        // "00ff" is 2 bytes, against the 16 bytes in the baseline.
        Assert.Contains("Remote Play key is", Error(Valid() with { Morning = "00ff" }));
        // Five octets where the baseline has six.
        Assert.Contains("MAC", Error(Valid() with { Ps5Mac = "aa:bb:cc:dd:ee" }));
        Assert.Contains("key type", Error(Valid() with { RpKeyType = "-1" }));
        Assert.Throws<InvalidOperationException>(() =>
            RemotePlayRegistrationValidator.EnsureValid(Valid(), "OTHER", "42"));
    }

    [Fact]
    public void NormalizeRegistKey_PadsToSixteenBytesAndRejectsOddHex()
    {
        // " A1B2 " is trimmed and lowercased, then padded with 28 zeros to 32 hex digits, which is
        // 16 bytes.
        Assert.Equal("a1b2" + new string('0', 28), RemotePlayRegistrationValidator.NormalizeRegistKey(" A1B2 "));
        // An odd number of hex digits cannot form whole bytes.
        var error = Assert.Throws<InvalidOperationException>(() => RemotePlayRegistrationValidator.NormalizeRegistKey("a1b"));
        Assert.Contains("PS5-RegistKey", error.Message);
    }
}
