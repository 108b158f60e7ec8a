using System.Security.Cryptography;

namespace MuGuard.Core.Signing;

/// <summary>
/// The two halves are strings so they can be kept in configuration; the public half is what Verify
/// takes.
/// </summary>
public sealed record SigningKeyPair(string PrivateKeyPem, string PublicKeyBase64)
{
    public static SigningKeyPair Generate()
    {
        // Fixed to P-256 to match the curve named on ManifestSignature.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Private key: PKCS#8 PEM.
        // Public key: SubjectPublicKeyInfo base64.
        return new SigningKeyPair(
            key.ExportPkcs8PrivateKeyPem(),
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }
}
