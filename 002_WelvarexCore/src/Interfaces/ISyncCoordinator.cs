/*
 * Coordinates sync with a global start and stop, one-off syncs of all accounts or of a single
 * account, and per-account start and stop. StopAsync and StopAccountAsync take no
 * CancellationToken.
 */
namespace Welvarex.Core.Interfaces;

public interface ISyncCoordinator
{
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync();
    Task SyncAllAsync(CancellationToken cancellationToken);
    Task SyncAccountAsync(System.Guid accountId, CancellationToken cancellationToken);

    /// <summary>Starts syncing this account.</summary>
    Task StartAccountAsync(System.Guid accountId, CancellationToken cancellationToken);
    /// <summary>Stops syncing this account.</summary>
    Task StopAccountAsync(System.Guid accountId);
}
