using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.ViewModels;

/// <summary>One open tab in the workspace. Section tabs are reused sections; message tabs are per-message.</summary>
public sealed partial class WorkspaceTab : ObservableObject
{
    public string Id { get; }
    public AppSection? Section { get; }
    public Guid? MessageId { get; }
    public PreviewViewModel? Viewer { get; }
    public IconKind Icon { get; }

    [ObservableProperty] private string _title;

    /// <summary>Section tabs load lazily.</summary>
    public bool IsLoaded { get; set; }

    /// <summary>A tab that shows one message rather than a section.</summary>
    public bool IsMessage => MessageId is not null;

    /// <summary>Only message tabs are closable.</summary>
    public bool IsClosable => IsMessage;

    public WorkspaceTab(AppSection section, string title, IconKind icon)
    {
        // A section id is the enum member name; enum names cannot contain ':', so it never equals
        // a "msg:" id.
        Id = section.ToString();
        Section = section;
        _title = title;
        Icon = icon;
    }

    public WorkspaceTab(Guid messageId, string title, PreviewViewModel viewer)
    {
        // Format "N" gives "msg:" plus 32 hex digits with no hyphens or braces.
        Id = "msg:" + messageId.ToString("N");
        MessageId = messageId;
        Viewer = viewer;
        _title = title;
        Icon = IconKind.Mail;
    }
}
