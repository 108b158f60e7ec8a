/*
 * Brings a game folder in line with a signed release taken from an IReleaseSource. The manifest is
 * fetched and its signature verified first. FindOutdatedAsync then compares each entry with the
 * file on disk, using a size and modification-time cache so that unchanged files need not be
 * hashed again. DownloadAsync fetches the differing files in parallel and checks each one's size
 * and SHA-256 before moving it into place. SaveLocalManifest then records the applied release.
 * FindOutdatedAsync and DownloadAsync both load and rewrite the same cache file, so overlapping
 * runs can lose each other's records.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using MuGuard.Core.Manifests;
using MuGuard.Core.Signing;

namespace MuGuard.Core.Updating;

/// <summary>Downloads releases and downloads only what changed locally.</summary>
public sealed class GameUpdater
{
    public const string TemporarySuffix = ".muguard-tmp";
    private const string CacheFile = "cache.txt";
    /// <summary>
    /// At most this many entries download at the same time.
    /// </summary>
    private const int ParallelDownloads = 4;
    /// <summary>
    /// This counts total tries, not extra retries: with 3, the waits between tries are 1 s and then
    /// 2 s, and a third failure propagates to the caller.
    /// </summary>
    private const int DownloadAttempts = 3;
    private const int CopyBufferSize = 64 * 1024;

    private readonly IReleaseSource _source;
    private readonly string _gameRoot;
    private readonly string _cachePath;
    private readonly string _publicKey;

    public GameUpdater(IReleaseSource source, string gameRoot, string publicKeyBase64)
    {
        _source = source;
        _gameRoot = gameRoot;
        _publicKey = publicKeyBase64;
        // The cache lives in the same hidden local folder as the saved manifest and signature.
        _cachePath = Path.Combine(_gameRoot, ReleaseLayout.LocalFolder, CacheFile);
    }

    /// <summary>Downloads and signature verified the latest manifest.</summary>
    public async Task<SignedManifest> FetchManifestAsync(CancellationToken cancellationToken)
    {
        byte[] text = await _source.GetBytesAsync(ReleaseLayout.ManifestFile, cancellationToken).ConfigureAwait(false);
        byte[] signature = await _source.GetBytesAsync(ReleaseLayout.SignatureFile, cancellationToken).ConfigureAwait(false);
        return SignedManifest.Verify(text, signature, _publicKey);
    }

    /// <summary>
    /// Selects the entries whose file on disk doesn't match the release.
    /// With <paramref name="fullCheck"/> the whole game is
    /// hashed; otherwise the size and the modification time decide.
    /// </summary>
    /// <remarks>The local hashes refresh the cache regardless of the flag.</remarks>
    public async Task<IReadOnlyList<ManifestEntry>> FindOutdatedAsync(
        IEnumerable<ManifestEntry> entries,
        bool fullCheck,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A full check starts from an empty cache, so every file whose size matches gets hashed.
        // Saving afterwards replaces the old cache with only the freshly computed records.
        LocalFileCache cache = fullCheck ? new LocalFileCache() : LocalFileCache.Load(_cachePath);
        List<ManifestEntry> list = entries.ToList();
        long total = list.Sum(e => e.Size);
        long done = 0;
        List<ManifestEntry> outdated = new();

        foreach (ManifestEntry entry in list)
        {
            progress?.Report(new UpdateProgress(UpdateStage.CheckingFiles, done, total, entry.Path));

            if (!await IsUpToDateAsync(entry, cache, cancellationToken).ConfigureAwait(false))
            {
                outdated.Add(entry);
            }

            // Progress counts manifest bytes, so skipped files still advance it and the total adds
            // up to Total.
            done += entry.Size;
        }

        // The cache is saved even when nothing is outdated, so hashes computed here speed up the
        // next quick check.
        cache.Save(_cachePath);
        return outdated;
    }

    /// <summary>Downloads the entries into the game folder, verifying each one.</summary>
    public async Task DownloadAsync(
        IReadOnlyList<ManifestEntry> entries,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        long total = entries.Sum(e => e.Size);
        long done = 0;

        ParallelOptions options = new()
        {
            MaxDegreeOfParallelism = ParallelDownloads,
            CancellationToken = cancellationToken
        };

        await Parallel.ForEachAsync(entries, options, async (entry, token) =>
        {
            await DownloadWithRetriesAsync(entry, token).ConfigureAwait(false);

            // Parallel bodies add to the shared counter, which is why Interlocked is used here;
            // reports can still arrive out of order.
            long completed = Interlocked.Add(ref done, entry.Size);
            progress?.Report(new UpdateProgress(UpdateStage.Downloading, completed, total, entry.Path));
        }).ConfigureAwait(false);

        // The cache is reloaded rather than reused, then each downloaded file's current size and
        // write time are recorded with the manifest hash. The next quick check then trusts these
        // files without hashing them.
        LocalFileCache cache = LocalFileCache.Load(_cachePath);

        foreach (ManifestEntry entry in entries)
        {
            cache.Set(entry.Path, new FileInfo(RelativePath.ToLocal(_gameRoot, entry.Path)), entry.Sha256);
        }

        cache.Save(_cachePath);
    }

    /// <summary>Downloads one entry to an exact path, for instance the new launcher.</summary>
    public async Task DownloadToAsync(ManifestEntry entry, string targetPath, CancellationToken cancellationToken)
    {
        string temporaryPath = targetPath + TemporarySuffix;

        try
        {
            await DownloadAndVerifyAsync(entry, temporaryPath, cancellationToken).ConfigureAwait(false);
            // The target is replaced only after the download has been fully verified, so it never
            // holds a partial or mismatched file.
            File.Move(temporaryPath, targetPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers from a failed or cancelled download.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>The manifest that was applied last, if there is one and is still signed properly.</summary>
    public SignedManifest? LoadLocalManifest()
    {
        string directory = Path.Combine(_gameRoot, ReleaseLayout.LocalFolder);

        try
        {
            byte[] text = File.ReadAllBytes(Path.Combine(directory, ReleaseLayout.ManifestFile));
            byte[] signature = File.ReadAllBytes(Path.Combine(directory, ReleaseLayout.SignatureFile));
            return SignedManifest.Verify(text, signature, _publicKey);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ManifestFormatException)
        {
            return null;
        }
    }

    /// <summary>Saves the signed manifest verified against the local files.</summary>
    public void SaveLocalManifest(SignedManifest manifest)
    {
        string directory = Path.Combine(_gameRoot, ReleaseLayout.LocalFolder);
        // CreateDirectory returns the folder's DirectoryInfo, so the hidden attribute is set even
        // when the folder already existed.
        Directory.CreateDirectory(directory).Attributes |= FileAttributes.Hidden;
        // If only one of the two writes completes, the signature no longer matches, and
        // LoadLocalManifest returns null.
        File.WriteAllBytes(Path.Combine(directory, ReleaseLayout.SignatureFile), manifest.Signature);
        File.WriteAllBytes(Path.Combine(directory, ReleaseLayout.ManifestFile), manifest.Text);
    }

    private async Task<bool> IsUpToDateAsync(ManifestEntry entry, LocalFileCache cache, CancellationToken cancellationToken)
    {
        FileInfo file = new(RelativePath.ToLocal(_gameRoot, entry.Path));

        // A missing file or a wrong length is decided without hashing.
        if (!file.Exists || file.Length != entry.Size)
        {
            return false;
        }

        // The cache answers only when both the recorded length and the UTC write time match the
        // file.
        string? hash = cache.TryGet(entry.Path, file);

        if (hash is null)
        {
            hash = await FileHasher.HashAsync(file.FullName, cancellationToken).ConfigureAwait(false);
            cache.Set(entry.Path, file, hash);
        }

        // This is an exact, case-sensitive comparison against the manifest's hash string.
        return hash == entry.Sha256;
    }

    private async Task DownloadWithRetriesAsync(ManifestEntry entry, CancellationToken cancellationToken)
    {
        string path = RelativePath.ToLocal(_gameRoot, entry.Path);
        // Nested release paths need their parent folders created before the temporary file is
        // opened.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await DownloadToAsync(entry, path, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                or TimeoutException && attempt < DownloadAttempts)
            {
            }

            // Cancellation is not in the filter, so it ends the loop immediately, and so does this
            // delay.
            await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DownloadAndVerifyAsync(ManifestEntry entry, string temporaryPath, CancellationToken cancellationToken)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;

        // Objects are stored by their content hash and are decompressed while being read.
        using (Stream compressed = await _source.OpenAsync(
            ReleaseLayout.GetObjectPath(entry.Sha256), cancellationToken).ConfigureAwait(false))
        using (Stream input = ObjectCompression.Decompress(compressed))
        using (FileStream output = new(
            temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize, FileOptions.Asynchronous))
        {
            byte[] buffer = new byte[CopyBufferSize];
            int count;

            while ((count = await ReadObjectAsync(input, buffer, entry, cancellationToken).ConfigureAwait(false)) > 0)
            {
                size += count;

                // A stream longer than the manifest size is stopped here rather than written out
                // in full.
                if (size > entry.Size)
                {
                    throw new InvalidDataException(entry.Path + ": the download is larger than expected");
                }

                hash.AppendData(buffer, 0, count);
                await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
            }
        }

        string actual = Convert.ToHexStringLower(hash.GetHashAndReset());

        // A stream that ends short is caught here, because it never trips the in-loop size check.
        if (size != entry.Size || actual != entry.Sha256)
        {
            throw new InvalidDataException(entry.Path + ": the downloaded file doesn't match the release");
        }
    }

    private static async ValueTask<int> ReadObjectAsync(Stream input, byte[] buffer, ManifestEntry entry, CancellationToken cancellationToken)
    {
        try
        {
            return await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // Read failures from the decompressor become InvalidDataException, which the retry
            // filter in DownloadWithRetriesAsync treats as retryable.
            throw new InvalidDataException(entry.Path + ": the downloaded file is damaged", ex);
        }
    }
}
