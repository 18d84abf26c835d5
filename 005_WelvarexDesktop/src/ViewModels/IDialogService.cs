using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// The slice of window UI a child view model needs — opening the account wizard, confirming
/// destructive actions, picking files — without a reference to the window class itself
/// (which would re-couple the view models to the concrete window type).
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Resolves to a bool. The button reads "OK" and is not styled as dangerous unless the caller
    /// says otherwise (<paramref name="danger"/>, or its synonym <paramref name="destructive"/>).
    /// With <paramref name="showCancel"/> false only the confirm button is shown, as in a notice.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", bool danger = false,
        bool destructive = false, bool showCancel = true);

    /// <summary>
    /// Unlike ConfirmAsync this gives a three-way answer, so callers must handle Cancel as separate
    /// from Discard.
    /// </summary>
    Task<ConfirmChoice> ConfirmSaveAsync(string title, string message);

    /// <summary>
    /// The result is nullable, so callers must handle getting no path back.
    /// </summary>
    Task<string?> PickSaveFileAsync(string suggestedName);

    Task<IReadOnlyList<string>> PickFilesAsync(string title);

    void OpenAccountWizard(string? email = null);

    void OpenSettings(string? page = null);

    /// <summary>
    /// Saving and opening externally are passed in as callbacks, so the viewer itself only displays
    /// the file.
    /// </summary>
    void ShowAttachmentViewer(string path, string fileName, string contentType, Action saveAs, Action openExternal);

    void ShowSource(string title, string source, string suggestedFileName);

    Task<bool> ShowDomainRenewAsync(Account account);

    Task ShowSecurityAsync(Account account);

    Task<bool> ShowPasswordRecoveryAsync(string login, string host, int port);

    /// <summary>
    /// The result is nullable, so callers must handle getting no value back.
    /// </summary>
    Task<string?> ShowRegistrationAsync(string host, int port);

    void ShowLoginApproval(LoginApprovalRequest request);

    Task ShowUpdateAsync();

    void Quit();

    Task<bool> ShowPremiumPurchaseAsync(Account account);

    void OpenCompose(ComposeViewModel viewModel);

    Task ShowManageFoldersAsync(Guid accountId);

    void OpenExternal(string target);

    void OpenWith(string path);
}
