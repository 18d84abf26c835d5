/*
 * Appends a MIME message to a server folder picked by role. It uses the account's stored folder
 * for that role first, and otherwise the server's special-use Sent or Drafts folder. It returns
 * false, with nothing appended, when neither yields a folder.
 */
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using MessageFlags = Welvarex.Core.Enums.MessageFlags;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Appends a message to the account's server folder for the given role
/// (Sent or Drafts).
/// </summary>
public sealed class ImapAppender : IImapAppender
{
    private readonly IImapClientFactory _clients;
    private readonly IFolderRepository _folders;

    public ImapAppender(IImapClientFactory clients, IFolderRepository folders)
    {
        _clients = clients;
        _folders = folders;
    }

    public async Task<bool> AppendAsync(
        Account account,
        FolderRole role,
        MimeMessage message,
        MessageFlags flags,
        CancellationToken cancellationToken)
    {
        var defaultFolder = await _folders.GetByRoleAsync(account.Id, role, cancellationToken).ConfigureAwait(false);

        using var client = await _clients.ConnectAsync(account, cancellationToken).ConfigureAwait(false);
        IMailFolder? folder = null;
        if (defaultFolder is not null)
            folder = await client.GetFolderAsync(defaultFolder.FullName, cancellationToken).ConfigureAwait(false);
        else
        {
            // Only Sent and Drafts map to a special folder; any other role gives null, so without
            // a stored folder the call returns false.
            var special = role switch
            {
                FolderRole.Sent => SpecialFolder.Sent,
                FolderRole.Drafts => SpecialFolder.Drafts,
                _ => (SpecialFolder?)null,
            };
            // The special-use lookup is attempted only when the server advertises SPECIAL-USE.
            if (special is { } kind && (client.Capabilities & ImapCapabilities.SpecialUse) != 0)
                folder = client.GetFolder(kind);
        }

        if (folder is null)
            return false;

        await folder.AppendAsync(message, EnvelopeMapper.ToKit(flags), cancellationToken).ConfigureAwait(false);
        // CancellationToken.None lets the logout finish even if the caller's token was cancelled
        // after the append succeeded.
        await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false);
        return true;
    }
}
