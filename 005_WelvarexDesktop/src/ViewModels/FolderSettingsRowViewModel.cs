/*
 * Wraps one mail folder for a settings row, copying its alert flag into an observable field so the
 * toggle can change without touching the folder until it is saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.Entities;

namespace Welvarex.Desktop.ViewModels;

/// <summary>One folder row in Settings, with its alert toggle.</summary>
public sealed partial class FolderSettingsRowViewModel : ObservableObject
{
    public MailFolder Folder { get; }
    public string Name => Folder.FullName;

    [ObservableProperty] private bool _notificationsEnabled;

    public FolderSettingsRowViewModel(MailFolder folder)
    {
        Folder = folder;
        _notificationsEnabled = folder.NotificationsEnabled;
    }
}
