using System.Net;
using System.Net.Sockets;
using System.Text;
using MuGuard.Core.Launching;

namespace MuGuard.Core.Tests;

public class LaunchingTests
{
    [Fact]
    public async Task AServerThatListensIsOnlineAndAClosedPortIsNot()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        Assert.True(await ServerStatus.IsOnlineAsync($"127.0.0.1:{port}", CancellationToken.None));
        listener.Stop();
        Assert.False(await ServerStatus.IsOnlineAsync($"127.0.0.1:{port}", CancellationToken.None));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ServerStatus.IsOnlineAsync("127.0.0.1:" + port, cancelled.Token));
    }

    [Fact]
    public async Task ATokenComesBackForTheCurrentReleaseAndAnOutdatedOneAsksForAnUpdate()
    {
        using var service = new TokenService("2026.05.1");
        using var http = new HttpClient();
        var client = new LaunchTokenClient(http, service.Url);

        Assert.Equal("token-for-2026.05.1", await client.RequestAsync("2026.05.1", CancellationToken.None));
        var outdated = await Assert.ThrowsAsync<LaunchTokenException>(() => client.RequestAsync("2026.04.9", CancellationToken.None));
        Assert.True(outdated.UpdateRequired);
        var refused = await Assert.ThrowsAsync<LaunchTokenException>(() => client.RequestAsync("", CancellationToken.None));
        Assert.False(refused.UpdateRequired);
    }

    /// <summary>A token service on loopback: 409 for another release, 403 for none.</summary>
    private sealed class TokenService : IDisposable
    {
        private readonly HttpListener _listener = new();

        public TokenService(string current)
        {
            var port = FreePort();
            Url = new Uri($"http://127.0.0.1:{port}/token");
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var form = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var release = Uri.UnescapeDataString(form.Substring(form.IndexOf('=') + 1));
                    context.Response.StatusCode = release.Length == 0 ? 403 : release == current ? 200 : 409;
                    var body = Encoding.UTF8.GetBytes("token-for-" + release + "\n");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public Uri Url { get; }

        public void Dispose() => _listener.Close();

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
