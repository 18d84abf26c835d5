/*
 * Wraps a mail Message as one list row: Refresh copies display text and flags from the message,
 * using placeholders for a missing sender or blank subject, and FormatDate turns the UTC date into
 * a relative label. The constructor and any later update both go through Refresh.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// One mail in the list.
/// </summary>
public sealed partial class MessageRowViewModel : ObservableObject
{
    /// <summary>
    /// The generated properties raise change notifications, unlike the plain private-set properties
    /// below.
    /// </summary>
    [ObservableProperty] private bool _isUnread;
    [ObservableProperty] private bool _isStarred;

    public Message Message { get; private set; }
    public Guid Id => Message.Id;

    public string Sender { get; private set; } = string.Empty;
    public string Subject { get; private set; } = string.Empty;
    public string Snippet { get; private set; } = string.Empty;
    public string DateText { get; private set; } = string.Empty;
    public string Initials { get; private set; } = "?";

    public bool HasAttachments { get; private set; }
    public bool IsHighImportance { get; private set; }

    public MessageRowViewModel(Message message)
    {
        Message = message;
        Refresh(message);
    }

    public void Refresh(Message message)
    {
        Message = message;
        Sender = message.From?.Display ?? "(unknown sender)";
        Subject = string.IsNullOrWhiteSpace(message.Subject) ? "(no subject)" : message.Subject;
        Snippet = message.Snippet;
        // The label is computed against the clock at Refresh time, so it stays as it is until
        // Refresh runs again.
        DateText = FormatDate(message.DateUtc, DateTime.Now);
        HasAttachments = message.HasAttachments;
        IsHighImportance = message.Importance == MessageImportance.High;

        // The sender's initials
        Initials = Controls.Avatar.InitialsOf(message.From?.Name, message.From?.Address);

        IsUnread = !message.IsRead;
        IsStarred = message.IsStarred;
        // An empty name announces that every property changed, covering Sender, Subject and the
        // others, whose setters raise nothing.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// A time stamp for anything received today, <c>Yesterday</c> for yesterday, day and
    /// month within the current year, and a full date otherwise. <c>now</c> is injected for testability.
    /// </summary>
    public static string FormatDate(DateTime utc, DateTime now)
    {
        var local = utc.ToLocalTime();
        if (local.Date == now.Date) return local.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        // Yesterday is tested before the year check, so the last day of the previous year still
        // reads Yesterday rather than a full date.
        if (local.Date == now.Date.AddDays(-1)) return "Yesterday";
        if (local.Year != now.Year) return local.ToString("dd.MM.yy", System.Globalization.CultureInfo.CurrentCulture);
        return local.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture);
    }
}
