/*
 * Keeps an INI file as its raw list of lines and edits single key lines in place, so everything
 * else is written back unchanged. Lookups take the first header whose name matches ignoring case,
 * then scan its lines up to the next header for the key. Set replaces a found line, inserts the
 * key before trailing blank lines at the end of its section, or appends a new section at the end
 * of the file. Output is UTF-8 without a BOM, with CRLF line endings.
 */
using System.Globalization;
using System.Text;

namespace MuGuard.Core.Settings;

/// <summary>
/// The INI file of the original game: the `[Section]` section, and then the
/// `key = value` lines. It is read and written preserving the other sections,
/// the comments and the order of the lines.
/// </summary>
public sealed class IniDocument
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly List<string> _lines;

    private IniDocument(List<string> lines) => _lines = lines;

    public static IniDocument Load(string path) =>
        File.Exists(path) ? Parse(File.ReadAllText(path, Utf8)) : new([]);

    public static IniDocument Parse(string text)
    {
        // CRLF is normalized to LF before splitting. The empty piece after a final newline is
        // dropped, so each save does not add another blank line.
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        return new IniDocument(lines);
    }

    public string? Get(string section, string key)
    {
        var line = FindKey(section, key);
        // The value is everything after the first '=', trimmed, so 'a = b=c' gives 'b=c'.
        return line is null ? null : SplitValue(_lines[line.Value]);
    }

    /// <summary>
    /// A missing key, or a value like 'abc' or '1.5', yields the default.
    /// </summary>
    public int GetInt(string section, string key, int defaultValue) =>
        int.TryParse(Get(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;

    /// <summary>
    /// Any non-zero integer is true; a value like 'yes' is not an integer and gives the default.
    /// </summary>
    public bool GetBool(string section, string key, bool defaultValue) =>
        GetInt(section, key, defaultValue ? 1 : 0) != 0;

    public void Set(string section, string key, string value)
    {
        // The new line is written as key=value without spaces and replaces the whole old line,
        // including its spacing.
        var line = $"{key}={value}";
        var found = FindKey(section, key);
        if (found is not null)
        {
            _lines[found.Value] = line;
            return;
        }

        var sectionIndex = FindSection(section);
        if (sectionIndex is null)
        {
            _lines.Add($"[{section}]");
            _lines.Add(line);
            return;
        }

        var at = sectionIndex.Value + 1;
        while (at < _lines.Count && !IsSectionHeader(_lines[at]))
        {
            at++;
        }
        // Stepping back over blank lines puts the new key right after the section's last content
        // line, keeping the blank separator before the next section.
        while (at > sectionIndex.Value + 1 && _lines[at - 1].Trim().Length == 0)
        {
            at--;
        }
        _lines.Insert(at, line);
    }

    public void SetInt(string section, string key, int value) =>
        Set(section, key, value.ToString(CultureInfo.InvariantCulture));

    public void SetBool(string section, string key, bool value) =>
        SetInt(section, key, value ? 1 : 0);

    public string ToText()
    {
        var text = new StringBuilder();
        foreach (var line in _lines)
        {
            text.Append(line).Append("\r\n");
        }
        return text.ToString();
    }

    public void Save(string path)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, ToText(), Utf8);
        File.Move(temp, path, overwrite: true);
    }

    private static bool IsSectionHeader(string line)
    {
        var trimmed = line.Trim();
        return trimmed.StartsWith('[') && trimmed.EndsWith(']');
    }

    private static string SectionName(string line)
    {
        var trimmed = line.Trim();
        return trimmed[1..^1].Trim();
    }

    private static string? SplitKey(string line)
    {
        var at = line.IndexOf('=', StringComparison.Ordinal);
        return at < 0 ? null : line[..at].Trim();
    }

    private static string SplitValue(string line) =>
        line[(line.IndexOf('=', StringComparison.Ordinal) + 1)..].Trim();

    private int? FindSection(string section)
    {
        var index = _lines.FindIndex(l => IsSectionHeader(l) &&
            string.Equals(SectionName(l), section, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? null : index;
    }

    private int? FindKey(string section, string key)
    {
        var sectionIndex = FindSection(section);
        if (sectionIndex is null)
        {
            return null;
        }

        for (var i = sectionIndex.Value + 1; i < _lines.Count && !IsSectionHeader(_lines[i]); i++)
        {
            if (string.Equals(SplitKey(_lines[i]), key, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return null;
    }
}
