using System.Security.Cryptography;
#if NETFRAMEWORK
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;
#endif

namespace MuGuard.Core.Signing;

/// <summary>
/// The two halves are strings so they can be kept in configuration; the public half is what Verify
/// takes.
/// </summary>
public sealed record SigningKeyPair(string PrivateKeyPem, string PublicKeyBase64)
{
    public static SigningKeyPair Generate()
    {
#if NETFRAMEWORK
        // Mono has no ECDSA: BouncyCastle makes the same P-256 pair in the same encodings.
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        using var pem = new StringWriter();
        new PemWriter(pem).WriteObject(
            new PemObject("PRIVATE KEY", PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetEncoded()));
        return new SigningKeyPair(
            pem.ToString(),
            Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded()));
#else
        // Fixed to P-256 to match the curve named on ManifestSignature.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Private key: PKCS#8 PEM.
        // Public key: SubjectPublicKeyInfo base64.
        return new SigningKeyPair(
            key.ExportPkcs8PrivateKeyPem(),
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
#endif
    }
}
