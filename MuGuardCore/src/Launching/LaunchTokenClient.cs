using System.Net;

namespace MuGuard.Core.Launching;

/// <summary>
/// Asks the token service for a one-time launch token for the installed release: a POST of the
/// release as a form field, the token as the text of a success answer.
/// </summary>
public sealed class LaunchTokenClient
{
    private const string ReleaseField = "release";

    private readonly HttpClient _httpClient;
    private readonly Uri _tokenUrl;

    public LaunchTokenClient(HttpClient httpClient, Uri tokenUrl)
    {
        _httpClient = httpClient;
        _tokenUrl = tokenUrl;
    }

    /// <exception cref="LaunchTokenException">The service refused; 409 Conflict means the release is outdated.</exception>
    /// <exception cref="HttpRequestException">The service could not be reached.</exception>
    public async Task<string> RequestAsync(string release, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent([new KeyValuePair<string, string>(ReleaseField, release)]);
        using var response = await _httpClient.PostAsync(_tokenUrl, content, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new LaunchTokenException("A new version of the game is out: the game is updating…", updateRequired: true);
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new LaunchTokenException(
                $"The token service refused the start ({(int)response.StatusCode} {response.ReasonPhrase}).", updateRequired: false);
        }

        return (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
    }
}
