/*
 * These tests publish a client folder as a signed release with ManifestBuilder and
 * ReleasePublisher, then drive GameUpdater to install it into a separate game folder through a
 * FolderReleaseSource that reads that release. Every test uses fresh TestFolders, so nothing is
 * shared between tests except the signing key. The first test follows the install path: fetch the
 * manifest, find outdated entries, download them, then save the local manifest. The second feeds
 * DownloadToAsync objects that do not fit their entry, and the third replaces a launcher and then
 * cleans up the old copy.
 */
using MuGuard.Core.Manifests;
using MuGuard.Core.Signing;
using MuGuard.Core.Updating;

namespace MuGuard.Core.Tests;

public class UpdaterTests
{
    /// <summary>
    /// One key pair serves the whole class: its private PEM signs whatever PublishAsync publishes,
    /// and each GameUpdater gets the public key to check the manifest.
    /// </summary>
    private static readonly SigningKeyPair Key = SigningKeyPair.Generate();

    private static async Task<Manifest> PublishAsync(TestFolder client, TestFolder release, string? launcher = null)
    {
        // The rules are empty, and launcher names the launcher's entry or is null for a release
        // without one.
        var manifest = await ManifestBuilder.BuildAsync(client.Root, "1.0", launcher, new ReleaseRules([], []));
        ReleasePublisher.Publish(client.Root, manifest, Key.PrivateKeyPem, release.Root);
        return manifest;
    }

    [Fact]
    public async Task UpdatesOnlyWhatChangedAndAFullCheckFindsWhatTheCacheMissed()
    {
        using var client = new TestFolder();
        using var release = new TestFolder();
        using var game = new TestFolder();
        client.Write("a.txt", "alpha");
        client.Write("Data/b.bin", new string('b', 1000));
        client.Write("Data/c.bin", "gamma");
        await PublishAsync(client, release);
        var updater = new GameUpdater(new FolderReleaseSource(release.Root), game.Root, Key.PublicKeyBase64);
        var none = CancellationToken.None;

        // Nothing has been installed yet, so there is no local manifest to load.
        Assert.Null(updater.LoadLocalManifest());
        var signed = await updater.FetchManifestAsync(none);
        var entries = signed.Manifest.Entries;
        // False asks for the quick check; all three files are absent from the game folder, so all
        // three come back.
        var missing = await updater.FindOutdatedAsync(entries, false, null, none);
        Assert.Equal(3, missing.Count);
        await updater.DownloadAsync(missing, null, none);
        // Only after the signed manifest is saved does LoadLocalManifest report version 1.0.
        updater.SaveLocalManifest(signed);
        Assert.Equal("1.0", updater.LoadLocalManifest()!.Manifest.Version);
        // A whole second, which every file system keeps exactly.
        var damaged = game.Combine("Data/b.bin");
        var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Only the time changes here, so content and size still match the release.
        File.SetLastWriteTimeUtc(damaged, time);
        // The check finds nothing to fetch, and from then on a file with this size and time passes
        // the quick check whatever its content, as the next steps show.
        Assert.Empty(await updater.FindOutdatedAsync(entries, false, null, none));

        // A missing file, a changed one, and one damaged behind the cache's back (same size and time).
        File.Delete(game.Combine("a.txt"));
        game.Write("Data/c.bin", "gamma!");
        // The new content has the same 1000-character length as the old, and the pinned time is
        // restored after it, so only the content differs.
        File.WriteAllText(damaged, new string('x', 1000));
        File.SetLastWriteTimeUtc(damaged, time);

        // The quick check finds the deleted a.txt and the resized c.bin but misses b.bin; Data/
        // comes before a.txt, as an ordinal comparison orders them.
        Assert.Equal(["Data/c.bin", "a.txt"], (await updater.FindOutdatedAsync(entries, false, null, none)).Select(e => e.Path));
        // True asks for the full check, which compares content and so also catches b.bin.
        var outdated = await updater.FindOutdatedAsync(entries, true, null, none);
        Assert.Equal(["Data/b.bin", "Data/c.bin", "a.txt"], outdated.Select(e => e.Path));
        await updater.DownloadAsync(outdated, null, none);
        Assert.Empty(await updater.FindOutdatedAsync(entries, true, null, none));
        // The download put the released content back over the damaged content.
        Assert.Equal(new string('b', 1000), File.ReadAllText(damaged));

        // A local manifest changed after it was saved no longer counts as installed.
        File.AppendAllText(game.Combine("MuGuard/manifest.txt"), "\n");
        // One extra newline in MuGuard/manifest.txt is enough to make the load return null.
        Assert.Null(updater.LoadLocalManifest());
    }

    [Fact]
    public async Task ADownloadLargerDifferentOrDamagedIsRefusedAndLeavesNoFile()
    {
        using var release = new TestFolder();
        using var game = new TestFolder();
        // The 64-character string only names the object's place through ReleaseLayout; it is not
        // the real hash of the content stored there.
        var hash = new string('a', 64);
        var objectPath = release.Combine(ReleaseLayout.GetObjectPath(hash));
        Directory.CreateDirectory(Path.GetDirectoryName(objectPath)!);
        // The object holds "alpha" compressed, which is 5 bytes once decompressed.
        ObjectCompression.CompressFile(release.Write("source.txt", "alpha"), objectPath);
        var updater = new GameUpdater(new FolderReleaseSource(release.Root), game.Root, Key.PublicKeyBase64);
        var target = game.Combine("a.txt");

        // An expected size of 3 is below the 5 bytes that come out, so the download stops with
        // "larger than expected".
        var larger = await Assert.ThrowsAsync<InvalidDataException>(
            () => updater.DownloadToAsync(new ManifestEntry("a.txt", 3, hash, false), target, CancellationToken.None));
        Assert.Contains("larger than expected", larger.Message);
        // Size 5 now fits, but the content's hash is not the entry's hash, so the download reports
        // that it doesn't match.
        var different = await Assert.ThrowsAsync<InvalidDataException>(
            () => updater.DownloadToAsync(new ManifestEntry("a.txt", 5, hash, false), target, CancellationToken.None));
        Assert.Contains("doesn't match", different.Message);
        // The object is replaced with damaged bytes, which also end in InvalidDataException.
        File.WriteAllBytes(objectPath, [0xff, 0xff, 0xff, 0xff, 0x00, 0x12, 0x34]);
        await Assert.ThrowsAsync<InvalidDataException>(
            () => updater.DownloadToAsync(new ManifestEntry("a.txt", 5, hash, false), target, CancellationToken.None));

        // None of the three refused downloads leaves a.txt, or any other file, at the top of the
        // game folder.
        Assert.Empty(Directory.GetFiles(game.Root));
    }

    [Fact]
    public async Task ReplacesAnOutdatedLauncherAndCleansUpTheOldCopyLater()
    {
        using var client = new TestFolder();
        using var release = new TestFolder();
        using var game = new TestFolder();
        client.Write("Launcher.exe", "new launcher");
        // The release names Launcher.exe as its launcher and carries the new content.
        var manifest = await PublishAsync(client, release, "Launcher.exe");
        var executable = game.Write("Launcher.exe", "old launcher");
        var updater = new GameUpdater(new FolderReleaseSource(release.Root), game.Root, Key.PublicKeyBase64);

        // The installed copy's content differs from the released launcher, so it counts as
        // outdated.
        Assert.True(await LauncherSelfUpdate.IsOutdatedAsync(manifest, executable, CancellationToken.None));
        // The replacement keeps the previous copy beside it with a .old suffix.
        await LauncherSelfUpdate.ReplaceAsync(updater, manifest, executable, CancellationToken.None);

        Assert.Equal("new launcher", File.ReadAllText(executable));
        Assert.Equal("old launcher", File.ReadAllText(executable + ".old"));
        Assert.False(await LauncherSelfUpdate.IsOutdatedAsync(manifest, executable, CancellationToken.None));
        // CleanUp removes the .old copy that ReplaceAsync left behind.
        LauncherSelfUpdate.CleanUp(executable);
        Assert.False(File.Exists(executable + ".old"));
        // A release without a launcher never asks for one.
        Assert.False(await LauncherSelfUpdate.IsOutdatedAsync(new Manifest("1.0", null, []), executable, CancellationToken.None));
    }
}
