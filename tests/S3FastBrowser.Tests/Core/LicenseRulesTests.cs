/*
 * Checks LicenseKey.Check on keys of the wrong shape and on a well-formed key it must refuse for
 * its signature. Also checks that a LicenseManager over an empty folder starts Missing and stays
 * invalid after activating a bad key.
 */
using System.Text;
using S3FastBrowser.Core.Licensing;

namespace S3FastBrowser.Tests.Core;

public class LicenseRulesTests
{
    /// <summary>
    /// Base64url without padding: 64 bytes encode to 88 characters ending in two '=' that are
    /// trimmed, leaving 86.
    /// </summary>
    private static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Theory]
    [InlineData(null, LicenseStatus.Missing)]
    [InlineData("  \n ", LicenseStatus.Missing)]
    [InlineData("not-a-key", LicenseStatus.Malformed)]
    [InlineData("OTHER.abc.def", LicenseStatus.Malformed)]
    public void Key_without_the_right_shape_is_refused(string? key, LicenseStatus expected)
    {
        Assert.Equal(expected, LicenseKey.Check(key, DateTimeOffset.UtcNow).Status);
    }

    /// <summary>A well-formed key whose signature (all zeros) is not the vendor's.</summary>
    internal static string ForeignSignedKey()
    {
        var body = Encoding.UTF8.GetBytes("{\"v\":1,\"id\":\"X\",\"product\":\"s3fastbrowser\",\"live\":true,\"expires_at\":\"2099-01-01T00:00:00Z\"}");
        // Prefix, body and signature joined by dots; the body is well-formed JSON, so Check gets
        // past the shape tests to the signature.
        return $"{LicenseKey.Prefix}.{B64(body)}.{B64(new byte[64])}";
    }

    [Fact]
    public void Well_formed_key_with_a_foreign_signature_is_refused()
    {
        var check = LicenseKey.Check(ForeignSignedKey(), DateTimeOffset.UtcNow);

        Assert.Equal(LicenseStatus.BadSignature, check.Status);
        Assert.False(check.IsValid);
    }

    [Fact]
    public async Task Manager_with_no_key_is_not_valid_and_a_bad_key_does_not_activate()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "license.json");
        // The licence file lives in a new empty folder, so the manager starts with no key.
        var manager = new LicenseManager(new LicenseClient(new HttpClient(), "http://127.0.0.1:9"), file);

        Assert.Equal(LicenseStatus.Missing, manager.Current.Status);
        var result = await manager.ActivateAsync("VYSU1.garbage");
        Assert.False(result.Check.IsValid);
        Assert.False(manager.Current.IsValid);
    }
}
