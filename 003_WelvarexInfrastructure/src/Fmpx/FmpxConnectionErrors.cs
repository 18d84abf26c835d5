/*
 * Converts an exception raised while reaching an FMPX server into one user-facing sentence that
 * names the host, and the port where useful. Failures it does not recognise are handed to the
 * shared connection-error translator.
 */
using System.Security.Authentication;
using Welvarex.Core.Exceptions;
using Welvarex.Infrastructure.Imap;

namespace Welvarex.Infrastructure.Fmpx;

// Turns a failure while reaching an FMPX server into one plain sentence.
public static class FmpxConnectionErrors
{
    /// <summary>
    /// Switch arms are checked in order, so only exceptions matching none of the three typed arms
    /// reach the fallback; for example, an IOException goes to ConnectionErrorTranslator.
    /// </summary>
    public static string Translate(Exception exception, string host, int port) => exception switch
    {
        AuthenticationException =>
            $"A secure connection to '{host}' could not be established. The server certificate is not trusted.",
        FmpxProtocolException or ProtoFormatException =>
            $"'{host}:{port}' did not answer like an FMPX server.",
        TimeoutException =>
            $"{host}:{port} did not respond in time. Check the address and your network connection.",
        _ => ConnectionErrorTranslator.Translate(exception, host, port),
    };
}
