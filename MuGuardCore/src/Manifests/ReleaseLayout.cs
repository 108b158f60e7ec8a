namespace MuGuard.Core.Manifests;

/// <summary>
/// Layout of the objects folder of a release: the compressed files are stored
/// by their SHA-256 hash, sharded by the first two characters, and the manifest
/// and its signature sit next to the objects.
/// </summary>
public static class ReleaseLayout
{
    public const string ManifestFile = "manifest.txt";
    public const string SignatureFile = "manifest.sig";
    public const string ObjectsFolder = "objects";
    public const string ObjectExtension = ".br";

    /// <summary>Folder of the installation where everything the client downloads is stored.</summary>
    public const string LocalFolder = "MuGuard";

    /// <summary>
    /// Objects are split into folders by the first two hex characters of the hash, at most 256
    /// folders.
    /// </summary>
    private const int ShardLength = 2;

    /// <returns>The object of this hash relative to the release folder: `objects/5f/5f...a2.br`.</returns>
    public static string GetObjectPath(string sha256) =>
        $"{ObjectsFolder}/{sha256[..ShardLength]}/{sha256}{ObjectExtension}";
}
