/*
 * Returns the messages matching a query along with a count for the same query, taken from two
 * repository calls made one after the other.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Messages;

public sealed class GetMessagesUseCase
{
    private readonly IMessageRepository _messages;

    public GetMessagesUseCase(IMessageRepository messages)
    {
        _messages = messages;
    }

    public async Task<(IReadOnlyList<Message> Items, int Total)> ExecuteAsync(
        MessageQuery query, CancellationToken cancellationToken)
    {
        var items = await _messages.QueryAsync(query, cancellationToken).ConfigureAwait(false);
        // The total comes from its own repository call rather than from items.Count.
        var total = await _messages.CountAsync(query, cancellationToken).ConfigureAwait(false);
        return (items, total);
    }
}
