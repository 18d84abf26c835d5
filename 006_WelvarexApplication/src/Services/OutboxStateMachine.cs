using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;

namespace Welvarex.Application.Services;

public static class OutboxStateMachine
{
    /// <summary>
    /// Sent and Cancelled are terminal. A passing failure moves Sending to RetryScheduled, which
    /// the processor picks up again when it is due. Failed and NeedsReview may go back to Sending
    /// for a retry, but an item in Sending cannot be cancelled.
    /// </summary>
    private static readonly Dictionary<OutboxState, OutboxState[]> Allowed = new()
    {
        [OutboxState.Pending] = [OutboxState.Sending, OutboxState.Cancelled],
        [OutboxState.Sending] = [OutboxState.Sent, OutboxState.RetryScheduled, OutboxState.Failed, OutboxState.NeedsReview],
        [OutboxState.RetryScheduled] = [OutboxState.Sending, OutboxState.Cancelled],
        [OutboxState.Failed] = [OutboxState.Sending, OutboxState.Cancelled],
        [OutboxState.NeedsReview] = [OutboxState.Sending, OutboxState.Cancelled],
        [OutboxState.Sent] = [],
        [OutboxState.Cancelled] = [],
    };

    /// <summary>
    /// A state absent from the table can never transition.
    /// </summary>
    public static bool CanTransition(OutboxState from, OutboxState to)
        => Allowed.TryGetValue(from, out var targets) && Array.IndexOf(targets, to) >= 0;

    public static void Transition(OutboxItem item, OutboxState to, DateTime utcNow, string? error = null)
    {
        if (!CanTransition(item.State, to))
        {
            throw new InvalidOutboxTransitionException($"Outbox item cannot move from {item.State} to {to}.");
        }

        item.State = to;
        item.UpdatedUtc = utcNow;
        // The error is overwritten on every move, so a later success clears the earlier error.
        item.LastError = error;
        if (to == OutboxState.Sending)
        {
            // Attempts counts every entry into Sending, including the first.
            item.Attempts++;
        }

        if (to == OutboxState.Sent)
        {
            item.SentUtc = utcNow;
        }
    }
}
