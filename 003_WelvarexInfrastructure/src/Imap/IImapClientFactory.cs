/*
 * Turns an Account into a MailKit IMAP client through one cancellable asynchronous call.
 */
using Welvarex.Core.Entities;
using MailKit.Net.Imap;

namespace Welvarex.Infrastructure.Imap;

public interface IImapClientFactory
{
    Task<IImapClient> ConnectAsync(Account account, CancellationToken cancellationToken);
}
