using Welvarex.Application.Services;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Fmpx;
using Welvarex.Shared.Constants;
using Welvarex.Shared.Helpers;
using Microsoft.Extensions.Logging;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace Welvarex.Infrastructure.Synchronization;

/// <summary>
/// Sends Outbox items in order.
/// The single rule that keeps this safe: only the item that transitioned its own row from <c>Queued/Scheduled/Retrying</c>
/// to <c>Sending</c> is allowed to submit. Triggering the loop twice in a row cannot therefore cause a duplicate submit. 
/// </summary>
public sealed class OutboxProcessor : IOutboxProcessor, IDisposable
{
    private readonly IOutboxRepository _outbox;
    private readonly ISmtpSendService _smtp;
    private readonly IMailActionService _actions;
    private readonly IImapSyncService _imap;
    private readonly IFolderRepository _folders;
    private readonly INetworkMonitor _network;
    private readonly RetryPolicy _retry;
    private readonly IClock _clock;
    private readonly IAppPaths _paths;
    private readonly IEventBus _events;
    private readonly ILogger<OutboxProcessor> _logger;

    // One run at a time. Wakes delivered mid-run just mark the next poll sooner - they never start a second concurrent submit
    private readonly SemaphoreSlim _runLock = new(1, 1);
    /// <summary>
    /// Counts every release. Triggers that arrive during a pass let the next wait return at once,
    /// possibly several times. The extra passes find nothing left to claim.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public OutboxProcessor(
        IOutboxRepository outbox,
        ISmtpSendService smtp,
        IMailActionService actions,
        IImapSyncService imap,
        IFolderRepository folders,
        INetworkMonitor network,
        RetryPolicy retry,
        IClock clock,
        IAppPaths paths,
        IEventBus events,
        ILogger<OutboxProcessor> logger)
    {
        _outbox = outbox;
        _smtp = smtp;
        _actions = actions;
        _imap = imap;
        _folders = folders;
        _network = network;
        _retry = retry;
        _clock = clock;
        _paths = paths;
        _events = events;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A second start returns here, so recovery runs once and the network handler is never
        // subscribed twice.
        if (_loop is not null)
        {
            return;
        }

        // An item left in Sending from a previous run was interrupted, and may or may not have been accepted. Send it again with the same Message-ID.
        var recovered = await _outbox
            .RecoverInterruptedAsync(_clock.UtcNow, cancellationToken)
            .ConfigureAwait(false);
        if (recovered > 0)
        {
            _logger.LogWarning("{Count} outbox item(s) were interrupted mid-send and will be retried with the same Message-ID", recovered);
        }

        _network.AvailabilityChanged += OnNetworkChanged;
        _cts = new CancellationTokenSource();
        // The loop runs on its own token. The caller's token only bounds the recovery step above,
        // and recovery finishes before the first pass so recovered items are already due.
        _loop = Task.Run(() => RunAsync(_cts.Token), CancellationToken.None);
    }

    public async Task StopAsync()
    {
        // Unsubscribes before cancelling so connectivity changes stop releasing _wake during
        // shutdown.
        _network.AvailabilityChanged -= OnNetworkChanged;

        if (_cts is null || _loop is null)
        {
            return;
        }

        _cts.Cancel();
        try
        {
            await _loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        _cts.Dispose();
        _cts = null;
        _loop = null;
    }

    /// <summary>Wakes the loop so a freshly queued item sends now rather than at the next poll.</summary>
    public void Trigger() => _wake.Release();

    private void OnNetworkChanged(object? sender, bool online)
    {
        if (online)
        {
            Trigger();
        }
    }
    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ProcessDueAsync(ct).ConfigureAwait(false);

                // Sleep until something changes or the poll interval elapses, whichever is first
                await _wake.WaitAsync(AppConstants.OutboxPollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError("Outbox loop error: {Error}", ex.GetType().Name);
                try
                {
                    // The pause keeps a repeatedly failing pass from spinning the loop.
                    // Cancellation during it ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    public async Task ProcessDueAsync(CancellationToken cancellationToken)
    {
        // Returns while offline without taking the lock. Items stay due, and the online event
        // wakes the loop to send them.
        if (!_network.IsOnline)
        {
            return;
        }

        await _runLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // At most 20 items per pass. Any remainder waits for the next wake or poll interval.
            var due = await _outbox.GetDueAsync(_clock.UtcNow, limit: 20, cancellationToken)
                .ConfigureAwait(false);

            foreach (var item in due)
            {
                // Checked between items so a stop never begins a new submit. Items are sent one
                // after another, never in parallel.
                cancellationToken.ThrowIfCancellationRequested();
                await SendOneAsync(item.Id, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _runLock.Release();
        }
    }

    private async Task SendOneAsync(Guid id, CancellationToken ct)
    {
        // Claim the row before doing anything. If another trigger raced us and won, there is nothing for us to do
        if (!await _outbox.TryClaimAsync(id, _clock.UtcNow, ct).ConfigureAwait(false))
        {
            return;
        }

        // The row was claimed but could not be read back. Nothing is sent.
        var item = await _outbox.GetAsync(id, ct).ConfigureAwait(false);
        if (item is null)
        {
            return;
        }

        _events.Publish(new OutboxChangedEvent(item.Id, OutboxState.Sending));

        try
        {
            await _smtp.SendAsync(item.Payload, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutting down mid-send: the row stays in Sending so the next start re-sends it with the same Message-ID
            throw;
        }
        catch (Exception ex)
        {
            // A cancellation not caused by our token, such as a timeout, lands here. IsPermanent
            // returns false for it, so it is retried.
            await HandleFailureAsync(item, ex, ct).ConfigureAwait(false);
            return;
        }

        // The server has accepted the message. From here on everything is best-effort - a failure to tidy up must never turn a delivered message into a reported failure. 
        OutboxStateMachine.Transition(item, OutboxState.Succeeded, _clock.UtcNow);
        await _outbox.UpdateAsync(item, ct).ConfigureAwait(false);
        _events.Publish(new OutboxChangedEvent(item.Id, OutboxState.Succeeded));

        _events.Publish(new ToastRequestedEvent(
            ToastKind.Success,
            "Message sent",
            item.Payload.Subject.Length == 0 ? "(no subject)" : item.Payload.Subject));

        await AfterSentAsync(item, ct).ConfigureAwait(false);
    }

    private async Task HandleFailureAsync(OutboxItem item, Exception ex, CancellationToken ct)
    {
        var permanent = IsPermanent(ex);
        // The same redacted text is stored on the row, published and shown in the error toast.
        // Logs carry only the type name.
        var error = LogRedactor.Redact(ex.GetType().Name + ": " + ex.Message);
        var now = _clock.UtcNow;

        if (_retry.ShouldRetry(item.Attempts, permanent))
        {
            OutboxStateMachine.Transition(item, OutboxState.Retrying, now, error);
            // Set after the transition, so the delay counts from the moment of this failure.
            item.NextAttemptUtc = now + _retry.GetDelay(item.Attempts);
            _logger.LogWarning("Send attempt {Attempt} failed ({Error}); retry at {Next:u}",
                item.Attempts, ex.GetType().Name, item.NextAttemptUtc);
        }
        else
        {
            OutboxStateMachine.Transition(item, OutboxState.Failed, now, error);
            _logger.LogError("Send failed permanently after {Attempts} attempt(s): {Error}",
                item.Attempts, ex.GetType().Name);

            _events.Publish(new ToastRequestedEvent(ToastKind.Error, "Message could not be sent", error));
        }

        await _outbox.UpdateAsync(item, ct).ConfigureAwait(false);
        _events.Publish(new OutboxChangedEvent(item.Id, item.State, error));
    }

    /// <summary>
    /// Does the error mean "will never work, do not retry"?
    /// Anything we are unsure of is treated as recoverable: a message that eventually sends beats one that is abandoned.
    /// </summary>
    public static bool IsPermanent(Exception ex) => ex switch
    {
        // Wrong password or a refused certificate. There is nothing to wait for
        AuthenticationException => true,

        // A 5xx from the server is a verdict, not a network problem
        SmtpCommandException smtp => (int)smtp.StatusCode >= 500,

        NotConfiguredException => true,
        SendingNotAvailableException => true,
        FmpxRemoteException r => !r.IsTryLater && r.Code is not (FmpxErrorCode.Unspecified or FmpxErrorCode.RateLimited or FmpxErrorCode.InternalServerError or FmpxErrorCode.ServiceUnavailable),
        WelvarexException f => f.InnerException is null, // our own verdict, not a wrapped transport error
        _ => false
    };

    private async Task AfterSentAsync(OutboxItem item, CancellationToken ct)
    {
        try
        {
            // A replied-to message is now marked as answered
            if (item.Payload.SourceMessageId is { } source &&
                item.Payload.Kind is ComposeKind.Reply or ComposeKind.ReplyAll)
            {
                // Only replies flag their source. Forwards and new messages leave it untouched.
                await _actions
                    .SetFlagAsync([source], MessageFlags.Answered, true, ct)
                    .ConfigureAwait(false);
            }

            // Pull the Sent folder so the copy we appended shows up with its real UID rather than as a duplicate.
            var sent = await _folders
                .GetByRoleAsync(item.AccountId, FolderRole.Sent, ct)
                .ConfigureAwait(false);
            // An account with no Sent role skips the refresh.
            if (sent is not null)
            {
                await _imap
                    .SynchronizeFolderAsync(item.AccountId, sent.FullName, ct)
                    .ConfigureAwait(false);
            }

            // The staged attachments are no longer needed
            var staging = Path.Combine(_paths.OutboxStagingDirectory, item.Payload.Id.ToString("N"));
            // Directory.Delete throws on a missing directory, and a message without attachments
            // may have none.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here, so shutdown still propagates. Everything else is
            // logged only at debug level.
            _logger.LogDebug("Post-send housekeeping skipped: {Error}", ex.GetType().Name);
        }
    }

    public void Dispose()
    {
        // Only the semaphores are released here. The loop itself is stopped by StopAsync.
        _runLock.Dispose();
        _wake.Dispose();
    }
}
