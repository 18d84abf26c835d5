/*
 * Turns an Account into a MailKit SMTP client through one cancellable asynchronous call.
 */
using Welvarex.Core.Entities;
using MailKit.Net.Smtp;

namespace Welvarex.Infrastructure.Imap;

public interface ISmtpClientFactory
{
    Task<ISmtpClient> ConnectAsync(Account account, CancellationToken cancellationToken);
}
