namespace MuGuard.Core.Updating;

/// <summary>Where the release files live: a local folder or a web server.</summary>
/// <remarks>Paths are relative to the root of the release and use forward slashes.</remarks>
public interface IReleaseSource
{
    Task<byte[]> GetBytesAsync(string path, CancellationToken cancellationToken);

    /// <summary>The stream belongs to the caller and must be disposed of.</summary>
    Task<Stream> OpenAsync(string path, CancellationToken cancellationToken);
}
