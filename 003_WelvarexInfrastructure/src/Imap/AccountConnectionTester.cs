/*
 * Runs a step-by-step connection check on an account's unsaved settings and returns a
 * ConnectionTestReport with one entry per step. TestAsync builds one MailCredentials from the
 * form's user name and secret. It runs the IMAP sequence first, and runs the SMTP sequence with
 * the same credentials only when IMAP fully succeeds and the account has SMTP. Each sequence owns
 * its own MailKit client and adds a success entry after every completed step. When a step throws,
 * the sequence adds one failed entry for that step, with text from ConnectionErrorTranslator.
 * Login goes through MailClientFactory.AuthenticateAsync, the same path real connections use.
 */
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Walks IMAP (connect → authenticate → list folders) and, when the account has an SMTP
/// server, SMTP (connect → authenticate), using the *unsaved* form values. Real-world
/// debugging order: a network problem (DNS/firewall/refused) must be told apart from a TLS
/// problem (wrong encryption mode) from an authentication problem (bad password/app
/// password/OAuth) - hence one report with per-step results instead of a single pass/fail.
/// </summary>
public sealed class AccountConnectionTester : IAccountConnectionTester
{
    /// <summary>Per-step timeout (the socket timeout is enforced by MailKit itself).</summary>
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(25);

    public async Task<ConnectionTestReport> TestAsync(Account account, string secret,
        CancellationToken cancellationToken, string? oneTimeCode = null)
    {
        var report = new ConnectionTestReport();
        // For OAuth2 accounts the secret is sent as an access token. Every other kind logs in with
        // the user name and password.
        var credentials = new MailCredentials(account.UserName, secret, IsOAuthToken: account.AuthKind == AuthenticationKind.OAuth2);

        // A false result means the failing step is already in the report. Returning here leaves
        // that failure as the last entry, and the report has no SMTP steps at all.
        if (!await TestImapAsync(account, credentials, report, cancellationToken).ConfigureAwait(false))
        {
            return report; // no point testing SMTP with broken IMAP credentials/host
        }

        if (account.HasSmtp)
        {
            await TestSmtpAsync(account, credentials, report, cancellationToken).ConfigureAwait(false);
        }

        return report;
    }

    private static async Task<bool> TestImapAsync(Account account, MailCredentials credentials,
        ConnectionTestReport report, CancellationToken outer)
    {
        using var client = new ImapClient { Timeout = (int)StepTimeout.TotalMilliseconds };
        // step always names the stage in progress, so the catch block can attribute the failure.
        // For example, a bad password throws inside AuthenticateAsync while step is
        // ImapAuthenticate, giving successful connect and encryption entries followed by a failed
        // ImapAuthenticate entry.
        var step = ConnectionTestStep.ImapConnect;
        try
        {
            await client.ConnectAsync(account.ImapHost, account.ImapPort,
                SecureSocketOptionsMapper.Map(account.ImapSecurity), outer).ConfigureAwait(false);
            report.Steps.Add(new ConnectionTestStepResult(ConnectionTestStep.ImapConnect, true,
                $"Connected to {account.ImapHost}:{account.ImapPort}."));

            step = ConnectionTestStep.ImapEncryption;
            // A Plain setting passes this check whatever IsSecure says, and it is recorded as a
            // success with the not-encrypted message. Only an SSL or STARTTLS setting that
            // produced an unencrypted channel fails here, before any credentials are sent.
            if (account.ImapSecurity != ConnectionSecurity.Plain && !client.IsSecure)
            {
                // MailKit only reports IsSecure when the channel is truly encrypted - a client
                // configured for TLS that is not secure would silently send the password in clear.
                report.Steps.Add(new ConnectionTestStepResult(step, false,
                    "The IMAP connection is not encrypted. Choose SSL/TLS or STARTTLS."));
                return false;
            }
            report.Steps.Add(new ConnectionTestStepResult(step, true,
                client.IsSecure ? "IMAP connection is encrypted." : "IMAP connection is NOT encrypted (local server)."));

            step = ConnectionTestStep.ImapAuthenticate;
            await MailClientFactory.AuthenticateAsync(client, credentials, outer).ConfigureAwait(false);
            report.Steps.Add(new ConnectionTestStepResult(step, true, "IMAP authentication succeeded."));

            step = ConnectionTestStep.ImapFolders;
            var names = new List<string>();
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0], cancellationToken: outer)
                .ConfigureAwait(false);
            foreach (var folder in folders)
            {
                names.Add(folder.FullName);
            }
            // Contains is an exact, case-sensitive match. If the listing omits the Inbox, the
            // Inbox is put first: a listing of Sent and Archive, with the Inbox named INBOX, gives
            // INBOX, Sent, Archive and the message Found 3 folder(s).
            if (!names.Contains(client.Inbox.FullName))
            {
                names.Insert(0, client.Inbox.FullName);
            }
            report.Folders = names;
            report.Steps.Add(new ConnectionTestStepResult(step, true, $"Found {names.Count} folder(s)."));

            // CancellationToken.None lets the QUIT finish even if the caller cancels after the
            // last step. If the disconnect throws, the catch records a failure under ImapFolders
            // and the method returns false, even though the earlier success entries remain.
            await client.DisconnectAsync(quit: true, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !outer.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when the caller's token
            // was cancelled, so a user abort propagates with no report entry. Any other exception,
            // including a cancellation not caused by that token, becomes a failed entry for the
            // current step.
            report.Steps.Add(new ConnectionTestStepResult(step, false,
                ConnectionErrorTranslator.Translate(exception, account.ImapHost, account.ImapPort)));
            return false;
        }
    }

    private static async Task TestSmtpAsync(Account account, MailCredentials credentials,
        ConnectionTestReport report, CancellationToken outer)
    {
        // This mirrors the IMAP sequence using the SMTP host, port and security. It has no folder
        // step and returns nothing, because its only result is the entries it adds to the report.
        using var client = new SmtpClient { Timeout = (int)StepTimeout.TotalMilliseconds };
        var step = ConnectionTestStep.SmtpConnect;
        try
        {
            await client.ConnectAsync(account.SmtpHost, account.SmtpPort,
                SecureSocketOptionsMapper.Map(account.SmtpSecurity), outer).ConfigureAwait(false);
            report.Steps.Add(new ConnectionTestStepResult(ConnectionTestStep.SmtpConnect, true,
                $"Connected to {account.SmtpHost}:{account.SmtpPort}."));

            step = ConnectionTestStep.SmtpEncryption;
            if (account.SmtpSecurity != ConnectionSecurity.Plain && !client.IsSecure)
            {
                report.Steps.Add(new ConnectionTestStepResult(step, false,
                    "The SMTP connection is not encrypted. Choose SSL/TLS or STARTTLS."));
                return;
            }
            report.Steps.Add(new ConnectionTestStepResult(step, true,
                client.IsSecure ? "SMTP connection is encrypted." : "SMTP connection is NOT encrypted (local server)."));

            step = ConnectionTestStep.SmtpAuthenticate;
            await MailClientFactory.AuthenticateAsync(client, credentials, outer).ConfigureAwait(false);
            report.Steps.Add(new ConnectionTestStepResult(step, true, "SMTP authentication succeeded."));

            await client.DisconnectAsync(quit: true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !outer.IsCancellationRequested)
        {
            report.Steps.Add(new ConnectionTestStepResult(step, false,
                ConnectionErrorTranslator.Translate(exception, account.SmtpHost, account.SmtpPort)));
        }
    }
}
