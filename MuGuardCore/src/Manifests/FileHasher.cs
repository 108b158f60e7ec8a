/*
 * Computes a file's SHA-256 by streaming it asynchronously and returns the digest as lowercase hex
 * text.
 */
using System.Security.Cryptography;

namespace MuGuard.Core.Manifests;

public static class FileHasher
{
    private const int BufferSize = 1 << 20;

    public static async Task<string> HashAsync(string path, CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Lowercase hex is the only form Manifest.Parse accepts for a hash, so digests from here
        // parse back.
        return Convert.ToHexStringLower(digest);
    }
}
