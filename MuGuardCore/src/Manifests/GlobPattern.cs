using System.Text.RegularExpressions;

namespace MuGuard.Core.Manifests;

/// <summary>
/// A glob like those of the builder's ignore/client-check rules: `*` does not
/// cross a slash, `**` does, `?` matches a single character, and the matching is
/// case-insensitive (the game runs on Windows).
///
/// A pattern without a slash is matched against the file name at any depth
/// (`*.log` catches `logs/a.log`); a pattern with a slash must match the whole
/// relative path.
/// </summary>
public sealed class GlobPattern
{
    private readonly Regex _regex;

    public GlobPattern(string pattern)
    {
        Pattern = pattern;
        var matchName = !pattern.Contains('/');

        var body = new System.Text.StringBuilder();
        for (var i = 0; i < pattern.Length; i++)
        {
            var character = pattern[i];
            // Two stars become ".*", crossing slashes; the index skips the second star.
            if (character == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*')
            {
                body.Append(".*");
                i++;
            }
            else if (character == '*')
            {
                body.Append("[^/]*");
            }
            else if (character == '?')
            {
                body.Append("[^/]");
            }
            else
            {
                // Every other character is escaped so dots and brackets in names match literally.
                body.Append(Regex.Escape(character.ToString()));
            }
        }

        // Without a slash the pattern may follow any folder prefix, e.g. "*.log" matches
        // "logs/a.log"; otherwise it is anchored at the start.
        var prefix = matchName ? "^(?:.*/)?" : "^";
        _regex = new Regex(
            prefix + body + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public string Pattern { get; }

    public bool IsMatch(string path) => _regex.IsMatch(path);
}
