namespace AdpCore;

/// <summary>
/// A license, in the <c>SYNX1.&lt;payload&gt;.&lt;sig&gt;</c> format — Ed25519 over the
/// unpadded-base64url payload, checked against the public key hardcoded below.
/// </summary>
public sealed record LicenseInfo(
    [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email,
    [property: System.Text.Json.Serialization.JsonPropertyName("product")] string Product,
    [property: System.Text.Json.Serialization.JsonPropertyName("issued_unix")] long IssuedUnix);

/// <summary>The trial caps and the licence check.</summary>
public static class License
{
    /// <summary>This product's id in a signed envelope — a key minted for a different product won't verify.</summary>
    public const string Product = "ad-permissions-reporter";

    /// <summary>A trial scans one folder and doesn't follow it more than three levels deep.</summary>
    public const int TrialMaxRoots = 1;
    public const int TrialMaxDepth = 3;

    /// <summary>
    /// The backend's Ed25519 public key. Paired with the backend's signing key — if that is ever
    /// rebuilt, every key already issued has to be re-issued.
    /// </summary>
    public const string PublicKeyHex = "c3dfe346476397f32127e511ffcd64792c7bcf38cc2efba0c9f09395ceb19337";

    /// <summary>
    /// Per-user roaming application data, so each Windows user installs their own key.
    /// </summary>
    public static string DataDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lannelor", "AdPermissionsReporter");
    private static string LicensePath => System.IO.Path.Combine(DataDir, "license.key");

    /// <summary>unpadded base64url → bytes</summary>
    private static byte[] B64Url(string s)
    {
        var p = s.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: a 10-char segment gets two '=' and an 8-char one
        // gets none.
        p += new string('=', (4 - p.Length % 4) % 4);
        return Convert.FromBase64String(p);
    }

    /// <summary>Verify a license string against a public key. Throws if it isn't valid for <paramref name="product"/>.</summary>
    public static LicenseInfo VerifyToken(string token, string pubKeyHex, string product)
    {
        var parts = token.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != "SYNX1")
            throw new System.IO.InvalidDataException("that doesn't look like a license key for this product");

        var payloadBytes = B64Url(parts[1]);
        var sig = B64Url(parts[2]);               // padding-tolerant
        // Ed25519 signatures are always 64 bytes.
        if (sig.Length != 64)
            throw new System.IO.InvalidDataException("license signature has the wrong length");

        var key = Convert.FromHexString(pubKeyHex);
        var ok = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        // The key must decode to 32 bytes, or the constructor throws.
        ok.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(key, 0));
        // The signature covers the decoded payload bytes, so the JSON is parsed only after they
        // check out.
        ok.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
        if (!ok.VerifySignature(sig))
            throw new System.IO.InvalidDataException("license signature check failed");

        var info = System.Text.Json.JsonSerializer.Deserialize<LicenseInfo>(System.Text.Encoding.UTF8.GetString(payloadBytes))
                   ?? throw new System.IO.InvalidDataException("license payload is not valid");
        // Checked after the signature, so the product field can't be altered without breaking it.
        if (info.Product != product)
            throw new System.IO.InvalidDataException($"this key is for \"{info.Product}\", not {product}");
        return info;
    }

    public static LicenseInfo Install(string token)
    {
        // Verified before writing, so a bad key never replaces the stored one.
        var info = VerifyToken(token, PublicKeyHex, Product);
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(LicensePath, token.Trim());
        return info;
    }

    public static LicenseInfo? Current()
    {
        try
        {
            if (!File.Exists(LicensePath)) return null;
            // Any failure, including a tampered or unreadable file, reads as no license.
            return VerifyToken(File.ReadAllText(LicensePath), PublicKeyHex, Product);
        }
        catch { return null; }
    }
}
