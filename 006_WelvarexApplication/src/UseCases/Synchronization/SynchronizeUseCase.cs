/*
 * Forwards sync and outbox requests to the coordinator and outbox processor, one call each. The
 * tasks are returned without awaiting, so exceptions and cancellation surface directly from the
 * underlying service.
 */
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Synchronization;

public sealed class SynchronizeUseCase
{
    private readonly ISyncCoordinator _coordinator;
    private readonly IOutboxProcessor _outbox;

    public SynchronizeUseCase(ISyncCoordinator coordinator, IOutboxProcessor outbox)
    {
        _coordinator = coordinator;
        _outbox = outbox;
    }

    public Task SyncAllAsync(CancellationToken cancellationToken)
        => _coordinator.SyncAllAsync(cancellationToken);

    public Task SyncAccountAsync(Guid accountId, CancellationToken cancellationToken = default)
        => _coordinator.SyncAccountAsync(accountId, cancellationToken);

    public Task ProcessOutboxAsync(CancellationToken cancellationToken)
        => _outbox.ProcessDueAsync(cancellationToken);
}
