/*
 * Turns an exception from a connection attempt into one sentence for the user, naming the host and
 * port where that helps. Translate is a single switch expression over the exception's type, and
 * for socket errors over the error code as well. The first matching arm wins, so specific cases
 * sit above general ones.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Welvarex.Core.Exceptions;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Maps raw <c>MailKit</c>/<c>System.Net</c> exceptions to short, actionable sentences the
/// user can act on (the UI shows these verbatim).
/// </summary>
public static class ConnectionErrorTranslator
{
    /// <summary>
    /// Order matters here. The HostNotFound/NoData, ConnectionRefused and TimedOut socket arms must
    /// stay above the catch-all SocketException arm, which shows the raw code, for example
    /// NetworkUnreachable. OperationCanceledException and TimeoutException both give the
    /// did-not-respond text, so a cancellation the tester catches reads as a timeout. The app's own
    /// exceptions pass their Message through unchanged. Anything unlisted yields only the type
    /// name, for example "Unexpected error: InvalidOperationException."
    /// </summary>
    public static string Translate(Exception exception, string host, int port) => exception switch
    {
        OperationCanceledException or TimeoutException =>
            $"{host}:{port} did not respond in time. Check the address and your network connection.",
        System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.NoData } =>
            $"The server '{host}' was not found. Check the host name.",
        System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused } =>
            $"{host}:{port} refused the connection. The port or encryption setting may be wrong.",
        System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.TimedOut } =>
            $"Connecting to {host}:{port} timed out. A firewall may be blocking the port.",
        System.Net.Sockets.SocketException socket =>
            $"Network error while connecting to {host}:{port} ({socket.SocketErrorCode}).",
        SslHandshakeException =>
            $"A secure connection to '{host}' could not be established. The certificate is invalid or the encryption setting (SSL/TLS vs STARTTLS) is wrong.",
        AuthenticationException =>
            "Authentication failed. Check the username and password; some providers require an app password or OAuth sign-in.",
        ServiceNotAuthenticatedException =>
            "The server requires authentication.",
        ImapProtocolException or SmtpProtocolException =>
            $"'{host}:{port}' does not speak the expected protocol. Check the port and encryption setting.",
        SmtpCommandException { StatusCode: MailKit.Net.Smtp.SmtpStatusCode.MailboxUnavailable } =>
            "The server rejected the request: mailbox unavailable.",
        ImapCommandException imap =>
            $"The IMAP server rejected a command ({imap.Response}).",
        System.IO.IOException =>
            $"The connection to {host}:{port} was interrupted.",
        NotConfiguredException config =>
            config.Message,
        Core.Exceptions.AuthenticationFailedException auth =>
            auth.Message,
        WelvarexException feature =>
            feature.Message,
        _ => $"Unexpected error: {exception.GetType().Name}.",
    };
}
