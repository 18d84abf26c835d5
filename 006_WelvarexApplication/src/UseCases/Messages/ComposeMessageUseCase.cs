using Welvarex.Application.Services;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Messages;

/// <summary>
/// Prepares a draft for the compose window. For reply/forward the source message body is
/// loaded (downloading it if needed) so the quoted text is accurate.
/// </summary>
public sealed class ComposeMessageUseCase
{
    private readonly IAccountRepository _accounts;
    private readonly IMessageRepository _messages;
    private readonly IMessageBodyService _bodies;
    private readonly MessageComposer _composer;

    public ComposeMessageUseCase(
        IAccountRepository accounts,
        IMessageRepository messages,
        IMessageBodyService bodies,
        MessageComposer composer)
    {
        _accounts = accounts;
        _messages = messages;
        _bodies = bodies;
        _composer = composer;
    }

    public async Task<ComposeDraft> ExecuteAsync(
        ComposeKind kind, Guid accountId, Guid? sourceMessageId, CancellationToken cancellationToken)
    {
        // A missing account or source message throws, whereas a missing body only drops the quoted
        // text.
        var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false);
        if (account is null)
        {
            throw new WelvarexException("Account not found.");
        }

        // A reply or forward without a source id falls back to a blank new draft instead of
        // failing.
        if (kind == ComposeKind.New || !sourceMessageId.HasValue)
        {
            return _composer.CreateNew(account);
        }

        var source = await _messages.GetByIdAsync(sourceMessageId.Value, cancellationToken).ConfigureAwait(false);
        if (source is null)
        {
            throw new WelvarexException("The original message no longer exists.");
        }

        string? text = null;
        try
        {
            // Cancellation is not caught and still aborts the draft.
            var body = await _bodies.EnsureBodyAsync(source.Id, cancellationToken).ConfigureAwait(false);
            // Only the plain-text body is quoted; a null body or null text gives a draft with no
            // quote.
            text = body?.Text;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Without the body the draft is still usable, just without quoted text.
        }

        return _composer.Create(kind, account, source, text);
    }
}
