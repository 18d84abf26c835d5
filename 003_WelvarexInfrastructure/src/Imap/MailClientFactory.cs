/*
 * Opens MailKit IMAP and SMTP clients for a saved account and logs them in. Both ConnectAsync
 * methods follow the same order: fetch credentials through AuthenticationProviderSelector, create
 * a client with a 30-second timeout, connect using the security mode from
 * SecureSocketOptionsMapper, then log in through the shared AuthenticateAsync. The connection
 * tester calls the same AuthenticateAsync.
 */
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Creates connected (and authenticated) IMAP/SMTP clients from an account. Every caller
/// owns the returned client and must dispose it; this stays the single place sockets and
/// credentials are created.
/// </summary>
public sealed class MailClientFactory : IImapClientFactory, ISmtpClientFactory
{
    /// <summary>Socket timeout: fail fast on bad hosts.</summary>
    private static readonly int TimeoutMs = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;

    private readonly AuthenticationProviderSelector _auth;

    public MailClientFactory(AuthenticationProviderSelector auth) => _auth = auth;

    public async Task<IImapClient> ConnectAsync(Account account, CancellationToken cancellationToken)
    {
        // Credentials are fetched first, so a missing stored password or an unsupported sign-in
        // kind fails before any socket is opened.
        var credentials = await _auth.GetCredentialsAsync(account, cancellationToken).ConfigureAwait(false);

        var client = new ImapClient { Timeout = TimeoutMs };
        try
        {
            await client.ConnectAsync(account.ImapHost, account.ImapPort,
                SecureSocketOptionsMapper.Map(account.ImapSecurity), cancellationToken).ConfigureAwait(false);
            await AuthenticateAsync(client, credentials, cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch
        {
            // On a connect or login failure the half-open client is disposed here, because the
            // caller never receives it. throw; rethrows the original exception with its stack.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// This is an explicit interface implementation. Both interfaces declare ConnectAsync with the
    /// same parameters, and C# cannot overload on return type alone, so this version is reachable
    /// only through ISmtpClientFactory.
    /// </summary>
    async Task<ISmtpClient> ISmtpClientFactory.ConnectAsync(Account account, CancellationToken cancellationToken)
    {
        var credentials = await _auth.GetCredentialsAsync(account, cancellationToken).ConfigureAwait(false);

        var client = new SmtpClient { Timeout = TimeoutMs };
        try
        {
            await client.ConnectAsync(account.SmtpHost, account.SmtpPort,
                SecureSocketOptionsMapper.Map(account.SmtpSecurity), cancellationToken).ConfigureAwait(false);
            await AuthenticateAsync(client, credentials, cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public static async Task AuthenticateAsync(MailKit.IMailService client, MailCredentials credentials,
        CancellationToken cancellationToken)
    {
        if (credentials.IsOAuthToken)
        {
            await client.AuthenticateAsync(new SaslMechanismOAuth2(credentials.UserName, credentials.Secret),
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Removing XOAUTH2 from the advertised mechanisms stops MailKit from choosing it for a
            // password login, which would send the password as though it were a token.
            client.AuthenticationMechanisms.Remove("XOAUTH2");
            await client.AuthenticateAsync(credentials.UserName, credentials.Secret, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}

/// <summary>Maps the app's connection security to MailKit's socket options.</summary>
public static class SecureSocketOptionsMapper
{
    /// <summary>
    /// Ssl means TLS from the first byte, and StartTls means an upgrade after a plain greeting.
    /// Anything else, including Plain, maps to None: no TLS at all, not even an opportunistic
    /// upgrade.
    /// </summary>
    public static SecureSocketOptions Map(ConnectionSecurity security) => security switch
    {
        ConnectionSecurity.Ssl => SecureSocketOptions.SslOnConnect,
        ConnectionSecurity.StartTls => SecureSocketOptions.StartTls,
        _ => SecureSocketOptions.None,
    };
}
