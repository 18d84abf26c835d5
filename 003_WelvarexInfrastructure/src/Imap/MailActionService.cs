/*
 * Applies mail actions (flag changes, moves, deletes, mark-all-read) to the local repositories
 * and, for accounts whose protocol is not FMPX, replays them on the IMAP server. Each public
 * method resolves ids through LoadAsync, writes or removes local rows, and then refreshes the
 * counts of the affected folders. ForEachFolderAsync groups messages by account and then by
 * folder, opens one connection per account, and hands each opened folder and its UIDs to a
 * callback. Flag changes and mark-all-read update the local store first and keep that change if
 * the server fails. Moves call the server before removing local rows, so a server failure
 * propagates and leaves the local rows in place.
 */
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Logging;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Performs actions on messages (move, delete, flag changes), replicating them
/// onto the source IMAP folder for IMAP accounts. FMPX accounts apply actions
/// to the local store only.
/// </summary>
public sealed class MailActionService : IMailActionService
{
    private readonly IMessageRepository _messages;
    private readonly IFolderRepository _folders;
    private readonly IAccountRepository _accounts;
    private readonly IImapClientFactory _clients;
    private readonly IImapSyncService _sync;
    private readonly ILogger<MailActionService> _logger;

    /// <summary>
    /// Stores the dependencies as given, with no null checks.
    /// </summary>
    public MailActionService(
        IMessageRepository messages,
        IFolderRepository folders,
        IAccountRepository accounts,
        IImapClientFactory clients,
        IImapSyncService sync,
        ILogger<MailActionService> logger)
    {
        _messages = messages;
        _folders = folders;
        _accounts = accounts;
        _clients = clients;
        _sync = sync;
        _logger = logger;
    }

    public async Task SetFlagAsync(IReadOnlyCollection<Guid> messageIds, Core.Enums.MessageFlags flag, bool set, CancellationToken cancellationToken)
    {
        var loaded = await LoadAsync(messageIds, cancellationToken).ConfigureAwait(false);
        foreach (var message in loaded)
        {
            // Adds or clears only the bits in flag and leaves the rest as they are; clearing one
            // of two stored bits leaves the other, and setting a bit that is already present
            // changes nothing.
            var newFlags = set ? message.Flags | flag : message.Flags & ~flag;
            await _messages.SetFlagsAsync(message.Id, newFlags, cancellationToken).ConfigureAwait(false);
        }

        // Counts are refreshed once per distinct folder, and only after every flag write has
        // finished.
        foreach (var folderId in loaded.Select(m => m.FolderId).Distinct())
        {
            await _folders.RefreshCountsAsync(folderId, cancellationToken).ConfigureAwait(false);
        }

        // Any server error other than cancellation is logged by exception type only, and the local
        // change stays. A cancellation still propagates, but only after the local writes are done.
        try
        {
            await ForEachFolderAsync(loaded, async (_, remote, uids) =>
            {
                var kit = EnvelopeMapper.ToKit(flag);
                if (set)
                {
                    // The true argument asks for a silent store, so the server does not send back
                    // the updated flags.
                    await remote.AddFlagsAsync(uids, kit, true, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await remote.RemoveFlagsAsync(uids, kit, true, cancellationToken).ConfigureAwait(false);
                }
            }, FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Flag change kept locally; server update failed: {Error}", ex.GetType().Name);
        }
    }

    public async Task MoveAsync(IReadOnlyCollection<Guid> messageIds, Guid targetFolderId, CancellationToken cancellationToken)
    {
        // Messages already in the target folder are dropped, so a move into the same folder does
        // nothing. If every message is dropped, the method returns before the target lookup, so a
        // missing target raises no error in that case.
        var loaded = (await LoadAsync(messageIds, cancellationToken).ConfigureAwait(false))
            .Where(m => m.FolderId != targetFolderId)
            .ToList();
        if (loaded.Count == 0)
        {
            return;
        }

        // A missing target throws before any server or local change is made.
        var target = await _folders.GetByIdAsync(targetFolderId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("Target folder not found.");

        // A single FMPX message rejects the whole batch before anything is changed. An account
        // that cannot be found is not rejected here; ForEachFolderAsync skips it, and its local
        // rows are still deleted below.
        foreach (var accountId in loaded.Select(m => m.AccountId).Distinct())
        {
            var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false);
            if (account is not null && account.Protocol == Core.Enums.AccountProtocol.Fmpx)
            {
                throw new OperationNotSupportedException("Moving messages is not available for FMPX accounts.");
            }
        }

        await ForEachFolderAsync(loaded, async (client, remote, uids) =>
        {
            // The destination is looked up by its full name on the connection of each source
            // account.
            var dest = await client.GetFolderAsync(target.FullName, cancellationToken).ConfigureAwait(false);
            await remote.MoveToAsync(uids, dest, cancellationToken).ConfigureAwait(false);
        }, FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);

        foreach (var message in loaded)
        {
            // Local rows are deleted rather than reassigned, so moved messages reappear in the
            // target only when that folder is synchronized again.
            await _messages.DeleteAsync(message.Id, cancellationToken).ConfigureAwait(false);
        }

        foreach (var folderId in loaded.Select(m => m.FolderId).Distinct())
        {
            await _folders.RefreshCountsAsync(folderId, cancellationToken).ConfigureAwait(false);
        }

        // Reconcile the destination folder.
        _ = Task.Run(async () =>
        {
            try
            {
                // This runs without being awaited and with CancellationToken.None, so the caller's
                // cancellation does not stop it. Every exception, including cancellation, is
                // logged at debug level only.
                await _sync.SynchronizeFolderAsync(target.AccountId, target.FullName, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Post-move sync skipped: {Error}", ex.GetType().Name);
            }
        }, CancellationToken.None);
    }

    public async Task DeleteAsync(IReadOnlyCollection<Guid> messageIds, CancellationToken cancellationToken)
    {
        var loaded = await LoadAsync(messageIds, cancellationToken).ConfigureAwait(false);

        foreach (var group in loaded.GroupBy(m => m.AccountId))
        {
            var account = await _accounts.GetByIdAsync(group.Key, cancellationToken).ConfigureAwait(false);
            // FMPX messages are only removed locally; no trash folder is involved.
            if (account is not null && account.Protocol == Core.Enums.AccountProtocol.Fmpx)
            {
                foreach (var message in group)
                {
                    await _messages.DeleteAsync(message.Id, cancellationToken).ConfigureAwait(false);
                }

                foreach (var folderId in group.Select(m => m.FolderId).Distinct())
                {
                    await _folders.RefreshCountsAsync(folderId, cancellationToken).ConfigureAwait(false);
                }

                continue;
            }

            var trash = await _folders.GetByRoleAsync(group.Key, FolderRole.Trash, cancellationToken).ConfigureAwait(false);
            // With no trash folder, every message in the group is deleted for good; otherwise only
            // messages already in trash are. For example, two messages in the inbox and one in
            // trash produce two moves and one permanent delete.
            var permanent = group.Where(m => trash is null || m.FolderId == trash.Id).ToList();
            var toMove = group.Except(permanent).Select(m => m.Id).ToList();

            if (toMove.Count > 0 && trash is not null)
            {
                // MoveAsync loads these ids again by itself. A server failure there propagates and
                // stops the groups that have not been handled yet.
                await MoveAsync(toMove, trash.Id, cancellationToken).ConfigureAwait(false);
            }

            if (permanent.Count > 0)
            {
                await ForEachFolderAsync(permanent, async (_, remote, uids) =>
                {
                    // The same UIDs are flagged as deleted and then expunged.
                    await remote.AddFlagsAsync(uids, MailKit.MessageFlags.Deleted, true, cancellationToken).ConfigureAwait(false);
                    await remote.ExpungeAsync(uids, cancellationToken).ConfigureAwait(false);
                }, FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);

                // Local rows are removed only after the server calls have returned without error.
                foreach (var message in permanent)
                {
                    await _messages.DeleteAsync(message.Id, cancellationToken).ConfigureAwait(false);
                }

                foreach (var folderId in permanent.Select(m => m.FolderId).Distinct())
                {
                    await _folders.RefreshCountsAsync(folderId, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    public async Task MarkAllReadAsync(Guid folderId, CancellationToken cancellationToken)
    {
        // The local update always runs, for FMPX accounts as well, before any server work.
        await _messages.MarkAllReadAsync(folderId, cancellationToken).ConfigureAwait(false);
        await _folders.RefreshCountsAsync(folderId, cancellationToken).ConfigureAwait(false);

        var folder = await _folders.GetByIdAsync(folderId, cancellationToken).ConfigureAwait(false);
        var account = folder is null ? null : await _accounts.GetByIdAsync(folder.AccountId, cancellationToken).ConfigureAwait(false);
        // A missing folder, a missing account or an FMPX account ends the call after the local
        // change.
        if (folder is null || account is null || account.Protocol == Core.Enums.AccountProtocol.Fmpx)
        {
            return;
        }

        try
        {
            using var client = await _clients.ConnectAsync(account, cancellationToken).ConfigureAwait(false);
            var remote = await client.GetFolderAsync(folder.FullName, cancellationToken).ConfigureAwait(false);
            await remote.OpenAsync(FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);
            // The server search covers every unseen message in the remote folder, including
            // messages the local store may not hold.
            var unseen = await remote.SearchAsync(SearchQuery.NotSeen, cancellationToken).ConfigureAwait(false);
            if (unseen.Count > 0)
            {
                await remote.AddFlagsAsync(unseen, MailKit.MessageFlags.Seen, true, cancellationToken).ConfigureAwait(false);
            }

            // Uses CancellationToken.None so that a cancelled caller token does not block a clean
            // logout. If an earlier step throws, the using statement disposes the client without
            // this call.
            await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Mark-all-read kept locally; server update failed: {Error}", ex.GetType().Name);
        }
    }

    /// <summary>Loads messages by id, skipping ones that no longer exist.</summary>
    private async Task<List<Message>> LoadAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // Keeps the order of the ids. Duplicate ids produce duplicate entries, and ids that no
        // longer resolve are dropped without notice.
        var result = new List<Message>(ids.Count);
        foreach (var id in ids)
        {
            var message = await _messages.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (message is not null)
            {
                result.Add(message);
            }
        }

        return result;
    }

    /// <summary>Runs an action against the IMAP folder containing each group of messages.</summary>
    private async Task ForEachFolderAsync(IReadOnlyCollection<Message> messages, Func<IImapClient, IMailFolder, IList<UniqueId>, Task> action, FolderAccess access, CancellationToken ct)
    {
        // Opens one connection per account and reuses it for all of that account's folders.
        foreach (var byAccount in messages.GroupBy(m => m.AccountId))
        {
            var account = await _accounts.GetByIdAsync(byAccount.Key, ct).ConfigureAwait(false);
            // Accounts that cannot be found and FMPX accounts are skipped, so their messages are
            // not touched on any server.
            if (account is null || account.Protocol == Core.Enums.AccountProtocol.Fmpx)
            {
                continue;
            }

            using var client = await _clients.ConnectAsync(account, ct).ConfigureAwait(false);
            foreach (var byFolder in byAccount.GroupBy(m => m.FolderId))
            {
                var folder = await _folders.GetByIdAsync(byFolder.Key, ct).ConfigureAwait(false);
                // Messages whose folder row is missing are skipped without an error.
                if (folder is null)
                {
                    continue;
                }

                var remote = await client.GetFolderAsync(folder.FullName, ct).ConfigureAwait(false);
                // Each folder is opened with the access the caller asks for; every caller here
                // passes ReadWrite, which the flag, move and expunge calls need.
                await remote.OpenAsync(access, ct).ConfigureAwait(false);
                var uids = byFolder.Select(m => new UniqueId(m.Uid)).ToList();
                await action(client, remote, uids).ConfigureAwait(false);
                // Closing without an expunge keeps messages that carry a deleted flag; DeleteAsync
                // expunges its UIDs itself.
                await remote.CloseAsync(expunge: false, ct).ConfigureAwait(false);
            }

            await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
