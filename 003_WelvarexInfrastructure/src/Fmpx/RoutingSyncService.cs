/*
 * Routes sync, folder sync and idle calls for an account to the FMPX or IMAP service by the
 * account's protocol, looking the account up on each call. StopAsync does no lookup and calls both
 * services.
 */
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Imap;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Dispatches synchronization to IMAP or FMPX by the account's protocol.</summary>
public sealed class RoutingSyncService : IImapSyncService
{
    private readonly IAccountRepository _accounts;
    private readonly ImapSyncService _imap;
    private readonly FmpxSyncService _fmpx;

    public RoutingSyncService(IAccountRepository accounts, ImapSyncService imap, FmpxSyncService fmpx)
    {
        _accounts = accounts;
        _imap = imap;
        _fmpx = fmpx;
    }

    private async Task<IImapSyncService> PickAsync(Guid accountId, CancellationToken ct)
    {
        var account = await _accounts.GetByIdAsync(accountId, ct).ConfigureAwait(false);
        // A missing account, where the lookup returns null, falls back to the IMAP service.
        return account?.Protocol == AccountProtocol.Fmpx ? _fmpx : _imap;
    }

    public async Task SynchronizeAccountAsync(Guid accountId, CancellationToken cancellationToken)
        => await (await PickAsync(accountId, cancellationToken).ConfigureAwait(false))
            .SynchronizeAccountAsync(accountId, cancellationToken).ConfigureAwait(false);

    public async Task SynchronizeFolderAsync(Guid accountId, string folderName, CancellationToken cancellationToken)
        => await (await PickAsync(accountId, cancellationToken).ConfigureAwait(false))
            .SynchronizeFolderAsync(accountId, folderName, cancellationToken).ConfigureAwait(false);

    public async Task StartIdleAsync(Guid accountId, CancellationToken cancellationToken)
        => await (await PickAsync(accountId, cancellationToken).ConfigureAwait(false))
            .StartIdleAsync(accountId, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Stopping needs no repository lookup, so it still reaches both services after the account
    /// record is gone. IMAP is stopped first, then FMPX.
    /// </summary>
    public async Task StopAsync(Guid accountId)
    {
        await _imap.StopAsync(accountId).ConfigureAwait(false);
        await _fmpx.StopAsync(accountId).ConfigureAwait(false);
    }
}
