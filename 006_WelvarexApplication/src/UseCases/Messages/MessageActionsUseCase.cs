/*
 * Applies read, star, move and delete actions to a set of messages through the mail action
 * service, then publishes folder-change events so listeners refresh. The read and star methods
 * also update each in-memory message's Flags after the service call, so callers' objects match
 * without reloading. Events are published once per distinct account and folder pair.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Messages;

/// <summary>
/// Read/star/move/delete for a number of messages at once. Every action publishes a
/// <see cref="FolderChangedEvent"/> on behalf of the caller so that open message  lists,
/// navigation badges and the reader pane all refresh from one place.
/// </summary>
public sealed class MessageActionsUseCase
{
    private readonly IMailActionService _actions;
    private readonly IMessageRepository _messages;
    private readonly IEventBus _events;

    public MessageActionsUseCase(
        IMailActionService actions,
        IMessageRepository messages,
        IEventBus events)
    {
        _actions = actions;
        _messages = messages;
        _events = events;
    }

    public async Task SetReadAsync(
        IReadOnlyCollection<Message> messages, bool read, CancellationToken cancellationToken)
    {
        await _actions
            .SetFlagAsync(messages.Select(m => m.Id).ToList(), MessageFlags.Seen, read, cancellationToken)
            .ConfigureAwait(false);

        // Reached only when the service call returns without throwing, so a failed call leaves the
        // in-memory flags unchanged.
        foreach (var message in messages)
        {
            // Sets or clears only the Seen bit and keeps other bits such as Flagged.
            message.Flags = read
                ? message.Flags | MessageFlags.Seen
                : message.Flags & ~MessageFlags.Seen;
        }

        Notify(messages);
    }

    public async Task SetStarredAsync(
        IReadOnlyCollection<Message> messages, bool starred, CancellationToken cancellationToken)
    {
        await _actions
            .SetFlagAsync(messages.Select(m => m.Id).ToList(), MessageFlags.Flagged, starred, cancellationToken)
            .ConfigureAwait(false);

        foreach (var message in messages)
        {
            message.Flags = starred
                ? message.Flags | MessageFlags.Flagged
                : message.Flags & ~MessageFlags.Flagged;
        }

        Notify(messages);
    }

    public async Task MoveAsync(
        IReadOnlyCollection<Message> messages, Guid targetFolderId, CancellationToken cancellationToken)
    {
        await _actions
            .MoveAsync(messages.Select(m => m.Id).ToList(), targetFolderId, cancellationToken)
            .ConfigureAwait(false);

        // Notify uses each message's FolderId, which still names the source folder because the
        // in-memory messages are not updated here.
        Notify(messages);

        // Moving changes the destination folder's count as well as the source's.
        foreach (var accountId in messages.Select(m => m.AccountId).Distinct())
        {
            // One event per distinct account: messages from two accounts moved to the same target
            // produce two target events.
            _events.Publish(new FolderChangedEvent(accountId, targetFolderId));
        }
    }

    public async Task DeleteAsync(IReadOnlyCollection<Message> messages, CancellationToken cancellationToken)
    {
        await _actions.DeleteAsync(messages.Select(m => m.Id).ToList(), cancellationToken).ConfigureAwait(false);
        Notify(messages);
    }

    public async Task MarkAllReadAsync(Guid folderId, Guid accountId, CancellationToken cancellationToken)
    {
        // Only the folder id goes to the service; accountId is used just for the event.
        await _actions.MarkAllReadAsync(folderId, cancellationToken).ConfigureAwait(false);
        _events.Publish(new FolderChangedEvent(accountId, folderId));
    }

    private void Notify(IEnumerable<Message> messages)
    {
        // Grouping collapses duplicates: five messages in one folder give one event, while
        // messages spread over two folders give two.
        foreach (var group in messages.GroupBy(m => (m.AccountId, m.FolderId)))
        {
            _events.Publish(new FolderChangedEvent(group.Key.AccountId, group.Key.FolderId));
        }
    }
}
