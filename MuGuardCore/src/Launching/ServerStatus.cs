using System.Globalization;
using System.Net.Sockets;

namespace MuGuard.Core.Launching;

/// <summary>
/// Whether the game server takes connections: online when a TCP connection to its `host:port`
/// opens within a short time.
/// </summary>
public static class ServerStatus
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    /// <returns>False when the connection is refused, unreachable or too slow.</returns>
    /// <exception cref="OperationCanceledException">The token was cancelled.</exception>
    public static async Task<bool> IsOnlineAsync(string address, CancellationToken cancellationToken)
    {
        // The port follows the last colon, so a bracketed IPv6 host keeps its own colons.
        var at = address.LastIndexOf(':');
        var host = address[..at].Trim('[', ']');
        var port = int.Parse(address[(at + 1)..], NumberStyles.None, CultureInfo.InvariantCulture);

        using var client = new TcpClient();
        var connect = client.ConnectAsync(host, port);
        var finished = await Task.WhenAny(connect, Task.Delay(ConnectTimeout, cancellationToken)).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (finished != connect)
        {
            return false;
        }

        try
        {
            await connect.ConfigureAwait(false);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
