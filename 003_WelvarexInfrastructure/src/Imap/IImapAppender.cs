using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using MimeKit;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Додавання листа в IMAP-папку (RFC 3501 APPEND).
/// </summary>
public interface IImapAppender
{
    /// <summary>
    /// Додає повідомлення до папки з роллю <paramref name="role"/> з прапорцями
    /// <paramref name="flags"/>. Повертає <c>true</c>, якщо сервер підтвердив додавання.
    /// </summary>
    Task<bool> AppendAsync(
        Account account,
        FolderRole role,
        MimeMessage message,
        MessageFlags flags,
        CancellationToken cancellationToken);
}
