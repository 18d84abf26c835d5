using System.Collections.Concurrent;
using Welvarex.Application.Services;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;
using Microsoft.Extensions.Logging;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Synchronisation over FMPX. This class maps the server's change feed onto Welvarex's
/// messages.
/// </summary>
public sealed partial class FmpxSyncService : IImapSyncService
{
    /// <summary>
    /// Each sync request asks the server for at most this many changes.
    /// </summary>
    private const uint PageSize = 100;

    private static readonly TimeSpan SafetyPoll = TimeSpan.FromMinutes(5);

    private static readonly RetryPolicy ReconnectPolicy = new(
        int.MaxValue,
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(60));

    /// <summary>A connection that lasted at least this long was healthy, not a failure.</summary>
    private static readonly TimeSpan HealthyConnection = TimeSpan.FromMinutes(1);

    private const int ResetsBeforeLongPause = 3;

    private readonly IAccountRepository _accounts;
    private readonly IFolderRepository _folders;
    private readonly IMessageRepository _messages;
    private readonly IFmpxStateRepository _state;
    private readonly FmpxSessionManager _sessions;
    private readonly IEventBus _events;
    private readonly IClock _clock;
    private readonly ILogger<FmpxSyncService> _logger;

    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _accountLocks = new();
    private readonly ConcurrentDictionary<Guid, PushSession> _pushSessions = new();

    public FmpxSyncService(
        IAccountRepository accounts,
        IFolderRepository folders,
        IMessageRepository messages,
        IFmpxStateRepository state,
        FmpxSessionManager sessions,
        IEventBus events,
        IClock clock,
        ILogger<FmpxSyncService> logger)
    {
        _accounts = accounts;
        _folders = folders;
        _messages = messages;
        _state = state;
        _sessions = sessions;
        _events = events;
        _clock = clock;
        _logger = logger;

        // A signal can arrive on any reader task; route it to the one place that knows how
        // a wakeable listener becomes a synchronisation.
        _sessions.Signal += OnSignal;
    }

    private void OnSignal(Guid accountId, FmpxSignal signal)
    {
        _logger.LogInformation("FMPX signal {Signal} for {Account}", signal, accountId);

        // A signal for an account with no push session is only logged, and nothing is woken.
        if (_pushSessions.TryGetValue(accountId, out var session))
        {
            session.Wake.Release();
        }
    }

    // ------------------------------------------------------------------ IImapSyncService

    /// <inheritdoc />
    public async Task SynchronizeAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // Runs for the same account are serialised, while different accounts can still run side by
        // side.
        var gate = _accountLocks.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false)
                ?? throw new WelvarexException("Account not found.");

            _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Connecting));
            var client = await _sessions.GetClientAsync(accountId, cancellationToken).ConfigureAwait(false);
            _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Authenticating));

            var loaded = await SyncCoreAsync(account, client, cancellationToken).ConfigureAwait(false);
            // As the IMAP sync does once connected; otherwise the account stays "Authenticating" (shown Offline).
            _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Connected));

            // This is reached only when the run completed, so a failed run keeps the previous
            // time.
            account.LastSyncUtc = _clock.UtcNow;
            // Saved onto a fresh read, as the IMAP sync does, so settings saved meanwhile stay.
            if (await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false) is { } current)
            {
                current.LastSyncUtc = account.LastSyncUtc;
                await _accounts.SaveAsync(current, cancellationToken).ConfigureAwait(false);
            }
            _events.Publish(new SyncProgressEvent(new SyncProgress(
                accountId, account.Email, null, loaded, 0, 1, account.LastSyncUtc)));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <inheritdoc />
    public Task SynchronizeFolderAsync(Guid accountId, string folderName, CancellationToken cancellationToken)
        => SynchronizeAccountAsync(accountId, cancellationToken);

    /// <inheritdoc />
    public Task StartIdleAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // A second start for an account that already listens does nothing.
        if (_pushSessions.ContainsKey(accountId))
        {
            return Task.CompletedTask;
        }

        // Detached from the caller: a listener started at sign-in must outlive the
        // command that asked for it.
        var cts = new CancellationTokenSource();
        // The count is unbounded, so every signal that arrives while the loop is busy stays
        // counted.
        var wake = new SemaphoreSlim(0, int.MaxValue);
        var loop = Task.Run(() => PushLoopAsync(accountId, wake, cts.Token), CancellationToken.None);

        // If another start won the race, the loop just launched is cancelled and the existing
        // session is kept.
        if (!_pushSessions.TryAdd(accountId, new PushSession(cts, loop, wake)))
        {
            cts.Cancel();
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(Guid accountId)
    {
        // The session is removed before it is cancelled, so a later start creates a fresh one.
        if (_pushSessions.TryRemove(accountId, out var session))
        {
            session.Cts.Cancel();
            try
            {
                // Awaited before disposing, so the loop is finished with the token source first.
                await session.Loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            session.Cts.Dispose();
        }

        // Signing an account out deselects it on the server and shuts the connection down, so
        // the socket is closed rather than lingering until its idle timeout.
        await _sessions.DisconnectAsync(accountId, deselect: true).ConfigureAwait(false);
    }

    /// <summary>
    /// What was attached at sign-in: the push loop, its cancellation and the signal that
    /// wakes it.
    /// </summary>
    private sealed record PushSession(
        CancellationTokenSource Cts,
        Task Loop,
        SemaphoreSlim Wake);

    /// <summary>
    /// A connection the server refused or dropped, seen from this end either as a
    /// SocketException carrying such a code or as an exception wrapping one, which is
    /// the shape it takes once the connection goes through an SSL stream.
    /// </summary>
    private static bool IsConnectionReset(Exception ex)
    {
        // The whole InnerException chain is walked, so a reset wrapped several layers deep still
        // counts.
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is System.Net.Sockets.SocketException se &&
                se.SocketErrorCode is System.Net.Sockets.SocketError.ConnectionReset
                    or System.Net.Sockets.SocketError.ConnectionAborted
                    or System.Net.Sockets.SocketError.ConnectionRefused)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns false on cancellation instead of throwing, so a caller can leave its loop with a
    /// plain check. A release of <paramref name="wake"/>, when given, ends the wait early.
    /// </summary>
    private static async Task<bool> DelayAsync(TimeSpan delay, SemaphoreSlim? wake, CancellationToken ct)
    {
        try
        {
            await (wake?.WaitAsync(delay, ct) ?? Task.Delay(delay, ct)).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    // ------------------------------------------------------------------ core

    /// <summary>
    /// The core synchronisation of one account.
    /// </summary>
    private async Task<int> SyncCoreAsync(Account account, FmpxClient client, CancellationToken ct)
    {
        var folders = (await _folders.GetByAccountAsync(account.Id, ct).ConfigureAwait(false))
            .ToDictionary(f => f.FullName, StringComparer.Ordinal);

        // INBOX is created up front so there is always something to select and to show.
        await EnsureFolderAsync(account, "INBOX", folders, ct).ConfigureAwait(false);

        var cursor = await _state.GetCursorAsync(account.Id, ct).ConfigureAwait(false);
        // A stored cursor of 0 marks a first load, and a first load raises no new-mail
        // notifications.
        var initial = cursor == 0;
        var resetDone = false;
        var loaded = 0;
        var touched = new HashSet<Guid>();
        var newlyLoaded = new List<Message>();

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var page = await client.SyncAsync(cursor, PageSize, ct).ConfigureAwait(false);

            if (page.ResetRequired)
            {
                // Starting again is intended exactly once; a second reset in the same run
                // means the server keeps asking, and the run stops rather than looping.
                if (resetDone)
                {
                    throw new WelvarexException("The server keeps requesting a full resynchronisation.");
                }

                resetDone = true;
                initial = true;
                // Once a reset has wiped the stored copy, cursor 0 is saved, so an interrupted run
                // starts over from the beginning.
                await WipeAsync(account, folders, ct).ConfigureAwait(false);
                cursor = 0;
                await _state.SetCursorAsync(account.Id, 0, ct).ConfigureAwait(false);
                // The messages counted so far were just wiped, so they are neither reported nor
                // notified.
                loaded = 0;
                newlyLoaded.Clear();
                continue;
            }

            var added = await ApplyAsync(account, page.Changes, folders, touched, ct)
                .ConfigureAwait(false);
            loaded += added.Count;
            newlyLoaded.AddRange(added);
            // A mailbox rebuilt on the server resends its messages, which are not new mail.
            if (page.Changes.Any(c => c.Type == FmpxChangeType.MailboxReset))
            {
                initial = true;
            }

            var advanced = page.NextCursor > cursor;
            if (advanced)
            {
                cursor = page.NextCursor;
                // The cursor is saved after every page, so a later run resumes after the last page
                // that was applied.
                await _state.SetCursorAsync(account.Id, cursor, ct).ConfigureAwait(false);
            }

            _events.Publish(new SyncProgressEvent(new SyncProgress(
                account.Id, account.Email, null, loaded, 0, Indeterminate: true)));

            // A page that does not move the cursor ends the run even when HasMore is set.
            // Otherwise the same page would be fetched forever.
            if (!page.HasMore || !advanced)
            {
                break;
            }
        }

        // One count refresh and one event per folder, rather than per message — a large
        // initial load would otherwise repaint the window thousands of times.
        foreach (var folderId in touched)
        {
            await _folders.RefreshCountsAsync(folderId, ct).ConfigureAwait(false);
            _events.Publish(new FolderChangedEvent(account.Id, folderId));
        }

        // An initial load or a reset would otherwise notify about the whole mailbox.
        if (!initial)
        {
            foreach (var group in newlyLoaded
                         .Where(m => !m.IsRead)
                         .GroupBy(m => m.FolderId))
            {
                var folder = folders.Values.FirstOrDefault(f => f.Id == group.Key);
                if (folder is not null)
                {
                    _events.Publish(new NewMessagesEvent(
                        account.Id,
                        folder.Id,
                        account.Email,
                        folder.DisplayName,
                        group.ToList(),
                        account.NotificationsEnabled && folder.NotificationsEnabled));
                }
            }
        }

        // Acknowledged only once it has all been applied, so a run that stops part way
        // through is told again about what it did not finish.
        if (loaded > 0 || cursor > 0)
        {
            try
            {
                await client.AckAsync(cursor, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // The explicit ack can race the connection ending; the changes are
                // already saved.
            }
        }

        _logger.LogInformation(
            "FMPX account {Account} synchronised: {Loaded} new, cursor {Cursor}",
            account.Id,
            loaded,
            cursor);

        return loaded;
    }

    /// <summary>
    /// Applies a page of server changes to the local store, grouped per mailbox so each
    /// mailbox is resolved once rather than once per change.
    /// </summary>
    private async Task<List<Message>> ApplyAsync(
        Account account,
        IReadOnlyList<FmpxChange> changes,
        Dictionary<string, MailFolder> folders,
        HashSet<Guid> touched,
        CancellationToken ct)
    {
        var added = new List<Message>();

        // Changes with no mailbox name are dropped. Names are grouped ordinally, so "INBOX" and
        // "Inbox" are separate folders.
        foreach (var byMailbox in changes.Where(c => !string.IsNullOrEmpty(c.Mailbox)).GroupBy(c => c.Mailbox, StringComparer.Ordinal))
        {
            var folder = await EnsureFolderAsync(account, byMailbox.Key, folders, ct).ConfigureAwait(false);
            var known = await _messages.GetFlagsByUidAsync(folder.Id, ct).ConfigureAwait(false);

            var batch = new Dictionary<uint, Message>();
            var expunged = new List<uint>();

            foreach (var change in byMailbox)
            {
                switch (change.Type)
                {
                    case FmpxChangeType.MailNew:
                        // Only UIDs from 1 to uint.MaxValue fit the local store. For example, 0 or
                        // 4294967296 are skipped.
                        if (change.Uid is > uint.MaxValue or 0)
                        {
                            _logger.LogWarning("Skipped a change with an unsupported UID in {Folder}", folder.DisplayName);
                            break;
                        }
                        var uid = (uint)change.Uid;
                        // A re-add after an expunge earlier in the same page cancels the pending
                        // delete, so the order of changes within a page matters.
                        expunged.Remove(uid);
                        // Already held: the message is not added again.
                        if (!known.ContainsKey(uid))
                        {
                            // The batch is keyed by UID, so a repeated add in one page keeps only
                            // the last version.
                            batch[uid] = ToMessage(account, folder, change, uid);
                        }
                        break;

                    case FmpxChangeType.MailExpunge:
                        if (change.Uid is > 0 and <= uint.MaxValue)
                        {
                            // An expunge also drops an add still waiting in this page's batch.
                            batch.Remove((uint)change.Uid);
                            expunged.Add((uint)change.Uid);
                        }
                        break;

                    case FmpxChangeType.MailboxReset:
                        // The mailbox was rebuilt on the server. Whatever accumulated in
                        // this run is discarded along with the stored copy.
                        batch.Clear();
                        expunged.Clear();
                        await _messages.DeleteByFolderAsync(folder.Id, ct).ConfigureAwait(false);
                        // Known UIDs are cleared, so messages the server resends after the reset
                        // are added again.
                        known = new Dictionary<uint, MessageFlags>();
                        touched.Add(folder.Id);
                        break;
                }
            }

            // Deletes are written before the batch is saved. The batch never holds an expunged
            // UID, so the two cannot conflict.
            if (expunged.Count > 0)
            {
                await _messages.DeleteByUidsAsync(folder.Id, expunged, ct).ConfigureAwait(false);
                touched.Add(folder.Id);
            }

            if (batch.Count > 0)
            {
                var messages = batch.Values.ToList();
                await _messages.SaveBatchAsync(messages, ct).ConfigureAwait(false);
                added.AddRange(messages);
                touched.Add(folder.Id);
            }
        }

        return added;
    }

    private Message ToMessage(Account account, MailFolder folder, FmpxChange change, uint uid)
    {
        EmailAddress? from = null;
        // A sender that does not parse is kept as trimmed raw text, and a blank sender becomes
        // null.
        if (EmailAddress.TryParse(change.From, out var parsed))
        {
            from = parsed;
        }
        else if (!string.IsNullOrWhiteSpace(change.From))
        {
            from = new EmailAddress(change.From.Trim());
        }

        return new Message
        {
            Id = Guid.NewGuid(),
            AccountId = account.Id,
            FolderId = folder.Id,
            Uid = uid,
            Subject = change.Subject,
            From = from,
            DateUtc = change.ReceivedUnix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(change.ReceivedUnix).UtcDateTime
                : _clock.UtcNow,
            Size = (long)Math.Min(change.Size, long.MaxValue),
            Flags = MessageFlags.None
        };
    }

    /// <summary>
    /// Returns the folder a change belongs to, creating it the first time it is seen so a
    /// message arriving in a folder nothing else knows about is still shown.
    /// </summary>
    private async Task<MailFolder> EnsureFolderAsync(
        Account account,
        string mailbox,
        Dictionary<string, MailFolder> folders,
        CancellationToken ct)
    {
        if (folders.TryGetValue(mailbox, out var existing))
        {
            return existing;
        }

        // Mailbox names from the feed are always treated as '/'-separated.
        var role = FolderMapper.Map(mailbox, '/');
        var folder = new MailFolder
        {
            AccountId = account.Id,
            FullName = mailbox,
            Role = role,
            Delimiter = '/',
            DisplayName = FolderMapper.DisplayName(role, mailbox, '/')
        };

        await _folders.SaveAsync(folder, ct).ConfigureAwait(false);
        // The folder is cached in the run's dictionary, so later pages reuse it instead of saving
        // it again.
        folders[mailbox] = folder;
        // A new folder changes the account's folder list, not just one folder's contents.
        _events.Publish(new AccountsChangedEvent());
        return folder;
    }

    /// <summary>
    /// Discards the stored copy of the account before a full resynchronisation. Folders
    /// are kept, but every message is removed so the account is rebuilt from scratch
    /// rather than showing a mixture of the old copy and the new one.
    /// </summary>
    private async Task WipeAsync(
        Account account,
        Dictionary<string, MailFolder> folders,
        CancellationToken ct)
    {
        foreach (var folder in folders.Values)
        {
            // Counts are refreshed straight away, so the window shows the emptied folders before
            // any reload arrives.
            await _messages.DeleteByFolderAsync(folder.Id, ct).ConfigureAwait(false);
            await _folders.RefreshCountsAsync(folder.Id, ct).ConfigureAwait(false);
            _events.Publish(new FolderChangedEvent(account.Id, folder.Id));
        }
    }
}
