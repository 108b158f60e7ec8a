using System.IO;
using System.Reflection;

namespace MuGuard.Launcher;

/// <summary>The launcher's settings: its update URL, the game to start, the token service,
/// the public key and the site. All are read from the assembly when it starts running, so
/// they are known before any file exists.</summary>
internal sealed record LauncherSettings(
    Uri UpdateUrl,
    string GameExecutable,
    string GameArguments,
    Uri? TokenUrl,
    string PublicKeyBase64,
    string? ServerAddress,
    int MaxGameWindows,
    Uri? SiteUrl)
{
    private const string PublicKeyResource = "public.txt";

    public static LauncherSettings Load()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // Metadata values may be null; they become empty strings so the optional keys can be
        // tested with a length check.
        var values = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(a => a.Key, a => a.Value ?? string.Empty);

        using Stream stream = assembly.GetManifestResourceStream(PublicKeyResource)
            ?? throw new InvalidOperationException("The public key is not embedded");
        using StreamReader reader = new(stream);
        // An absent or empty token URL means no token service, not an error.
        Uri? tokenUrl = values.GetValueOrDefault("MuGuardTokenUrl") is { Length: > 0 } tokenValue
            ? new Uri(tokenValue)
            : null;
        string publicKey = reader.ReadToEnd().Trim();
        // The update URL, the game executable and its arguments are required: indexing throws if
        // the build omits them.
        Uri updateUrl = new(values["MuGuardUpdateUrl"]);
        string gameExecutable = values["MuGuardGameExecutable"];
        string? serverAddress = values.GetValueOrDefault("MuGuardServerAddress") is { Length: > 0 } address
            ? address
            : null;
        // A missing or non-numeric limit falls back to 2 windows per computer.
        int maxGameWindows = int.TryParse(values.GetValueOrDefault("MuGuardMaxGameWindows"), out int max) ? max : 2;
        Uri? siteUrl = SiteUrlOf(values.GetValueOrDefault("MuGuardSiteUrl"), tokenUrl);

        return new(updateUrl, gameExecutable, values["MuGuardGameArguments"], tokenUrl, publicKey, serverAddress, maxGameWindows, siteUrl);
    }

    /// <summary>The site drawn above the panel: the one the build names, or else the root of
    /// the token service's host.</summary>
    private static Uri? SiteUrlOf(string? siteUrl, Uri? tokenUrl)
    {
        if (siteUrl is { Length: > 0 })
        {
            // A trailing slash is added so relative paths resolve under the site, not beside its
            // last segment.
            return new Uri(siteUrl.EndsWith('/') ? siteUrl : siteUrl + "/");
        }

        return tokenUrl is null ? null : new Uri(tokenUrl.GetLeftPart(UriPartial.Authority) + "/");
    }
}
