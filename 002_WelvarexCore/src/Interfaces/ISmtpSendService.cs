/*
 * Takes one OutgoingMessage and either sends it or saves it as a draft.
 */
using Welvarex.Core.DTOs;

namespace Welvarex.Core.Interfaces;

public interface ISmtpSendService
{
    Task SendAsync(OutgoingMessage message, CancellationToken cancellationToken);
    Task SaveDraftAsync(OutgoingMessage message, CancellationToken cancellationToken);
}
