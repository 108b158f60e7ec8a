using System.Security.Cryptography;
#if NETFRAMEWORK
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
#endif

namespace MuGuard.Core.Signing;

/// <summary>
/// An ECDSA signature, DER `SEQUENCE { r, s }`, SHA-256, P-256 curve.
/// </summary>
public static class ManifestSignature
{
#if NETFRAMEWORK
    // Mono has no ECDSA: BouncyCastle signs and checks in the same formats.
    private const string Algorithm = "SHA-256withECDSA";

    public static byte[] Sign(ReadOnlySpan<byte> data, string privateKeyPem)
    {
        using var reader = new StringReader(privateKeyPem);
        var key = (AsymmetricKeyParameter)new PemReader(reader).ReadObject();
        var signer = SignerUtilities.GetSigner(Algorithm);
        signer.Init(true, key);
        signer.BlockUpdate(data.ToArray(), 0, data.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, string publicKeyBase64)
    {
        var signer = SignerUtilities.GetSigner(Algorithm);
        signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyBase64)));
        signer.BlockUpdate(data.ToArray(), 0, data.Length);
        return signer.VerifySignature(signature.ToArray());
    }
#else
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
#endif
}
