/*
 * Runs a staged connection test for an FMPX account and records one result per stage in a
 * ConnectionTestReport. The stages are: open the connection, report the handshake that opening
 * already did, then log in with the password and optional one-time code. The first failing stage
 * ends the test, and a successful login leaves the refresh token in the report.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Guided connection test for FMPX accounts: reaches the host, performs the handshake
/// and checks that the login grants a usable session. Each step reports separately so
/// the wizard can say "password refused" rather than just "failed".
/// </summary>
public sealed class FmpxAccountConnectionTester : IAccountConnectionTester
{
    private readonly FmpxSessionManager _sessions;

    public FmpxAccountConnectionTester(FmpxSessionManager sessions)
    {
        _sessions = sessions;
    }

    public async Task<ConnectionTestReport> TestAsync(
        Account account, string secret, CancellationToken cancellationToken, string? oneTimeCode = null)
    {
        var report = new ConnectionTestReport();
        // The catch blocks read this to blame whichever stage was running when the exception
        // escaped.
        var step = ConnectionTestStep.Connecting;
        // Declared outside the try so the finally block can dispose it; it stays null if OpenAsync
        // throws.
        FmpxClient? client = null;
        try
        {
            client = await _sessions.OpenAsync(account.FmpxHost, account.FmpxPort, cancellationToken).ConfigureAwait(false);
            report.Steps.Add(new ConnectionTestStepResult(step, true,
                $"Connected to {account.FmpxHost}:{account.FmpxPort} over TLS."));

            step = ConnectionTestStep.Authenticating;
            // Nothing is sent here: the handshake data already arrived with OpenAsync, and an
            // empty gateway id falls back to the word "gateway".
            var gateway = string.IsNullOrEmpty(client.Hello.GatewayId) ? "gateway" : client.Hello.GatewayId;
            report.Steps.Add(new ConnectionTestStepResult(step, true, $"FMPX handshake completed ({gateway})."));

            step = ConnectionTestStep.FetchingFolders;
            var auth = await client.LoginWithPasswordAsync(account.UserName, secret, oneTimeCode, cancellationToken).ConfigureAwait(false);
            // An empty permission list counts as full access; only a non-empty list without "mail"
            // fails. An expired password is checked before recovery setup, so a list holding both
            // reports the password.
            if (auth.Permissions.Count > 0 && !auth.Permissions.Contains("mail"))
            {
                var why = auth.Permissions.Contains("password:change")
                    ? "The password has expired. Change it in webmail, then add the account again."
                    : auth.Permissions.Contains("recovery:setup")
                        ? "A recovery e-mail must be set up first. Do it in webmail, then add the account again."
                        : "The server did not grant mail access to this account.";
                report.Steps.Add(new ConnectionTestStepResult(step, false, why));
                return report;
            }
            // Without a refresh token there is no session to store, even though the password was
            // accepted.
            if (string.IsNullOrEmpty(auth.RefreshToken))
            {
                report.Steps.Add(new ConnectionTestStepResult(step, false,
                    "The server accepted the password but did not issue a session token."));
                return report;
            }

            report.Fmpx = new FmpxLoginResult(auth.RefreshToken, auth.RefreshExpiresUnix, 0);
            report.Steps.Add(new ConnectionTestStepResult(step, true,
                $"Signed in as {(string.IsNullOrEmpty(auth.Login) ? account.UserName : auth.Login)}."));
        }
        catch (FmpxRemoteException ex) when (step == ConnectionTestStep.FetchingFolders)
        {
            // An invalid code also sets RequiresOneTimeCode, so the wizard asks again, while
            // OneTimeCodeRejected tells it the last code was wrong.
            report.RequiresOneTimeCode = ex.IsTwoFactorRequired || ex.IsTwoFactorInvalid;
            report.OneTimeCodeRejected = ex.IsTwoFactorInvalid;
            report.Steps.Add(new ConnectionTestStepResult(step, false, ex.Message));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            var message = ex is WelvarexException typed
                ? typed.Message
                : FmpxConnectionErrors.Translate(ex, account.FmpxHost, account.FmpxPort);
            report.Steps.Add(new ConnectionTestStepResult(step, false, message));
        }
        finally
        {
            if (client is not null)
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
        }
        return report;
    }
}
