using System.Net.Security;
using System.Net.Sockets;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// FMPX over TLS on TCP. The server certificate is checked by the system's usual validation
/// against <c>host</c>; a certificate it does not trust fails with AuthenticationException.
/// </summary>
public sealed class TlsFmpxTransport : IFmpxTransport
{
    public async Task<Stream> OpenAsync(string host, int port, CancellationToken cancellationToken)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            // The SslStream owns the network stream, which owns the socket, so disposing the
            // returned stream closes the connection.
            var tls = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host },
                cancellationToken).ConfigureAwait(false);
            return tls;
        }
        catch
        {
            // Closing the client closes the socket under a half-open TLS stream too.
            tcp.Dispose();
            throw;
        }
    }
}
