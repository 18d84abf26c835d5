using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Imap;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Dispatches body and attachment downloads to IMAP or FMPX by the message's account.</summary>
public sealed class RoutingBodyService : IMessageBodyService
{
    private readonly IAccountRepository _accounts;
    private readonly IMessageRepository _messages;
    private readonly IMessageBodyRepository _bodies;
    private readonly MessageBodyService _imap;
    private readonly FmpxMessageBodyService _fmpx;

    public RoutingBodyService(IAccountRepository accounts, IMessageRepository messages, IMessageBodyRepository bodies,
        MessageBodyService imap, FmpxMessageBodyService fmpx)
    {
        _accounts = accounts;
        _messages = messages;
        _bodies = bodies;
        _imap = imap;
        _fmpx = fmpx;
    }

    /// <summary>
    /// A message (or account) that no longer exists is routed to IMAP, whose own lookups then
    /// report it missing.
    /// </summary>
    private async Task<IMessageBodyService> PickAsync(Guid? messageId, CancellationToken ct)
    {
        var message = messageId is { } id ? await _messages.GetByIdAsync(id, ct).ConfigureAwait(false) : null;
        var account = message is null ? null : await _accounts.GetByIdAsync(message.AccountId, ct).ConfigureAwait(false);
        return account?.Protocol == AccountProtocol.Fmpx ? _fmpx : _imap;
    }

    public async Task<MessageBody?> EnsureBodyAsync(Guid messageId, CancellationToken cancellationToken)
        => await (await PickAsync(messageId, cancellationToken).ConfigureAwait(false))
            .EnsureBodyAsync(messageId, cancellationToken).ConfigureAwait(false);

    public async Task<string> DownloadAttachmentAsync(Guid attachmentId, CancellationToken cancellationToken = default)
    {
        var attachment = await _bodies.GetAttachmentAsync(attachmentId, cancellationToken).ConfigureAwait(false);
        return await (await PickAsync(attachment?.MessageId, cancellationToken).ConfigureAwait(false))
            .DownloadAttachmentAsync(attachmentId, cancellationToken).ConfigureAwait(false);
    }
}
