/*
 * Lists every outbox item by handing the request straight to the outbox repository, with no
 * filtering or ordering of its own.
 */
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Messages;

public sealed class OutboxUseCases
{
    private readonly IOutboxRepository _outbox;

    public OutboxUseCases(IOutboxRepository outbox) => _outbox = outbox;

    public Task<IReadOnlyList<OutboxItem>> ListAsync(CancellationToken cancellationToken = default)
        => _outbox.GetAllAsync(cancellationToken);
}
