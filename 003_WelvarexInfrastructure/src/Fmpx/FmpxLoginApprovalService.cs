/*
 * Carries the server's sign-in approval requests for one account to the app: pushes raised by the
 * session manager are re-published on the event bus, ListAsync fetches the pending list, and
 * DecideAsync sends an allow or decline answer. Both paths drop requests without an id, and each
 * kept request becomes a LoginApprovalRequest through Map, stamped with the account's email.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Fmpx;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// FMPX implementation of <see cref="ILoginApprovalService"/>.
///
/// Pushed sign-in approval requests are re-published on the event bus as a
/// <see cref="LoginApprovalRequestedEvent"/>. <see cref="ListAsync"/> returns the
/// pending requests from the server, newest first.
/// </summary>
public sealed class FmpxLoginApprovalService : ILoginApprovalService
{
    private readonly IAccountRepository _accounts;
    private readonly FmpxSessionManager _sessions;
    private readonly IEventBus _events;

    public FmpxLoginApprovalService(IAccountRepository accounts, FmpxSessionManager sessions, IEventBus events)
    {
        _accounts = accounts;
        _sessions = sessions;
        _events = events;

        // The session manager raises this for each pushed request; forward to UI.
        _sessions.LoginApprovalRequested += OnPush;
    }

    private void OnPush(Guid accountId, FmpxLoginApproval approval)
    {
        // Best effort, off the thread that raised the event.
        _ = Task.Run(async () =>
        {
            try
            {
                // A push needs a request id and a known account before anything is published;
                // nobody awaits this task, so every exception is swallowed here.
                if (string.IsNullOrEmpty(approval.RequestId)) return;
                var account = await _accounts.GetByIdAsync(accountId, CancellationToken.None).ConfigureAwait(false);
                if (account is not null)
                    _events.Publish(new LoginApprovalRequestedEvent(Map(accountId, account.Email, approval)));
            }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Unknown accounts fail before the server is contacted. Sorting uses the raw CreatedUnix, so
    /// items sent with 0 land last even though Map dates them now.
    /// </summary>
    public async Task<IReadOnlyList<LoginApprovalRequest>> ListAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("Account not found.");
        var client = await _sessions.GetClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        var items = await client.ListLoginApprovalsAsync(cancellationToken).ConfigureAwait(false);
        return items
            .Where(i => !string.IsNullOrEmpty(i.RequestId))
            .OrderByDescending(i => i.CreatedUnix)
            .Select(i => Map(accountId, account.Email, i))
            .ToList();
    }

    /// <summary>
    /// Errors outside the two filters reach the caller, including a failed client lookup. A reply
    /// with Ok false goes through Refused, the same way the filtered errors do.
    /// </summary>
    public async Task<SecurityResult> DecideAsync(Guid accountId, string requestId, bool approve, CancellationToken cancellationToken)
    {
        var client = await _sessions.GetClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        try
        {
            var decided = await client.DecideLoginApprovalAsync(requestId, approve, cancellationToken).ConfigureAwait(false);
            return decided.Ok
                ? SecurityResult.Done(approve ? "The sign-in was allowed." : "The sign-in was declined.")
                : Refused(decided.Reason);
        }
        catch (FmpxRemoteException ex) when (ex.Reason is "not_found" or "already_decided" || ex.Code == FmpxErrorCode.NotFound)
        {
            // Another device answered first, or the request expired.
            return Refused(ex.Reason);
        }
        catch (FmpxRemoteException ex) when (ex.Code == FmpxErrorCode.PermissionDenied)
        {
            // The first filter is checked first, so a PermissionDenied error with reason not_found
            // gets the expired message instead of this one.
            return new SecurityResult(SecurityOutcome.Refused, "This session is not allowed to confirm sign-ins.");
        }
    }

    /// <summary>
    /// Answered and expired requests give TryAgain. Other reasons give Refused with underscores
    /// turned into spaces, so some_reason reads as "some reason".
    /// </summary>
    private static SecurityResult Refused(string reason) => reason switch
    {
        "already_decided" => new SecurityResult(SecurityOutcome.TryAgain, "This sign-in request was already answered."),
        "not_found" or "" => new SecurityResult(SecurityOutcome.TryAgain, "This sign-in request has expired."),
        _ => new SecurityResult(SecurityOutcome.Refused, $"The server refused the request: {reason.Replace('_', ' ')}.")
    };

    /// <summary>
    /// Missing times (0 or less) become now for the creation time and now plus two minutes for the
    /// expiry.
    /// </summary>
    private static LoginApprovalRequest Map(Guid accountId, string email, FmpxLoginApproval a) => new(
        accountId,
        email,
        a.RequestId,
        a.Code,
        a.Ip,
        a.DeviceName,
        a.Platform,
        a.CreatedUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(a.CreatedUnix) : DateTimeOffset.UtcNow,
        a.ExpiresUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(a.ExpiresUnix) : DateTimeOffset.UtcNow.AddMinutes(2));
}
