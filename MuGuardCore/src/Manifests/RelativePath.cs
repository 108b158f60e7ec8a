/*
 * Converts between local file paths and the slash-separated relative paths stored in manifests,
 * validating each relative path first. ToLocal also resolves the full path and refuses any result
 * outside the root folder.
 */
namespace MuGuard.Core.Manifests;

public static class RelativePath
{
    public static string FromLocal(string root, string fullPath)
    {
        var relative = Path.GetRelativePath(root, fullPath).Replace('\\', '/');
        Validate(relative);
        return relative;
    }

    public static string ToLocal(string root, string path)
    {
        Validate(path);
        var rootFull = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(rootFull, path.Replace('/', Path.DirectorySeparatorChar)));
        // Appending the separator stops a sibling folder such as 'C:\GameX' from passing a prefix
        // check against 'C:\Game'.
        var rootPrefix = Path.EndsInDirectorySeparator(rootFull)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ManifestFormatException($"Path leaves the game folder: {path}");
        }
        return fullPath;
    }

    public static void Validate(string path)
    {
        if (string.IsNullOrEmpty(path) ||
            path.StartsWith('/') ||
            path.Contains('\\') ||
            path.Contains(':') ||
            path.Any(char.IsControl))
        {
            throw new ManifestFormatException($"Invalid path: {path}");
        }

        foreach (var component in path.Split('/'))
        {
            // Rejects empty components from '//' or a trailing slash, '.' and '..', and names with
            // leading or trailing whitespace such as 'data /a'.
            if (component.Length == 0 || component is "." or ".." || component != component.Trim())
            {
                throw new ManifestFormatException($"Invalid path: {path}");
            }
        }
    }
}
