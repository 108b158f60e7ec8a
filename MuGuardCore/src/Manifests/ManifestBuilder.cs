/*
 * Walks every file under the client root, skips those the release rules ignore, and hashes and
 * sizes the rest. It then builds a Manifest, whose constructor sorts the entries and rejects
 * duplicates or an unlisted launcher.
 */
namespace MuGuard.Core.Manifests;

/// <summary>
/// Builds the manifest by hashing the client folder with the release rules.
/// </summary>
public static class ManifestBuilder
{
    public static async Task<Manifest> BuildAsync(
        string clientRoot,
        string version,
        string? launcherPath,
        ReleaseRules rules,
        CancellationToken cancellationToken = default)
    {
        var entries = new List<ManifestEntry>();

        foreach (var file in Directory.EnumerateFiles(clientRoot, "*", SearchOption.AllDirectories))
        {
            // The conversion validates the path and turns backslashes into slashes, so the rules
            // receive the slash-separated form stored in the manifest.
            var path = RelativePath.FromLocal(clientRoot, file);
            if (rules.IsIgnored(path))
            {
                continue;
            }

            var sha256 = await FileHasher.HashAsync(file, cancellationToken).ConfigureAwait(false);
            entries.Add(new ManifestEntry(
                path,
                new FileInfo(file).Length,
                sha256,
                rules.IsClientChecked(path)));
        }

        return new Manifest(version, launcherPath, entries);
    }
}
