using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Microsoft.Extensions.Logging;

namespace Welvarex.Infrastructure.Fmpx;

public sealed partial class FmpxSyncService
{
    /// <summary>
    /// The push listener of one account. Each round synchronises, which also (re)connects the
    /// session whose pushes wake the next round; between rounds it waits for a signal (new mail, a
    /// dropped connection) or the safety poll. Failures back off by <see cref="ReconnectPolicy"/>,
    /// a run of connection resets waits a whole safety poll, and a sign-in the user has to renew
    /// waits for that sign-in (<see cref="FmpxSignal.SignedIn"/>) or the safety poll.
    /// </summary>
    private async Task PushLoopAsync(Guid accountId, SemaphoreSlim wake, CancellationToken ct)
    {
        var attempt = 0;
        var resets = 0;
        DateTime? connectedSince = null;
        while (!ct.IsCancellationRequested)
        {
            // This round covers every signal that came before it.
            while (wake.Wait(0)) { }
            try
            {
                await SynchronizeAccountAsync(accountId, ct).ConfigureAwait(false);
                connectedSince ??= _clock.UtcNow;
                await wake.WaitAsync(SafetyPoll, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A connection that stayed up for a while was healthy: the back-off starts over.
                if (connectedSince is { } since && _clock.UtcNow - since >= HealthyConnection)
                {
                    attempt = 0;
                    resets = 0;
                }
                connectedSince = null;
                attempt++;
                resets = IsConnectionReset(ex) ? resets + 1 : 0;
                var needsSignIn = ex is ReauthenticationRequiredException;
                var delay = needsSignIn || resets >= ResetsBeforeLongPause
                    ? SafetyPoll
                    : ReconnectPolicy.GetDelay(attempt);
                _logger.LogWarning("FMPX push session for {Account} failed ({Error}); next attempt in {Delay:0}s",
                    accountId, ex.GetType().Name, delay.TotalSeconds);
                if (!needsSignIn)
                    _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Reconnecting, ex.Message));
                // The signals of this failed round are spent; only one that comes later ends the wait.
                while (needsSignIn && wake.Wait(0)) { }
                if (!await DelayAsync(delay, needsSignIn ? wake : null, ct).ConfigureAwait(false))
                    break;
            }
        }
    }
}
