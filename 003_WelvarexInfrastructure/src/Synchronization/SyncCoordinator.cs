using System.Collections.Concurrent;
using Welvarex.Application.Services;
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Imap;
using Microsoft.Extensions.Logging;
using MailKit.Security;

namespace Welvarex.Infrastructure.Synchronization;

/// <summary>
/// Decides <em>when</em> to synchronize: on startup, on a timer, when connectivity returns, and in response to demand. 
/// Synchronizing one account never waits on another and never touches the UI thread.
/// </summary>
public sealed class SyncCoordinator : ISyncCoordinator
{
    /// <summary>
    /// How often an account is fully synchronized even when IMAP IDLE is idling quietly.
    /// https://datatracker.ietf.org/doc/html/rfc2177
    /// </summary>
    private static readonly TimeSpan FullSyncInterval = TimeSpan.FromMinutes(5);

    private readonly IAccountRepository _accounts;
    private readonly IImapSyncService _imap;
    private readonly INetworkMonitor _network;
    private readonly IEventBus _events;
    private readonly ILogger<SyncCoordinator> _logger;

    // A retry never gives up - someone may sit offline for days - but each one waits a little longer than the last.
    private readonly RetryPolicy _backoff = new(int.MaxValue, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5));

    /// <summary>
    /// One per account. Cts stops only this account's loop, and Wake cuts its current wait short.
    /// </summary>
    private sealed class Runner
    {
        public required CancellationTokenSource Cts { get; init; }
        public Task Loop { get; set; } = Task.CompletedTask;

        // Released by Demand, by a connectivity change and by the periodic timer to start a cycle immediately.
        public SemaphoreSlim Wake { get; } = new(0, int.MaxValue);
    }

    /// <summary>
    /// Keyed by account id. TryAdd makes a repeated start of the same account a no-op.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Runner> _runners = new();

    public SyncCoordinator(
        IAccountRepository accounts,
        IImapSyncService imap,
        INetworkMonitor network,
        IEventBus events,
        ILogger<SyncCoordinator> logger)
    {
        _accounts = accounts;
        _imap = imap;
        _network = network;
        _events = events;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _network.AvailabilityChanged += OnNetworkChanged;

        var accounts = await _accounts.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var account in accounts)
        {
            if (account.SyncEnabled)
            {
                await StartAccountAsync(account.Id, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task StopAsync()
    {
        _network.AvailabilityChanged -= OnNetworkChanged;

        foreach (var id in _runners.Keys.ToList())
        {
            await StopAccountAsync(id).ConfigureAwait(false);
        }
    }

    public Task StartAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var runner = new Runner { Cts = new CancellationTokenSource() };
        if (!_runners.TryAdd(accountId, runner))
        {
            // Another start for this account got in first. This unused token source is never
            // handed out, so it is disposed here.
            runner.Cts.Dispose();
            return Task.CompletedTask;
        }

        // The loop owns its own token. We must NOT fall back to the caller's token here: a "start this account" call has to outlive the operation that requested it.
        runner.Loop = Task.Run(() => RunAsync(accountId, runner), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAccountAsync(Guid accountId)
    {
        // TryRemove lets only one stop cancel and dispose a given runner. The IMAP session below
        // is stopped even when no runner existed.
        if (_runners.TryRemove(accountId, out var runner))
        {
            runner.Cts.Cancel();
            try
            {
                await runner.Loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            runner.Cts.Dispose();
        }

        // Also retire the account's own service session, which lives apart from the runner loop.
        await _imap.StopAsync(accountId).ConfigureAwait(false);
    }

    public async Task SyncAllAsync(CancellationToken cancellationToken)
    {
        var accounts = await _accounts.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var account in accounts)
        {
            // One account's failure does not stop the rest. SyncAccountAsync has already published
            // its error, and cancellation still propagates.
            try
            {
                await SyncAccountAsync(account.Id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {}
        }
    }

    public async Task SyncAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        try
        {
            await _imap.SynchronizeAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Publishes both events and then rethrows, so direct callers still see the failure.
            _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Error, ex.Message));
            // The sentence names the account's own server; an account already gone keeps the raw message.
            var account = await _accounts.GetByIdAsync(accountId, CancellationToken.None).ConfigureAwait(false);
            var error = account is null ? ex.Message
                : account.Protocol == AccountProtocol.Fmpx ? Fmpx.FmpxConnectionErrors.Translate(ex, account.FmpxHost, account.FmpxPort)
                : ConnectionErrorTranslator.Translate(ex, account.ImapHost, account.ImapPort);
            _events.Publish(new SyncErrorEvent(accountId, error));
            throw;
        }
    }

    private void OnNetworkChanged(object? sender, bool online)
    {
        // Going offline does not wake runners. Each notices at its next cycle, and the status
        // events below cover the gap.
        foreach (var runner in _runners.Values)
        {
            if (online)
            {
                // Bring every account back without waiting out its timer.
                runner.Wake.Release();
            }
        }

        if (!online)
        {
            foreach (var id in _runners.Keys)
            {
                _events.Publish(new ConnectionStatusEvent(id, ConnectionStatus.Offline, "No network"));
            }
        }
    }

    private async Task RunAsync(Guid accountId, Runner runner)
    {
        var ct = runner.Cts.Token;
        // Counts consecutive failures for the backoff. It resets after a full sync and IDLE start
        // succeed, and is kept across offline waits.
        var failures = 0;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!_network.IsOnline)
                {
                    _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Offline, "No network"));

                    // Offline is rechecked every 30 seconds or on a wake, and the Offline status
                    // is published again each time.
                    await runner.Wake.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                    continue;
                }

                // A full flag reconciliation first, then the long-running IDLE session that carries pushes until it breaks.
                await _imap.SynchronizeAccountAsync(accountId, ct).ConfigureAwait(false);
                await _imap.StartIdleAsync(accountId, ct).ConfigureAwait(false);

                failures = 0;
                // After a healthy cycle the next full sync comes after FullSyncInterval, or sooner
                // when woken.
                await runner.Wake.WaitAsync(FullSyncInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only our own cancellation ends the loop. Other cancellations fall to the general
                // catch and back off like any failure.
                break;
            }
            catch (ReauthenticationRequiredException ex)
            {
                // No amount of retrying fixes a refused password. Surface it once and back off for a long time.
                _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Error, ex.Message));
                // The failure count is left unchanged. The hour-long wait still ends early on a
                // wake, such as demand or the network returning.
                _events.Publish(new SyncErrorEvent(accountId, ex.Message));

                try
                {
                    await runner.Wake.WaitAsync(TimeSpan.FromHours(1), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                failures++;
                // The delay grows with consecutive failures, bounded by the policy's 5-second and
                // 5-minute settings.
                var delay = _backoff.GetDelay(failures);

                _logger.LogWarning(
                    "Sync of account {Account} failed ({Error}: {Message}); retrying in {Delay:0}s",
                    accountId, ex.GetType().Name, ex.Message, delay.TotalSeconds);

                _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Error, ex.Message));
                _events.Publish(new SyncErrorEvent(accountId, ex.Message));

                try
                {
                    // A wake cuts the backoff short. Cancellation during the wait returns instead
                    // of looping again.
                    await runner.Wake.WaitAsync(delay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }
}
