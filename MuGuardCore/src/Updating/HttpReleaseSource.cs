using System.Net.Http;

namespace MuGuard.Core.Updating;

/// <summary>A release served over HTTP, with relative paths against the server root.</summary>
public sealed class HttpReleaseSource : IReleaseSource
{
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;

    /// <param name="httpClient">The client is shared by all the requests.</param>
    /// <param name="baseUri">Where the release lives; a trailing slash is added when it's missing.</param>
    public HttpReleaseSource(HttpClient httpClient, Uri baseUri)
    {
        _httpClient = httpClient;
        // Without the trailing slash, combining with a relative path would replace the last
        // segment of the base.
        _baseUri = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
    }

    public Task<byte[]> GetBytesAsync(string path, CancellationToken cancellationToken)
        => _httpClient.GetByteArrayAsync(new Uri(_baseUri, path), cancellationToken);

    public async Task<Stream> OpenAsync(string path, CancellationToken cancellationToken)
    {
        // Headers only, so the body is streamed to disk instead of buffered in memory.
        HttpResponseMessage response = await _httpClient.GetAsync(
            new Uri(_baseUri, path), HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            response.EnsureSuccessStatusCode();

            // On success the response is not disposed here; the returned stream holds it until the
            // caller disposes it.
            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }
}
