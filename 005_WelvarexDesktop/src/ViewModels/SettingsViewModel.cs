/*
 * Backs the settings screen. The constructor seeds the theme, image and notification toggles from
 * ThemeManager and AppSettings, and the generated change hooks write later changes back. LoadAsync
 * loads the notification settings and then rebuilds the account rows. SaveAccountAsync copies a
 * row's edits into its account and persists it. Folder rows are loaded per account on request and
 * saved one at a time through the folder notification use case.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Application.UseCases.Folders;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly ThemeManager _theme;
    private readonly ListAccountsUseCase _list;
    private readonly UpdateAccountUseCase _update;
    private readonly SetFolderNotificationsUseCase _folderNotifications;
    private readonly GetFoldersUseCase _folders;

    public ObservableCollection<AccountSettingsRowViewModel> Accounts { get; } = new();
    public PremiumViewModel Premium { get; }
    public NotificationSettingsViewModel Notify { get; }

    [ObservableProperty] private bool _isDark;
    [ObservableProperty] private bool _loadExternalImages;
    [ObservableProperty] private bool _notificationsEnabled;

    public SettingsViewModel(AppSettings settings, ThemeManager theme, ListAccountsUseCase list,
        UpdateAccountUseCase update, SetFolderNotificationsUseCase folderNotifications,
        GetFoldersUseCase folders, IPremiumService premium, IDialogService dialogs,
        NotificationSettingsViewModel notify)
    {
        Premium = new PremiumViewModel(premium, dialogs);
        Notify = notify;
        _settings = settings; _theme = theme; _list = list; _update = update;
        _folderNotifications = folderNotifications; _folders = folders;
        // Setting the backing fields instead of the properties keeps the generated On…Changed
        // hooks from firing, so construction neither reapplies the theme nor writes settings back.
        _isDark = theme.Current == AppTheme.Dark;
        _loadExternalImages = settings.LoadExternalImages;
        _notificationsEnabled = settings.NotificationsEnabled;
    }

    public async Task LoadAsync()
    {
        await Notify.LoadAsync();
        // Clearing first makes repeated loads replace the rows instead of appending duplicates.
        Accounts.Clear();
        foreach (var a in await _list.ExecuteAsync(CancellationToken.None))
            Accounts.Add(new AccountSettingsRowViewModel(a.Account));
    }

    public async Task SaveAccountAsync(AccountSettingsRowViewModel row)
    {
        // Row edits reach the entity only here. The trimmed name is stored before the update use
        // case persists the account, so " Work " is saved as "Work".
        row.Account.DisplayName = row.DisplayName.Trim();
        row.Account.NotificationsEnabled = row.NotificationsEnabled;
        row.Account.SyncEnabled = row.SyncEnabled;
        await _update.ExecuteAsync(row.Account, CancellationToken.None);
    }

    /// <summary>Folders of one account, with their per-folder alert toggle.</summary>
    public async Task<IReadOnlyList<FolderSettingsRowViewModel>> LoadFoldersAsync(Guid accountId)
    {
        var folders = await _folders.ExecuteAsync(accountId, CancellationToken.None);
        return folders.Select(f => new FolderSettingsRowViewModel(f)).ToList();
    }

    public Task SaveFolderAsync(FolderSettingsRowViewModel row) =>
        _folderNotifications.ExecuteAsync(row.Folder, row.NotificationsEnabled, CancellationToken.None);

    partial void OnIsDarkChanged(bool value)
    {
        _theme.Apply(value ? AppTheme.Dark : AppTheme.Light);
        // Saves _theme.Current after Apply rather than the requested value, and the returned task
        // is not awaited.
        _settings.SetThemeAsync(_theme.Current);
    }

    /// <summary>
    /// Runs the save without awaiting it, because the partial void hook has no task to return.
    /// </summary>
    partial void OnLoadExternalImagesChanged(bool value)
        => _settings.SetLoadExternalImagesAsync(value);

    /// <summary>Master toggle: persist, then push the global setting.</summary>
    partial void OnNotificationsEnabledChanged(bool value)
        => _settings.SetNotificationsEnabledAsync(value).ContinueWith(_ => Notify.PushGlobalAsync(),
            TaskScheduler.Default).Unwrap();
}
