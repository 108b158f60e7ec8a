using System.Text;
using MuGuard.Core.Signing;

namespace MuGuard.Core.Manifests;

public static class ReleasePublisher
{
    /// <summary>
    /// Compresses into the objects folder all the files of the manifest and
    /// signs it. An object already present with the same hash is stored only
    /// once.
    /// </summary>
    /// <returns>The number of objects compressed in this run.</returns>
    public static int Publish(string clientRoot, Manifest manifest, string privateKeyPem, string outputRoot)
    {
        var compressed = 0;
        foreach (var entry in manifest.Entries)
        {
            // The object path is relative and resolved under the output root, so the hash cannot
            // place it elsewhere.
            var target = RelativePath.ToLocal(outputRoot, ReleaseLayout.GetObjectPath(entry.Sha256));
            // An existing object with this hash is assumed to hold the same content and is
            // skipped.
            if (File.Exists(target))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Compressed to a temporary name and moved, so an interrupted run never leaves a
            // partial object under its final name.
            var temp = target + ".tmp";
            ObjectCompression.CompressFile(RelativePath.ToLocal(clientRoot, entry.Path), temp);
            File.Move(temp, target);
            compressed++;
        }

        // The signed bytes are the UTF-8 of ToText, exactly those written to the manifest file.
        var manifestBytes = Encoding.UTF8.GetBytes(manifest.ToText());
        var signature = ManifestSignature.Sign(manifestBytes, privateKeyPem);

        // The signature is written before the manifest; between the two writes they may not match.
        WriteAtomically(Path.Combine(outputRoot, ReleaseLayout.SignatureFile), signature);
        WriteAtomically(Path.Combine(outputRoot, ReleaseLayout.ManifestFile), manifestBytes);
        return compressed;
    }

    private static void WriteAtomically(string path, byte[] content)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, content);
        File.Move(temp, path, overwrite: true);
    }
}
