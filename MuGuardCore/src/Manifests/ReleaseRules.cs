namespace MuGuard.Core.Manifests;

/// <summary>
/// The builder's rules: files left out of the release, and files the client checks.
/// </summary>
public sealed class ReleaseRules
{
    private readonly IReadOnlyList<GlobPattern> _ignored;
    private readonly IReadOnlyList<GlobPattern> _clientChecked;

    public ReleaseRules(IEnumerable<string> ignoredPatterns, IEnumerable<string> clientCheckedPatterns)
    {
        _ignored = ignoredPatterns.Select(p => new GlobPattern(p)).ToList();
        _clientChecked = clientCheckedPatterns.Select(p => new GlobPattern(p)).ToList();
    }

    public bool IsIgnored(string path) => _ignored.Any(p => p.IsMatch(path));

    public bool IsClientChecked(string path) => _clientChecked.Any(p => p.IsMatch(path));
}
