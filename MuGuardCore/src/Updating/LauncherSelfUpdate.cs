using MuGuard.Core.Manifests;

namespace MuGuard.Core.Updating;

/// <summary>Replaces the launcher executable while the old one is still running.</summary>
public static class LauncherSelfUpdate
{
    private const string OldSuffix = ".old";
    private const string NewSuffix = ".new";

    /// <summary>Removes the copies left by a previous update, call it at startup.</summary>
    public static void CleanUp(string executablePath)
    {
        // Deletion fails while the old launcher is still running; the copy stays until a later
        // start.
        TryDelete(executablePath + OldSuffix);
        TryDelete(executablePath + NewSuffix);
    }

    /// <summary>Whether the executable on disk doesn't match the one in the release.</summary>
    public static async Task<bool> IsOutdatedAsync(
        Manifest manifest, string executablePath, CancellationToken cancellationToken)
    {
        ManifestEntry? entry = GetEntry(manifest);

        if (entry is null)
        {
            // A release without a launcher never reports it as outdated.
            return false;
        }

        string hash = await FileHasher.HashAsync(executablePath, cancellationToken).ConfigureAwait(false);
        return hash != entry.Sha256;
    }

    /// <summary>
    /// Downloads the new launcher and swaps it with the running one.
    /// The rename frees the old path for writing, so the running process
    /// finishes without being disturbed and the next start is the new one.
    /// </summary>
    public static async Task ReplaceAsync(
        GameUpdater updater, Manifest manifest, string executablePath, CancellationToken cancellationToken)
    {
        ManifestEntry entry = GetEntry(manifest) ?? throw new InvalidOperationException("The release has no launcher");

        string newPath = executablePath + NewSuffix;
        string oldPath = executablePath + OldSuffix;

        // The new file is fully downloaded and verified before the running executable is touched.
        await updater.DownloadToAsync(entry, newPath, cancellationToken).ConfigureAwait(false);

        // A running executable can be renamed but not overwritten, which frees its path for the
        // new one.
        File.Move(executablePath, oldPath, overwrite: true);
        // If this move fails, the launcher path is empty and only the .old copy remains.
        File.Move(newPath, executablePath);
    }

    private static ManifestEntry? GetEntry(Manifest manifest)
        => manifest.LauncherPath is null ? null : manifest.Find(manifest.LauncherPath);

    private static void TryDelete(string path)
    {
        // Still running out of it, it's removed on the next start.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
