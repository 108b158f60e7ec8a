using System.IO.Compression;
#if NETFRAMEWORK
// Mono has no BrotliStream: BrotliSharpLib writes and reads the same format.
using BrotliSharpLib;
#endif

namespace MuGuard.Core.Manifests;

/// <summary>
/// The objects of a release are compressed with Brotli (RFC 7932). The
/// compressed file is used only for transport: it is the original file that
/// is hashed.
/// </summary>
public static class ObjectCompression
{
    /// <summary>
    /// A middle Brotli quality level, trading size against compression time.
    /// </summary>
    private const int Quality = 5;

    public static void CompressFile(string sourcePath, string targetPath)
    {
        using var source = File.OpenRead(sourcePath);
        using var target = File.Create(targetPath);
        // The Brotli stream is disposed before the target file, flushing the final compressed
        // block.
#if NETFRAMEWORK
        using var brotli = new BrotliStream(target, CompressionMode.Compress);
        brotli.SetQuality(Quality);
#else
        using var brotli = new BrotliStream(target, new BrotliCompressionOptions { Quality = Quality });
#endif
        source.CopyTo(brotli);
    }

    /// <summary>
    /// The caller owns the returned stream; disposing it also disposes the compressed stream.
    /// </summary>
    public static Stream Decompress(Stream compressed) =>
        new BrotliStream(compressed, CompressionMode.Decompress);
}
