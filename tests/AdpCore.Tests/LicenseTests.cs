/*
 * Tests license keys of the form "SYNX1." followed by the base64url payload JSON and the base64url
 * Ed25519 signature over the payload bytes. Each test makes its own key pair and passes the hex
 * public key to License.VerifyToken. The install test points the config directory at a temporary
 * folder through XDG_CONFIG_HOME.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace AdpCore.Tests;

public class LicenseTests
{
    /// <summary>
    /// issued_unix 5 is the last field of the LicenseInfo the first test expects back.
    /// </summary>
    private const string Payload = """{"email":"a@example.com","product":"ad-permissions-reporter","issued_unix":5}""";

    /// <summary>
    /// Converts to the URL-safe alphabet and strips the = padding.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A key pair of the test's own: nothing here is signed for the product's public key.</summary>
    private static (string Token, string PubHex) SignWithTestKey(string payloadJson)
    {
        // A fresh random key per call, so a token only verifies against the hex key returned with
        // it.
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        var signer = new Ed25519Signer();
        signer.Init(true, pair.Private);
        signer.BlockUpdate(payload, 0, payload.Length);
        // Convert.ToHexString gives the encoded public key in uppercase hex.
        var pub = Convert.ToHexString(((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
        // Only the payload is signed; the "SYNX1." prefix isn't covered by the signature.
        return ($"SYNX1.{B64Url(payload)}.{B64Url(signer.GenerateSignature())}", pub);
    }

    [Fact]
    public void VerifyToken_accepts_a_signed_key_only_for_its_product()
    {
        var (token, pub) = SignWithTestKey(Payload);
        Assert.Equal(new LicenseInfo("a@example.com", License.Product, 5), License.VerifyToken(token, pub, License.Product));

        // A valid signature for another product is refused, and the message names the product
        // asked for.
        var ex = Assert.Throws<InvalidDataException>(() => License.VerifyToken(token, pub, "other-product"));
        Assert.Contains("not other-product", ex.Message);
    }

    [Fact]
    public void VerifyToken_refuses_malformed_short_and_forged_keys()
    {
        var (token, pub) = SignWithTestKey(Payload);
        var parts = token.Split('.');
        // Changes the payload but reuses the old signature.
        var forged = $"SYNX1.{B64Url(Encoding.UTF8.GetBytes(Payload.Replace("a@", "b@")))}.{parts[2]}";

        string Refusal(string t) => Assert.Throws<InvalidDataException>(() => License.VerifyToken(t, pub, License.Product)).Message;
        // A wrong prefix is refused with its own message before the signature is looked at.
        Assert.Equal("that doesn't look like a license key for this product", Refusal("SYNX2." + parts[1] + "." + parts[2]));
        // Ed25519 signatures are 64 bytes, so 63 fails the length check.
        Assert.Equal("license signature has the wrong length", Refusal($"SYNX1.{parts[1]}.{B64Url(new byte[63])}"));
        Assert.Equal("license signature check failed", Refusal(forged));
    }

    [Fact]
    public void Install_of_a_bad_key_writes_nothing_and_no_file_means_no_license()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // This sets the variable for the whole test process, and the next line confirms DataDir
        // lives under it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Assert.StartsWith(home, License.DataDir);

        var (token, _) = SignWithTestKey(Payload);
        // The product's key doesn't match the test key, so Install must refuse this token.
        Assert.Throws<InvalidDataException>(() => License.Install(token));

        // After a refused install the data directory must not even be created.
        Assert.False(Directory.Exists(License.DataDir));
        Assert.Null(License.Current());
    }
}
