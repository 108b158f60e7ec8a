namespace MuGuard.Core.Manifests;

/// <summary>
/// A file of the manifest: its path relative to the client, its size, its
/// SHA-256 hash and whether it is checked by the client.
/// </summary>
public sealed record ManifestEntry(string Path, long Size, string Sha256, bool ClientChecked);
