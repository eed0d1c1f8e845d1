using CyriNia;
using Xunit;

public class TotpTests
{
    // Expected codes were computed independently: HMAC-SHA256 keyed with the Base32-decoded
    // secret over the 8-byte big-endian 30 s step count and "TELDARIA-it/login", 6 digits.
    [Theory]
    [InlineData("JBSWY3DPEHPK3PXP", 0, "030618")]
    [InlineData("JBSWY3DPEHPK3PXP", 59, "486112")]
    [InlineData("JBSWY3DPEHPK3PXP", 60, "749142")]
    [InlineData("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", 1765000000, "244292")]
    // A secret as a user may paste it decodes like JBSWY3DPEHPK3PXP, whose code at 1000 is this.
    [InlineData("jbsw y3dp ehpk 3pxp====", 1000, "715229")]
    public void Code_MatchesTheAlgorithm(string secret, long unixSeconds, string expected)
    {
        Assert.Equal(expected, Totp.Code(secret, unixSeconds));
    }
}
