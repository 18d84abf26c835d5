/*
 * Runs a message search by parsing free text and filters into one repository query, then issuing
 * that same query twice: once to fetch matching messages and once to count them.
 */
using Welvarex.Application.Services;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Search;

public sealed class SearchMessagesUseCase
{
    private readonly IMessageRepository _messages;

    public SearchMessagesUseCase(IMessageRepository messages)
        => _messages = messages;

    public async Task<(IReadOnlyList<Message> Items, int Total)> ExecuteAsync(
        string? text, MessageQuery filters, CancellationToken cancellationToken = default)
    {
        var parsed = SearchQueryParser.Parse(text, filters);
        // The full-text expression is copied onto the query before both calls, so the fetch and
        // the count filter identically.
        parsed.Query.FtsExpression = parsed.FtsExpression;
        var items = await _messages.QueryAsync(parsed.Query, cancellationToken).ConfigureAwait(false);
        var total = await _messages.CountAsync(parsed.Query, cancellationToken).ConfigureAwait(false);
        return (items, total);
    }
}
