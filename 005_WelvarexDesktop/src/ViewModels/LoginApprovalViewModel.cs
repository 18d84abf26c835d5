/*
 * Tracks one login approval request while the user allows or declines it. DecideAsync sends the
 * choice to the approval service, and Tick is polled to mark the request expired locally once its
 * time runs out. Once Outcome leaves Pending it stays fixed, and IsBusy blocks a second decision
 * while one is in flight. Changed is raised after each state change so the view can redraw.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

public sealed class LoginApprovalViewModel
{
    private readonly ILoginApprovalService _approvals;

    public LoginApprovalViewModel(ILoginApprovalService approvals, LoginApprovalRequest request)
    {
        _approvals = approvals;
        Request = request;
    }

    public event Action? Changed;

    public LoginApprovalRequest Request { get; }

    public ApprovalOutcome Outcome { get; private set; } = ApprovalOutcome.Pending;

    public bool IsBusy { get; private set; }

    public string Notice { get; private set; } = string.Empty;

    public TimeSpan Remaining
    {
        get
        {
            // This is clamped at zero so that Tick can detect expiry by comparing with
            // TimeSpan.Zero.
            TimeSpan remaining = Request.ExpiresAt - DateTimeOffset.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    public bool IsFinished => Outcome != ApprovalOutcome.Pending;

    public Task AllowAsync(CancellationToken cancellationToken = default)
    {
        return DecideAsync(approve: true, cancellationToken);
    }

    public Task DeclineAsync(CancellationToken cancellationToken = default)
    {
        return DecideAsync(approve: false, cancellationToken);
    }

    public void Tick()
    {
        // Expiry is skipped while a call is in flight, so a server reply that arrives late still
        // sets the outcome.
        if (Outcome == ApprovalOutcome.Pending && !IsBusy && Remaining == TimeSpan.Zero)
        {
            Outcome = ApprovalOutcome.Expired;
            Notice = string.Empty;
            Changed?.Invoke();
        }
    }

    private async Task DecideAsync(bool approve, CancellationToken cancellationToken)
    {
        if (IsBusy || IsFinished)
        {
            return;
        }

        IsBusy = true;
        Notice = string.Empty;
        // This is raised before the await so the view can show the busy state during the call.
        Changed?.Invoke();

        try
        {
            SecurityResult result = await _approvals
                .DecideAsync(Request.AccountId, Request.RequestId, approve, cancellationToken)
                .ConfigureAwait(true);

            if (result.IsDone)
            {
                Outcome = approve ? ApprovalOutcome.Approved : ApprovalOutcome.Declined;
            }
            else if (result.Outcome == SecurityOutcome.Expired)
            {
                Outcome = ApprovalOutcome.Expired;
            }
            else
            {
                // The outcome stays Pending, so the user can retry while the message is shown.
                Notice = result.Message;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of becoming a notice, and the finally block
            // still clears IsBusy.
            throw;
        }
        catch (Exception exception)
            when (exception is WelvarexException or IOException or System.Net.Sockets.SocketException or TimeoutException)
        {
            // Only these connection or domain failures become a notice. Any other exception
            // propagates.
            Notice = "Could not reach the server. Try again while the request is still open.";
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }
}
