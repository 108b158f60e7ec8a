/*
 * Signals a manifest, version or path that breaks the expected format.
 */
namespace MuGuard.Core.Manifests;

public sealed class ManifestFormatException(string message) : Exception(message);
