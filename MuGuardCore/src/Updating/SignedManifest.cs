using System.Text;
using MuGuard.Core.Manifests;
using MuGuard.Core.Signing;

namespace MuGuard.Core.Updating;

/// <summary>A manifest whose signature has been checked against the embedded key.</summary>
public sealed class SignedManifest
{
    private SignedManifest(Manifest manifest, byte[] text, byte[] signature)
    {
        Manifest = manifest;
        Text = text;
        Signature = signature;
    }

    public Manifest Manifest { get; }
    public byte[] Text { get; }
    public byte[] Signature { get; }

    /// <exception cref="InvalidDataException">The signature doesn't belong to this manifest.</exception>
    /// <exception cref="ManifestFormatException">The manifest is malformed.</exception>
    public static SignedManifest Verify(byte[] text, byte[] signature, string publicKeyBase64)
    {
        // The signature is checked on the raw bytes before parsing, so unsigned text is never
        // parsed.
        if (!ManifestSignature.Verify(text, signature, publicKeyBase64))
        {
            throw new InvalidDataException("The release signature is invalid");
        }

        // The original bytes are kept alongside, because re-serializing the manifest could break
        // the signature.
        Manifest manifest = Manifest.Parse(Encoding.UTF8.GetString(text));
        return new SignedManifest(manifest, text, signature);
    }
}
