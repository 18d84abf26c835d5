/*
 * Synchronises IMAP mail accounts with the local store and keeps each account's INBOX watched in
 * the background. A full account sync holds a per-account semaphore while it connects, rebuilds
 * the folder list by listing the server breadth-first and merging it with stored folders, then
 * runs FolderSyncEngine over each selectable folder and records the sync time. StartIdleAsync
 * launches a per-account loop that opens INBOX, syncs it, then waits for changes with IDLE or with
 * periodic NOOP polling, reconnecting after failures with delays from ReconnectPolicy until
 * StopAsync cancels it. Connection status, progress and folder-list changes are published on the
 * event bus.
 */
using System.Collections.Concurrent;
using Welvarex.Application.Services;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;
using MailFolder = Welvarex.Core.Entities.MailFolder;
using Welvarex.Shared.Constants;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Full IMAP synchronisation engine: per-account folder lists, per-folder sync,
/// IDLE push on INBOX with keep-alive renewal, and polling fallback.
/// A per-account semaphore prevents concurrent syncs of the same account; reconnection
/// uses the RetryPolicy.
/// </summary>
public sealed class ImapSyncService : IImapSyncService
{
    /// <summary>
    /// Shared by every instance; with maxAttempts at int.MaxValue the IDLE loop keeps reconnecting
    /// until it is cancelled, taking each delay from the consecutive failure count within the 2
    /// second base and 5 minute cap.
    /// </summary>
    private static readonly RetryPolicy ReconnectPolicy = new(
        maxAttempts: int.MaxValue,
        baseDelay: TimeSpan.FromSeconds(2),
        maxDelay: TimeSpan.FromMinutes(5));

    private readonly IAccountRepository _accounts;
    private readonly IFolderRepository _folders;
    private readonly IImapClientFactory _clients;
    private readonly FolderSyncEngine _engine;
    private readonly IEventBus _events;
    private readonly IClock _clock;
    private readonly ILogger<ImapSyncService> _logger;

    /// <summary>
    /// One semaphore per account, created on first use and never removed; only
    /// SynchronizeAccountAsync takes it, so folder syncs and the IDLE loop can run alongside a full
    /// sync.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _accountLocks = new();
    /// <summary>
    /// Running IDLE loops keyed by account id; an entry stays until StopAsync removes it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IdleSession> _idleSessions = new();

    public ImapSyncService(IAccountRepository accounts,
        IFolderRepository folders,
        IImapClientFactory clients,
        FolderSyncEngine engine,
        IEventBus events,
        IClock clock,
        ILogger<ImapSyncService> logger)
    {
        _accounts = accounts;
        _folders = folders;
        _clients = clients;
        _engine = engine;
        _events = events;
        _clock = clock;
        _logger = logger;
    }

    public async Task SynchronizeAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var gate = _accountLocks.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));
        // Waited before the try block, so a cancelled wait never reaches the Release in finally.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing account throws inside the try, so the gate is still released.
            var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false)
                          ?? throw new WelvarexException("Account not found.");

            _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Connecting));
            using var client = await _clients.ConnectAsync(account, cancellationToken).ConfigureAwait(false);
            _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Connected));

            // The folder list is refreshed first so folders created on the server are synced in
            // this run and vanished ones are no longer visited.
            var folders = await RefreshFolderListAsync(account, client, cancellationToken).ConfigureAwait(false);
            var errors = 0;
            var loaded = 0;
            // Folders flagged NoSelect or NonExistent were stored with IsSelectable false and are
            // skipped here; the rest run in the order given by FolderMapper.SortKey of their role.
            foreach (var folder in folders
                         .Where(f => f.IsSelectable)
                         .OrderBy(f => FolderMapper.SortKey(f.Role)))
            {
                // Checked between folders so a cancellation stops the run before the next folder
                // starts.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var remote = await client.GetFolderAsync(folder.FullName, cancellationToken).ConfigureAwait(false);
                    var result = await _engine.SyncAsync(account, folder, remote, cancellationToken).ConfigureAwait(false);
                    loaded += result.NewMessages;
                    errors += result.Errors;
                    // Closes the folder if the engine left it open before the next folder is
                    // fetched.
                    if (remote.IsOpen)
                        await remote.CloseAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is ImapCommandException or FolderNotFoundException)
                {
                    // Only IMAP command failures and missing folders are counted and logged per
                    // folder; any other exception leaves the method, so LastSyncUtc is not saved
                    // and no progress event is sent.
                    errors++;
                    _logger.LogWarning("Folder {Folder} could not be synchronised: {Error}", folder.DisplayName, ex.GetType().Name);
                }
            }

            account.LastSyncUtc = _clock.UtcNow;
            // Saved onto a fresh read, so settings saved while this sync ran stay and an account
            // removed meanwhile is not written back.
            if (await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false) is { } current)
            {
                // Only the timestamp is copied onto the fresh copy; every other field keeps its
                // stored value.
                current.LastSyncUtc = account.LastSyncUtc;
                await _accounts.SaveAsync(current, cancellationToken).ConfigureAwait(false);
            }
            // CancellationToken.None lets the LOGOUT go out even when the caller's token has been
            // cancelled by now.
            await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false);

            // Reached only when no uncaught exception left the folder loop; carries the
            // new-message and error totals summed across all folders.
            _events.Publish(new SyncProgressEvent(new SyncProgress(accountId, account.Email, null, loaded, errors, 1.0,
                account.LastSyncUtc, false)));
            _logger.LogInformation("Account {Account} synchronised: {Loaded} new, {Errors} errors",
                account.Id, loaded, errors);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Syncs one stored folder without the account semaphore, without refreshing the folder list
    /// and without status events; a folder not stored yet is refused, and errors from the engine
    /// propagate to the caller.
    /// </summary>
    public async Task SynchronizeFolderAsync(Guid accountId, string folderName, CancellationToken cancellationToken)
    {
        var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false)
                      ?? throw new WelvarexException("Account not found.");
        var folder = await _folders.GetByNameAsync(accountId, folderName, cancellationToken).ConfigureAwait(false)
                     ?? throw new WelvarexException($"Folder '{folderName}' is not known yet; synchronise the account first.");
        using var client = await _clients.ConnectAsync(account, cancellationToken).ConfigureAwait(false);
        var remote = await client.GetFolderAsync(folder.FullName, cancellationToken).ConfigureAwait(false);
        await _engine.SyncAsync(account, folder, remote, cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false);
    }

    public Task StartIdleAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // An account that already has a loop is left alone, so repeated calls start no second
        // connection.
        if (_idleSessions.ContainsKey(accountId)) return Task.CompletedTask;
        // Linked to the caller's token, so either that token or StopAsync can end the loop.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // CancellationToken.None makes Task.Run always start the loop, which handles cancellation
        // itself.
        var loop = Task.Run(() => IdleLoopAsync(accountId, cts.Token), CancellationToken.None);
        // If another call stored a session first, this loop's token is cancelled so it ends at its
        // first check.
        if (!_idleSessions.TryAdd(accountId, new IdleSession(cts, loop))) cts.Cancel();
        return Task.CompletedTask;
    }

    public async Task StopAsync(Guid accountId)
    {
        // Removing first lets a later StartIdleAsync begin a fresh session.
        if (_idleSessions.TryRemove(accountId, out var session))
        {
            session.Cts.Cancel();
            // Waits for the loop to finish so no connection outlives the call; the token source is
            // disposed only after that, when the loop can no longer use it.
            try { await session.Loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            session.Cts.Dispose();
        }
    }

    private async Task IdleLoopAsync(Guid accountId, CancellationToken ct)
    {
        // Counts consecutive failures; it drives the backoff delay and is reset to 0 once INBOX
        // opens.
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var account = await _accounts.GetByIdAsync(accountId, ct).ConfigureAwait(false);
                // An account that has been deleted ends the loop.
                if (account is null) break;

                using var client = await _clients.ConnectAsync(account, ct).ConfigureAwait(false);
                var inboxEntity = await _folders.GetByRoleAsync(accountId, FolderRole.Inbox, ct).ConfigureAwait(false);
                // INBOX is not stored until a full account sync has run; the loop waits 5 seconds
                // and the using disposes this connection before the next attempt, without raising
                // the failure count.
                if (inboxEntity is null)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                    continue;
                }

                var inbox = client.Inbox;
                // Opened read-only; the loop only reads INBOX and listens for its change events.
                await inbox.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
                attempt = 0;
                _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Connected, "IDLE"));

                // Catches up on anything that arrived before waiting begins.
                await _engine.SyncAsync(account, inboxEntity, inbox, ct).ConfigureAwait(false);

                // Servers that do not advertise IDLE are polled instead.
                if (client.Capabilities.HasFlag(ImapCapabilities.Idle))
                    await IdleUntilDisconnectedAsync(account, inboxEntity, client, inbox, ct).ConfigureAwait(false);
                else
                    await PollUntilDisconnectedAsync(account, inboxEntity, client, inbox, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of this loop's own token stops it; an
                // OperationCanceledException from another source is handled as a failure below.
                break;
            }
            catch (Exception ex)
            {
                // Each failure in a row raises the attempt number, so the next delay comes from a
                // higher attempt.
                attempt++;
                var delay = ReconnectPolicy.GetDelay(attempt);
                _logger.LogWarning("IDLE session for {Account} lost ({Error}); reconnecting in {Delay:0}s",
                    accountId, ex.GetType().Name, delay.TotalSeconds);
                _events.Publish(new ConnectionStatusEvent(accountId, ConnectionStatus.Reconnecting, ex.Message));
                // A cancellation during the backoff wait ends the loop.
                try { await Task.Delay(delay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task IdleUntilDisconnectedAsync(Account account, MailFolder folder, IImapClient client,
        IMailFolder inbox, CancellationToken ct)
    {
        // Re-issue IDLE every few minutes (RFC 2177) so servers never drop the session.
        while (!ct.IsCancellationRequested && client.IsConnected)
        {
            // Ends one IDLE round either after IdleRenewInterval or as soon as a change event
            // fires; being linked to ct, a stop request also ends it.
            using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
            done.CancelAfter(AppConstants.IdleRenewInterval);
            var changed = false;
            // Local handler created per round; it records the change and ends IDLE so the sync can
            // run, ignoring a late event after done has been disposed.
            void OnChange(object? s, EventArgs e)
            {
                changed = true;
                try { done.Cancel(); } catch (ObjectDisposedException) { }
            }

            // Subscribed before IdleAsync so changes during the IDLE are caught, and removed in
            // finally so handlers do not pile up across rounds.
            inbox.CountChanged += OnChange;
            inbox.MessageExpunged += OnChange;
            inbox.MessageFlagsChanged += OnChange;
            try
            {
                // In MailKit's IdleAsync the first token ends IDLE normally and the second aborts
                // the command.
                await client.IdleAsync(done.Token, ct).ConfigureAwait(false);
            }
            finally
            {
                inbox.CountChanged -= OnChange;
                inbox.MessageExpunged -= OnChange;
                inbox.MessageFlagsChanged -= OnChange;
            }

            // A round that simply timed out re-issues IDLE without syncing; if the client
            // disconnects, the method returns and IdleLoopAsync reconnects at once with no
            // backoff.
            if (changed)
            {
                // Read again, so notify switches changed while this session idles count for what
                // arrives now.
                account = await _accounts.GetByIdAsync(account.Id, ct).ConfigureAwait(false) ?? account;
                // Keeps the previous copies when a fresh read finds nothing.
                folder = await _folders.GetByIdAsync(folder.Id, ct).ConfigureAwait(false) ?? folder;
                await _engine.SyncAsync(account, folder, inbox, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Fallback for servers without IDLE: every PollingInterval a NOOP is sent and INBOX is synced
    /// again with fresh account and folder records, whether or not anything changed.
    /// </summary>
    private async Task PollUntilDisconnectedAsync(Account account, MailFolder folder, IImapClient client,
        IMailFolder inbox, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && client.IsConnected)
        {
            await Task.Delay(AppConstants.PollingInterval, ct).ConfigureAwait(false);
            await client.NoOpAsync(ct).ConfigureAwait(false);
            account = await _accounts.GetByIdAsync(account.Id, ct).ConfigureAwait(false) ?? account;
            folder = await _folders.GetByIdAsync(folder.Id, ct).ConfigureAwait(false) ?? folder;
            await _engine.SyncAsync(account, folder, inbox, ct).ConfigureAwait(false);
        }
    }

    private async Task<IReadOnlyList<MailFolder>> RefreshFolderListAsync(Account account,
        IImapClient client, CancellationToken ct)
    {
        // Keyed by full name with ordinal comparison, so a folder reached by several listings is
        // enqueued and visited once.
        var remoteFolders = new Dictionary<string, IMailFolder>(StringComparer.Ordinal);
        var queue = new Queue<IMailFolder>();
        var unlisted = new List<IMailFolder>();

        foreach (var ns in client.PersonalNamespaces)
        {
            var roots = await client.GetFoldersAsync(ns, cancellationToken: ct).ConfigureAwait(false);
            foreach (var root in roots)
                if (remoteFolders.TryAdd(root.FullName, root)) queue.Enqueue(root);
        }

        // INBOX is added explicitly in case the namespace listings did not return it.
        if (remoteFolders.TryAdd(client.Inbox.FullName, client.Inbox)) queue.Enqueue(client.Inbox);

        while (queue.Count > 0)
        {
            var folder = queue.Dequeue();
            // Folders that report no children or cannot have any are not listed, saving a round
            // trip each.
            if (folder.Attributes.HasFlag(FolderAttributes.HasNoChildren) ||
                folder.Attributes.HasFlag(FolderAttributes.NoInferiors)) continue;
            IList<IMailFolder> subfolders;
            try
            {
                subfolders = await folder.GetSubfoldersAsync(cancellationToken: ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ImapCommandException or FolderNotFoundException)
            {
                // A failed listing skips only that folder's subtree; its stored folders are kept.
                unlisted.Add(folder);
                continue;
            }
            foreach (var sub in subfolders)
                if (remoteFolders.TryAdd(sub.FullName, sub)) queue.Enqueue(sub);
        }

        // ---- merge with persisted folders -------------------------------------------
        var existing = (await _folders.GetByAccountAsync(account.Id, ct).ConfigureAwait(false))
            .ToDictionary(f => f.FullName, StringComparer.Ordinal);
        var result = new List<MailFolder>();

        // Stored folders keep their identity; role, delimiter, display name and selectability are
        // recomputed from the server on every run and each folder is saved.
        foreach (var (fullName, remote) in remoteFolders)
        {
            var specialUse = MapSpecialUse(remote.Attributes);
            var role = FolderMapper.Map(fullName, remote.DirectorySeparator, specialUse);
            var folder = existing.GetValueOrDefault(fullName) ?? new MailFolder
            {
                AccountId = account.Id,
                FullName = fullName,
            };
            folder.Role = role;
            folder.Delimiter = remote.DirectorySeparator;
            folder.DisplayName = FolderMapper.DisplayName(role, fullName, remote.DirectorySeparator);
            folder.IsSelectable = !remote.Attributes.HasFlag(FolderAttributes.NoSelect) &&
                                  !remote.Attributes.HasFlag(FolderAttributes.NonExistent);
            await _folders.SaveAsync(folder, ct).ConfigureAwait(false);
            result.Add(folder);
        }

        // Folders that disappeared on the server.
        foreach (var gone in existing.Values.Where(f => !remoteFolders.ContainsKey(f.FullName) &&
                     !unlisted.Any(p => f.FullName.StartsWith(p.FullName + p.DirectorySeparator, StringComparison.Ordinal))))
            await _folders.DeleteAsync(gone.Id, ct).ConfigureAwait(false);

        // Published on every refresh, whether or not any folder changed.
        _events.Publish(new AccountsChangedEvent());
        return result;
    }

    private static FolderRole? MapSpecialUse(FolderAttributes attributes)
    {
        // RFC 6154 special-use attributes.
        if (attributes.HasFlag(FolderAttributes.Sent)) return FolderRole.Sent;
        // The first matching flag wins, so a folder flagged both Sent and Trash maps to Sent.
        if (attributes.HasFlag(FolderAttributes.Drafts)) return FolderRole.Drafts;
        if (attributes.HasFlag(FolderAttributes.Trash)) return FolderRole.Trash;
        if (attributes.HasFlag(FolderAttributes.Junk)) return FolderRole.Spam;
        // Both the Archive and the All attribute map to the Archive role.
        if (attributes.HasFlag(FolderAttributes.Archive) || attributes.HasFlag(FolderAttributes.All)) return FolderRole.Archive;
        return null;
    }

    /// <summary>
    /// Pairs an IDLE loop's task with the token source that stops it, so StopAsync can cancel,
    /// await and dispose them together.
    /// </summary>
    private sealed record IdleSession(CancellationTokenSource Cts, Task Loop);
}
