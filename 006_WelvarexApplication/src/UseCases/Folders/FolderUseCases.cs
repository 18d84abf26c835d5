/*
 * Reads an account's folders and switches a folder's notifications. The repository is written
 * first and the in-memory folder afterwards, so the folder object changes only after the store
 * accepts the new value.
 */
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Folders;

public sealed class GetFoldersUseCase
{
    private readonly IFolderRepository _folders;

    public GetFoldersUseCase(IFolderRepository folders) => _folders = folders;

    public Task<IReadOnlyList<MailFolder>> ExecuteAsync(Guid accountId, CancellationToken cancellationToken = default)
        => _folders.GetByAccountAsync(accountId, cancellationToken);
}

public sealed class SetFolderNotificationsUseCase
{
    private readonly IFolderRepository _folders;

    public SetFolderNotificationsUseCase(IFolderRepository folders) => _folders = folders;

    public async Task ExecuteAsync(MailFolder folder, bool enabled, CancellationToken cancellationToken = default)
    {
        // If this call throws, folder.NotificationsEnabled keeps its old value.
        await _folders.SetNotificationsAsync(folder.Id, enabled, cancellationToken).ConfigureAwait(false);
        folder.NotificationsEnabled = enabled;
    }
}
