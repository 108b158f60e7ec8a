using System.Security.Cryptography;

namespace MuGuard.Core.Signing;

/// <summary>
/// An ECDSA signature, DER `SEQUENCE { r, s }`, SHA-256, P-256 curve.
/// </summary>
public static class ManifestSignature
{
    /// <summary>
    /// The DER form is fixed on both sides; signing and checking with different formats would make
    /// every check fail.
    /// </summary>
    private const DSASignatureFormat Format = DSASignatureFormat.Rfc3279DerSequence;

    public static byte[] Sign(ReadOnlySpan<byte> data, string privateKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        return key.SignData(data, HashAlgorithmName.SHA256, Format);
    }

    /// <summary>
    /// Returns false for a signature that does not match; a malformed base64 or key throws instead.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, string publicKeyBase64)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256, Format);
    }
}
