/*
 * Holds a release's file list together with its version and launcher pointer, and converts them to
 * and from a line-based text form. Parse checks the header and reads each non-empty line according
 * to its first word. It validates each field and passes the result to the constructor, which sorts
 * the entries by path and rejects duplicates and a launcher that is not listed. ToText writes the
 * same line format in that sorted order, which Parse reads back.
 */
using System.Globalization;
using System.Text;

namespace MuGuard.Core.Manifests;

/// <summary>
/// The manifest of the release: the list of files of the official client with
/// their SHA-256 hash, and the pointers of the release.
///
/// <code>
/// MUGUARD-MANIFEST 1
/// version 2026.05.1
/// launcher MuWinLauncher.exe
/// file &lt;sha256&gt; &lt;size&gt; &lt;flags&gt; &lt;path&gt; // flags: - = none, c = client-checked
/// </code>
/// </summary>
public sealed class Manifest
{
    public const string Header = "MUGUARD-MANIFEST 1";

    private const string VersionKeyword = "version";
    private const string LauncherKeyword = "launcher";
    private const string FileKeyword = "file";
    private const string NoFlags = "-";
    private const char ClientCheckedFlag = 'c';
    private const int Sha256HexLength = 64;
    private const int FileFieldCount = 5;

    public Manifest(string version, string? launcherPath, IEnumerable<ManifestEntry> entries)
    {
        // Empty, blank or whitespace-containing versions are rejected, so the version stays a
        // single token on its line.
        if (string.IsNullOrWhiteSpace(version) || version.Any(char.IsWhiteSpace))
        {
            throw new ManifestFormatException($"Invalid version: '{version}'");
        }

        Version = version;
        LauncherPath = launcherPath;
        // The ordinal sort makes ToText output independent of input order, such as the order in
        // which files were enumerated.
        Entries = entries.OrderBy(e => e.Path, StringComparer.Ordinal).ToList();

        // Duplicates are found ignoring case, as Find does. For example, 'Data/A.bmp' and
        // 'data/a.bmp' together throw, even though the ordinal sort keeps them apart.
        var duplicate = Entries.GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            throw new ManifestFormatException($"Duplicate path: {duplicate.Key}");
        }
        if (launcherPath is not null && Find(launcherPath) is null)
        {
            throw new ManifestFormatException($"The launcher {launcherPath} is not a file of the manifest");
        }
    }

    public string Version { get; }

    /// <summary>The file that opens the game.</summary>
    public string? LauncherPath { get; }

    public IReadOnlyList<ManifestEntry> Entries { get; }

    public ManifestEntry? Find(string path) =>
        Entries.FirstOrDefault(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));

    public static Manifest Parse(string text)
    {
        // Stripping trailing '\r' makes LF and CRLF text parse the same.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        if (lines.Count == 0 || lines[0] != Header)
        {
            throw new ManifestFormatException("Missing manifest header");
        }

        string? version = null;
        string? launcher = null;
        var entries = new List<ManifestEntry>();
        // Blank lines are skipped, including the empty piece after the final newline that ToText
        // writes. A repeated version or launcher line overwrites the earlier one, so the last one
        // wins.
        foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
        {
            // The first space-separated word picks the line kind. A line with no space is its own
            // first word, so 'version' alone reaches ParseValue and throws Missing value.
            switch (line.Split(' ', 2)[0])
            {
                case VersionKeyword:
                    version = ParseValue(line);
                    break;
                case LauncherKeyword:
                    launcher = ParseValue(line);
                    RelativePath.Validate(launcher);
                    break;
                case FileKeyword:
                    entries.Add(ParseFile(line));
                    break;
                default:
                    throw new ManifestFormatException($"Unknown line: {line}");
            }
        }

        return new Manifest(
            version ?? throw new ManifestFormatException("Missing version"),
            launcher,
            entries);
    }

    public string ToText()
    {
        var text = new StringBuilder();
        text.Append(Header).Append('\n');
        text.Append(VersionKeyword).Append(' ').Append(Version).Append('\n');
        if (LauncherPath is not null)
        {
            text.Append(LauncherKeyword).Append(' ').Append(LauncherPath).Append('\n');
        }
        foreach (var entry in Entries)
        {
            var flags = entry.ClientChecked ? ClientCheckedFlag.ToString() : NoFlags;
            // Invariant formatting keeps the size as plain digits whatever the current culture.
            text.Append(FormattableString.Invariant($"{FileKeyword} {entry.Sha256} {entry.Size} {flags} {entry.Path}\n"));
        }
        return text.ToString();
    }

    private static string ParseValue(string line)
    {
        var fields = line.Split(' ', 2);
        if (fields.Length != 2 || fields[1].Length == 0)
        {
            throw new ManifestFormatException($"Missing value: {line}");
        }
        return fields[1];
    }

    private static ManifestEntry ParseFile(string line)
    {
        // Splitting into at most five fields leaves the path as the remainder, so a path with
        // inner spaces, such as 'data/my file.bmp', stays whole.
        var fields = line.Split(' ', FileFieldCount);
        if (fields.Length != FileFieldCount)
        {
            throw new ManifestFormatException($"Invalid file line: {line}");
        }

        var sha256 = fields[1];
        var sizeText = fields[2];
        var flags = fields[3];
        var path = fields[4];

        // Only exactly 64 lowercase hex digits pass; an uppercase digest is rejected.
        if (sha256.Length != Sha256HexLength || !sha256.All(char.IsAsciiHexDigitLower))
        {
            throw new ManifestFormatException($"Invalid SHA-256: {line}");
        }
        // NumberStyles.None accepts digits only, so '-1', '+5' and ' 5' fail, as does a value
        // beyond the range of long.
        if (!long.TryParse(sizeText, NumberStyles.None, CultureInfo.InvariantCulture, out var size))
        {
            throw new ManifestFormatException($"Invalid size: {line}");
        }
        if (flags != NoFlags && flags != ClientCheckedFlag.ToString())
        {
            throw new ManifestFormatException($"Invalid flags: {line}");
        }
        RelativePath.Validate(path);

        // The flags are already known to be '-' or 'c', so anything other than '-' means
        // client-checked.
        return new ManifestEntry(path, size, sha256, flags != NoFlags);
    }
}
