using System.Collections.Concurrent;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;
using Welvarex.Shared.Constants;
using MailKit;
using MailKit.Search;
using Microsoft.Extensions.Logging;
using MailFolder = Welvarex.Core.Entities.MailFolder;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Envelope/header synchronization for a single folder.
///
/// Every server UID above the local high-water mark is fetched with its envelope;
/// deletions are reconciled by comparing the local UID set against the server's in a
/// single SEARCH; flags refresh on CONDSTORE `HIGHESTMODSEQ` when available, otherwise
/// in bounded chunks. A UIDVALIDITY change discards and rebuilds the folder snapshot.
/// </summary>
public sealed class FolderSyncEngine
{
    /// <summary>Initial sync is capped so opening a very large folder never tries to download it all.</summary>
    public const int InitialSyncLimit = 5_000;
    /// <summary>
    /// Used only for new messages; the flag refresh asks for Flags and UniqueId alone.
    /// </summary>
    public const MessageSummaryItems HeaderItems =
        MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate |
        MessageSummaryItems.Size | MessageSummaryItems.UniqueId | MessageSummaryItems.PreviewText |
        MessageSummaryItems.BodyStructure | MessageSummaryItems.References;

    private readonly IMessageRepository _messages;
    private readonly IFolderRepository _folders;
    private readonly ISyncStateRepository _states;
    private readonly IClock _clock;
    private readonly IEventBus _events;
    private readonly ILogger<FolderSyncEngine> _logger;

    public FolderSyncEngine(
        IMessageRepository messages, IFolderRepository folders, ISyncStateRepository states,
        IClock clock, IEventBus events, ILogger<FolderSyncEngine> logger)
    {
        _messages = messages;
        _folders = folders;
        _states = states;
        _clock = clock;
        _events = events;
        _logger = logger;
    }

    /// <summary>
    /// Folder-scoped mutex: two concurrent passes over the same folder can't both
    /// snapshot the cursor, double-count progress, or race writes.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> FolderLocks = new();

    public async Task<FolderSyncResult> SyncAsync(
        Account account, MailFolder folder, IMailFolder remote, CancellationToken cancellationToken)
    {
        // The dictionary is static, so all engine instances share one semaphore per folder id, and
        // passes over the same folder run one at a time.
        var gate = FolderLocks.GetOrAdd(folder.Id, _ => new SemaphoreSlim(1, 1));
        // A cancelled wait throws here, before the try, so Release is skipped for a slot that was
        // never taken.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SyncCoreAsync(account, folder, remote, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<FolderSyncResult> SyncCoreAsync(
        Account account, MailFolder folder, IMailFolder remote, CancellationToken ct)
    {
        // A folder that is already open is used in whatever mode it was opened with.
        if (!remote.IsOpen)
            await remote.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);

        var state = await _states.GetAsync(folder.Id, ct).ConfigureAwait(false);
        var serverValidity = remote.UidValidity;
        var reset = false;

        // A new UIDVALIDITY means old UIDs no longer name the same messages. Every local row is
        // dropped and the pass runs as a first sync: capped, and with no new-mail announcement.
        if (state is not null && state.UidValidity != serverValidity)
        {
            _logger.LogWarning("UIDVALIDITY changed for folder {Folder}; discarding local cache", folder.DisplayName);
            await _messages.DeleteByFolderAsync(folder.Id, ct).ConfigureAwait(false);
            state = null;
            reset = true;
        }

        var isInitial = state is null;
        var serverUids = (await remote.SearchAsync(SearchQuery.All, ct).ConfigureAwait(false))
            .Select(u => u.Id).ToHashSet();
        var localFlags = await _messages.GetFlagsByUidAsync(folder.Id, ct).ConfigureAwait(false);
        // With nothing stored the mark is 0, so every server UID counts as new.
        var maxLocalUid = localFlags.Count == 0 ? 0u : localFlags.Keys.Max();

        var errors = 0;

        // 1) Reconcile deletions first so counts stay truthful even on a poor connection.
        var deleted = localFlags.Keys.Where(uid => !serverUids.Contains(uid)).ToList();
        // localFlags was read before this delete and still lists these UIDs; the flag refresh
        // skips them by intersecting with serverUids.
        if (deleted.Count > 0)
            await _messages.DeleteByUidsAsync(folder.Id, deleted, ct).ConfigureAwait(false);

        // 2) New messages = server UIDs above what we already hold.
        var newUids = serverUids.Where(u => u > maxLocalUid).OrderByDescending(u => u).ToList();
        // Descending order makes the cap keep the highest UIDs, so 12,000 on the server keeps the
        // newest 5,000. Later passes fetch only above the local maximum, so they do not fetch the
        // older ones either.
        if (isInitial && newUids.Count > InitialSyncLimit)
            newUids = newUids.Take(InitialSyncLimit).ToList();

        var loaded = new List<Message>();
        // Each page of 100 is saved before the next fetch, so a cancel or failure keeps earlier
        // pages. The sync state is not saved in that case.
        // Pages go in ascending UID order, so an interrupted pass leaves only UIDs above the saved maximum.
        foreach (var page in newUids.OrderBy(u => u).Chunk(AppConstants.SyncBatchSize))
        {
            ct.ThrowIfCancellationRequested();
            var uids = page.Select(u => new UniqueId(u)).ToList();
            var summaries = await remote.FetchAsync(uids, HeaderItems, ct).ConfigureAwait(false);

            var mapped = new List<Message>(summaries.Count);
            foreach (var summary in summaries)
            {
                // One bad header is counted and skipped rather than failing the page; cancellation
                // still propagates.
                try { mapped.Add(EnvelopeMapper.Map(summary, account.Id, folder.Id)); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    errors++;
                    _logger.LogWarning("Skipped a message header in {Folder}: {Error}", folder.DisplayName, ex.GetType().Name);
                }
            }

            await _messages.SaveBatchAsync(mapped, ct).ConfigureAwait(false);
            loaded.AddRange(mapped);
            // Progress is a 0–1 fraction of the requested UIDs that mapped: 300 of 1,200 gives
            // 0.25. Skipped headers keep it below 1.
            Report(account, folder, loaded.Count, errors, newUids.Count == 0 ? null : (double)loaded.Count / newUids.Count);
        }

        // 3) Flag refresh. CONDSTORE lets us ask only for what changed; without it we
        //    re-read flags for locally-held UIDs in bounded chunks.
        var flagUpdates = await SyncFlagsAsync(folder, remote, state, localFlags, serverUids, ct).ConfigureAwait(false);

        // State is written only after all three steps succeed. Any exception leaves the previous
        // cursor, so the next pass repeats the work. UidNext is stored as 0 when the server
        // reports none.
        await _states.SaveAsync(new SyncState
        {
            FolderId = folder.Id,
            UidValidity = serverValidity,
            UidNext = remote.UidNext?.Id ?? 0,
            HighestModSeq = remote.HighestModSeq,
            LastSyncUtc = _clock.UtcNow,
        }, ct).ConfigureAwait(false);

        await _folders.RefreshCountsAsync(folder.Id, ct).ConfigureAwait(false);
        _events.Publish(new FolderChangedEvent(account.Id, folder.Id));

        // Announce only messages that appeared after the first pass — the initial sync
        // would otherwise replay the whole mailbox at the user.
        if (loaded.Count > 0 && !isInitial)
        {
            // Only unread arrivals are announced. The event is published even when notifications
            // are off; the flag passed with it carries that choice.
            var unread = loaded.Where(m => !m.IsRead).ToList();
            if (unread.Count > 0)
                _events.Publish(new NewMessagesEvent(account.Id, folder.Id, account.Email, folder.DisplayName,
                    unread, account.NotificationsEnabled && folder.NotificationsEnabled));
        }

        return new FolderSyncResult(loaded.Count, deleted.Count, flagUpdates, errors, reset);
    }

    private async Task<int> SyncFlagsAsync(
        MailFolder folder, IMailFolder remote, SyncState? state,
        IReadOnlyDictionary<uint, Welvarex.Core.Enums.MessageFlags> localFlags,
        HashSet<uint> serverUids, CancellationToken ct)
    {
        // localFlags predates this pass's fetch, so messages loaded just now are left out; their
        // flags came with the headers.
        var candidates = localFlags.Keys.Where(serverUids.Contains).OrderBy(u => u).ToList();
        if (candidates.Count == 0) return 0;

        var changes = new List<KeyValuePair<uint, Welvarex.Core.Enums.MessageFlags>>();

        // A first or reset pass has no stored mod-sequence and always takes the chunked path.
        if (state is not null && state.HighestModSeq > 0 && remote.HighestModSeq > 0 &&
            remote.Supports(FolderFeature.ModSequences))
        {
            // An unchanged HIGHESTMODSEQ means no flag has changed since the stored one.
            if (state.HighestModSeq == remote.HighestModSeq) return 0;

            // MODSEQ FETCH gives us just the changed flags, not headers.
            var uids = candidates.Select(u => new UniqueId(u)).ToList();
            var changed = await remote.FetchAsync(uids, state.HighestModSeq,
                MessageSummaryItems.Flags | MessageSummaryItems.UniqueId, ct).ConfigureAwait(false);
            Collect(changed, localFlags, changes);
        }
        else
        {
            // 1000 UIDs per fetch, so 4,500 local messages take five requests.
            foreach (var page in candidates.Chunk(1000))
            {
                var uids = page.Select(u => new UniqueId(u)).ToList();
                var changed = await remote.FetchAsync(uids,
                    MessageSummaryItems.Flags | MessageSummaryItems.UniqueId, ct).ConfigureAwait(false);
                Collect(changed, localFlags, changes);
            }
        }

        if (changes.Count > 0)
            await _messages.UpdateFlagsAsync(folder.Id, changes, ct).ConfigureAwait(false);
        return changes.Count;
    }

    private static void Collect(IEnumerable<IMessageSummary> summaries,
        IReadOnlyDictionary<uint, Welvarex.Core.Enums.MessageFlags> local,
        List<KeyValuePair<uint, Welvarex.Core.Enums.MessageFlags>> changes)
    {
        foreach (var s in summaries)
        {
            // Summaries without flags and UIDs not held locally are ignored. Only a mapped value
            // that differs from the stored one is recorded, so a change in a flag that MapFlags
            // drops counts as no change.
            if (s.Flags is null) continue;
            var uid = s.UniqueId.Id;
            var flags = EnvelopeMapper.MapFlags(s.Flags);
            if (local.TryGetValue(uid, out var old) && old != flags)
                changes.Add(new(uid, flags));
        }
    }

    private void Report(Account account, MailFolder folder, int loaded, int errors, double? percent) =>
        _events.Publish(new SyncProgressEvent(new SyncProgress(
            account.Id, account.Email, folder.FullName, loaded, errors, percent, null, true)));
}

/// <summary>What one folder pass changed — reported on and logged.</summary>
public sealed record FolderSyncResult(
    int NewMessages, int Deleted, int FlagUpdates, int Errors, bool UidValidityReset);
