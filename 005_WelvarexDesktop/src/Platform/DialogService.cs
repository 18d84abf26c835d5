using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views;

namespace Welvarex.Desktop.Platform;

/// <summary>
/// Opens the desktop's windows for the view models. Services are taken from the provider when a
/// window is opened, not injected: MainWindowViewModel depends on this class, and the settings
/// window in turn needs MainWindowViewModel.
/// </summary>
public sealed class DialogService : IDialogService
{
    private readonly IServiceProvider _services;

    public DialogService(IServiceProvider services) => _services = services;

    private static IClassicDesktopStyleApplicationLifetime? Desktop =>
        Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    /// <summary>
    /// The active window (a dialog opened over the main window owns the next one), else the main
    /// window; null before the main window exists.
    /// </summary>
    private static Window? Owner =>
        Desktop is { } desktop
            ? desktop.Windows.FirstOrDefault(w => w.IsActive && w.IsVisible) ?? desktop.MainWindow
            : null;

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Shows a window modally over the owner; without one it is shown on its own and
    /// its result is lost.</summary>
    private static async Task<TResult?> ShowModalAsync<TResult>(Window window, Window? owner = null)
    {
        if ((owner ?? Owner) is { IsVisible: true } shown)
        {
            return await window.ShowDialog<TResult?>(shown);
        }

        await ShowAloneAsync(window);
        return default;
    }

    /// <summary>Shows a window on its own, with no owner, and completes once it has closed.</summary>
    internal static async Task ShowAloneAsync(Window window)
    {
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        await closed.Task;
    }

    private static void ShowModeless(Window window)
    {
        if (Owner is { IsVisible: true } owner) window.Show(owner);
        else window.Show();
    }

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", bool danger = false,
        bool destructive = false, bool showCancel = true)
        => await ConfirmDialog.ShowAsync(Owner, title, message, confirmText, null, danger || destructive, showCancel)
            == ConfirmChoice.Save;

    public Task<ConfirmChoice> ConfirmSaveAsync(string title, string message)
        => ConfirmDialog.ShowAsync(Owner, title, message, "Save", "Discard");

    public async Task<string?> PickSaveFileAsync(string suggestedName)
    {
        if (Owner is not { } owner) return null;
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedName,
            ShowOverwritePrompt = true,
        });
        return file?.TryGetLocalPath();
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync(string title)
    {
        if (Owner is not { } owner) return [];
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
        });
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    public void OpenAccountWizard(string? email = null) => _ = OpenAccountWizardAsync(email);

    /// <summary>
    /// The type picker first; the wizard opens for the chosen kind over the same window (once the
    /// picker has closed, no window may be active yet).
    /// </summary>
    private async Task OpenAccountWizardAsync(string? email)
    {
        var owner = Owner;
        var kind = await AccountTypeWindow.ShowAsync(owner);
        if (kind is null) return;
        var vm = Get<AccountWizardViewModel>();
        vm.Kind = kind.Value;
        if (!string.IsNullOrWhiteSpace(email)) vm.Email = email;
        await ShowModalAsync<bool>(new AccountWizardView(vm, this), owner);
    }

    public void OpenSettings(string? page = null) => _ = ShowSettingsAsync(page);

    private Task ShowSettingsAsync(string? page)
        => ShowModalAsync<object>(new SettingsWindow(Get<SettingsViewModel>(), Get<MainWindowViewModel>(), page));

    public void ShowAttachmentViewer(string path, string fileName, string contentType, Action saveAs, Action openExternal)
        => ShowModeless(new AttachmentViewerWindow(path, fileName, contentType, saveAs, openExternal));

    public void ShowSource(string title, string source, string suggestedFileName)
        => ShowModeless(new SourceWindow(title, source, suggestedFileName, this));

    public async Task<bool> ShowDomainRenewAsync(Account account)
        => await ShowModalAsync<bool>(new DomainRenewWindow(
            new DomainRenewViewModel(account, Get<IDomainService>(), this, Get<AppSettings>())));

    public Task ShowSecurityAsync(Account account)
        => ShowModalAsync<object>(new SecurityWindow(new SecurityViewModel(account, Get<ISecurityService>(), this)));

    public async Task<bool> ShowPasswordRecoveryAsync(string login, string host, int port)
        => await ShowModalAsync<bool>(new PasswordRecoveryWindow(
            new PasswordRecoveryViewModel(Get<IPasswordRecoveryService>(), host, port, login)));

    public async Task<string?> ShowRegistrationAsync(string host, int port)
    {
        // The view model holds a server session and its polling; it is disposed once the window
        // has closed.
        var vm = new RegistrationViewModel(Get<IRegistrationService>(), this, host, port);
        try
        {
            return await ShowModalAsync<string>(new RegistrationWindow(vm));
        }
        finally
        {
            await vm.DisposeAsync();
        }
    }

    public void ShowLoginApproval(LoginApprovalRequest request)
        => ShowModeless(new LoginApprovalWindow(new LoginApprovalViewModel(Get<ILoginApprovalService>(), request)));

    /// <summary>There is no separate update window: the offer, its notes and "Update now" live in
    /// the Updates section of Settings → About.</summary>
    public Task ShowUpdateAsync() => ShowSettingsAsync("about");

    /// <summary>
    /// Closing the main window runs the shell's shutdown work, after which the application ends
    /// the process (see App). Without a main window the lifetime is shut down directly.
    /// </summary>
    public void Quit()
    {
        if (Desktop is { MainWindow: { } main }) main.Close();
        else if (Desktop is { } desktop) desktop.Shutdown();
        else Environment.Exit(0);
    }

    public async Task<bool> ShowPremiumPurchaseAsync(Account account)
        => await ShowModalAsync<bool>(new PremiumPurchaseWindow(new PremiumViewModel(Get<IPremiumService>(), this), account));

    public void OpenCompose(ComposeViewModel viewModel)
    {
        var window = new ComposeWindow(viewModel, this);
        window.Show();
    }

    public Task ShowManageFoldersAsync(Guid accountId)
        => ShowModalAsync<object>(new ManageFoldersWindow(Get<SettingsViewModel>(), accountId));

    /// <summary>Hands a link or file to the system's default handler.</summary>
    public void OpenExternal(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No handler for the target (for example no desktop opener installed).
            Get<ToastService>().Show(ToastKind.Error, "Could not open", target);
        }
    }

    /// <summary>The Windows "Open with" chooser; other systems have none, so the default handler opens it.</summary>
    public void OpenWith(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            OpenExternal(path);
            return;
        }

        Process.Start(new ProcessStartInfo("rundll32.exe", $"shell32.dll,OpenAs_RunDLL {path}") { UseShellExecute = false })?.Dispose();
    }
}
