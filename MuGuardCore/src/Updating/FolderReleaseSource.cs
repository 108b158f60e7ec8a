using MuGuard.Core.Manifests;

namespace MuGuard.Core.Updating;

/// <summary>A release sitting in a local folder, for instance on a network share.</summary>
public sealed class FolderReleaseSource : IReleaseSource
{
    private readonly string _root;

    public FolderReleaseSource(string root)
    {
        _root = root;
    }

    /// <summary>
    /// Release paths are mapped onto the folder the same way they map onto the game root.
    /// </summary>
    public Task<byte[]> GetBytesAsync(string path, CancellationToken cancellationToken)
        => File.ReadAllBytesAsync(RelativePath.ToLocal(_root, path), cancellationToken);

    public Task<Stream> OpenAsync(string path, CancellationToken cancellationToken)
        => Task.FromResult<Stream>(File.OpenRead(RelativePath.ToLocal(_root, path)));
}
