/*
 * The view model behind the message reading pane. ShowAsync loads a message through the details
 * use case, and Apply copies its headers, body and attachment list into observable properties. A
 * background pass then downloads the inline images that the HTML references by cid. Each ShowAsync
 * bumps a version counter, and every later continuation compares against it, so a superseded load
 * drops its results. BodyChanged asks the body view to re-render when the HTML, dark mode, repair
 * toggle or inline images change. The view maps cid: references to files through
 * ResolveInlineImage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.UseCases.Messages;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;
using System.Collections.ObjectModel;

namespace Welvarex.Desktop.ViewModels;

/// <summary>Presents one message: its headers, then either its plain text or its HTML.</summary>
public sealed partial class PreviewViewModel : ObservableObject
{
    private readonly GetMessageDetailsUseCase _details;
    private readonly IMessageBodyService _bodies;
    private readonly IDialogService _dialogs;
    private readonly IEventBus _events;
    private readonly AppSettings _settings;
    private readonly IContactRepository _contacts;
    private readonly Mail.MessageExportService _export;
    /// <summary>
    /// Incremented by each ShowAsync. A load whose captured value no longer matches was superseded
    /// and must not touch the pane.
    /// </summary>
    private int _version;
    /// <summary>
    /// Caches the repaired form of Html. It is filled lazily by DisplayHtml and reset to null
    /// wherever Html is replaced, so a repair of older HTML is never shown.
    /// </summary>
    private Mail.HtmlRepairResult? _repaired;

    public PreviewViewModel(GetMessageDetailsUseCase details, IMessageBodyService bodies,
        IDialogService dialogs, IEventBus events, AppSettings settings, IContactRepository contacts,
        Mail.MessageExportService export)
    {
        _details = details;
        _bodies = bodies;
        _dialogs = dialogs;
        _events = events;
        _settings = settings;
        _contacts = contacts;
        _export = export;
        // Assigning the backing field sets the starting value without raising PropertyChanged.
        _darkMode = settings.MailDarkMode;
        // When the setting changes elsewhere, the pane follows it and asks the body view to
        // re-render with the new colours.
        settings.MailDarkModeChanged += () =>
        {
            DarkMode = settings.MailDarkMode;
            BodyChanged?.Invoke(this, EventArgs.Empty);
        };

        // HasAttachments is computed, so it is re-announced on every add, remove or clear.
        Attachments.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasAttachments));
    }

    /// <summary>Resolves a cid: reference to the local file of its inline image, or <c>null</c>.</summary>
    public string? ResolveInlineImage(string contentId) =>
        _inlineImages.TryGetValue(contentId.Trim('<', '>'), out var path) ? path : null;

    /// <summary>
    /// Keys are Content-IDs compared ignoring case. ResolveInlineImage trims angle brackets from
    /// the lookup, so "&lt;logo@x&gt;" finds the key "logo@x".
    /// </summary>
    private Dictionary<string, string> _inlineImages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reloads whatever was last requested. If that was null, the pane is cleared again.
    /// </summary>
    public Task RetryAsync() => ShowAsync(_lastId);

    public void ToggleDetails() => ShowDetails = !ShowDetails;

    /// <summary>Shows a message, or clears the pane when <c>null</c>. Failures are shown inline: a
    /// message that cannot be opened should not take the reading pane down.</summary>
    public async Task ShowAsync(Guid? messageId)
    {
        // Bumping first makes any in-flight load or image download stale before this call awaits
        // anything.
        var version = Interlocked.Increment(ref _version);
        _lastId = messageId;
        HasError = false;

        if (messageId is null)
        {
            Clear();
            return;
        }

        IsLoading = true;
        // Reset for each message, so images allowed for the previous message do not carry over.
        ImagesAllowed = _settings.LoadExternalImages;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which the property setters
            // below rely on.
            var details = await _details.ExecuteAsync(messageId.Value, _settings.LoadExternalImages, true)
                .ConfigureAwait(true);
            // A newer ShowAsync has started. Returning leaves its state alone, and the finally
            // block also leaves IsLoading to it.
            if (version != _version)
            {
                return;
            }

            // No details for this id: show an empty pane rather than stale content.
            if (details is null)
            {
                Clear();
                return;
            }

            Apply(details);
            // Not awaited, so headers and body appear at once. The method checks the version
            // itself and catches its per-image failures.
            ResolveInlineImagesAsync(details, version);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The reading pane asks for full bodies; their fetch failing is network/server,
            // so it surfaces inline with the exception type — never a swallowed blank pane.
            if (version == _version)
            {
                Clear();
                Fail($"The message could not be opened. {ex.GetType().Name}.");
            }
        }
        finally
        {
            // Only the latest call clears the spinner. Otherwise an older call finishing would
            // hide the spinner of a newer, still running load.
            if (version == _version)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Sets the error fields only. Callers decide whether the pane is cleared first.
    /// </summary>
    private void Fail(string text)
    {
        ErrorText = text;
        HasError = true;
    }

    private void Apply(MessageDetails details)
    {
        var message = details.Message;
        Message = message;
        HasMessage = true;

        // Whitespace-only subjects also get the placeholder.
        Subject = string.IsNullOrWhiteSpace(message.Subject) ? "(no subject)" : message.Subject;
        FromText = message.From?.ToString() ?? "(unknown sender)";
        FromAddress = message.From?.Address ?? string.Empty;
        ToText = string.Join(", ", message.To);
        CcText = string.Join(", ", message.Cc);
        BccText = details.Body?.Bcc ?? string.Empty;
        ReplyToText = details.Body?.ReplyTo ?? string.Empty;
        MessageIdText = message.MessageIdHeader ?? string.Empty;
        // Dates are stored in UTC and shown in local time with the "f" pattern (full date, short
        // time) of the current culture.
        DateText = message.DateUtc.ToLocalTime().ToString("f", System.Globalization.CultureInfo.CurrentCulture);
        Initials = Avatar.InitialsOf(message.From?.Name, message.From?.Address);
        AvatarSeed = message.From?.Address ?? "?";

        // Flagged only when the fetch failed and no body at all came back. A partial body is still
        // shown without the error.
        BodyUnavailable = details.BodyUnavailable && details.Body is null;
        PlainText = details.Body?.Text;
        Html = details.Html?.Html;
        // Html just changed, so the cached repair is dropped. HasHtml and RepairSummary are
        // computed and must be announced by hand.
        _repaired = null;
        OnPropertyChanged(nameof(HasHtml));
        OnPropertyChanged(nameof(RepairSummary));
        BlockedImages = details.Html?.BlockedResources ?? 0;

        // Maps only attachments already on disk. Grouping keeps the first file when two share a
        // Content-ID, where ToDictionary alone would throw on the duplicate key.
        _inlineImages = details.Attachments
            .Where(a => !string.IsNullOrEmpty(a.ContentId) && !string.IsNullOrEmpty(a.LocalPath)
                && File.Exists(a.LocalPath))
            .GroupBy(a => a.ContentId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().LocalPath!, StringComparer.OrdinalIgnoreCase);

        // An image the HTML turns out to reference is shown inline, not repeated in the tray:
        // a photo pasted into a newsletter is not an attachment worth listing.
        var html = Html ?? string.Empty;
        // With no HTML the search text is empty, so every attachment is listed.
        Attachments.Clear();
        foreach (var attachment in details.Attachments.Where(a => !IsReferencedInline(a, html)))
        {
            Attachments.Add(new AttachmentItemViewModel(attachment, _bodies, _dialogs, _events));
        }

        if (BodyUnavailable)
        {
            // Raised after the headers are filled, so the sender and subject stay visible above
            // the error.
            Fail("The message body could not be downloaded. Check your connection and try again.");
        }

        // Raised last so the view reads a complete state.
        BodyChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool HasHtml => !string.IsNullOrWhiteSpace(Html);

    /// <summary>
    /// Empty unless the toggle is on and DisplayHtml has already computed a repair.
    /// </summary>
    public string RepairSummary => FixHtml && _repaired is not null ? _repaired.Summary : string.Empty;

    /// <summary>The HTML the view renders — repaired when the toggle is on, exactly as sent when it is not.</summary>
    public string? DisplayHtml
    {
        get
        {
            // Blank HTML and the off toggle both pass Html through unchanged.
            if (string.IsNullOrWhiteSpace(Html) || !FixHtml)
            {
                return Html;
            }

            // Repaired once per Html value. Because only this getter fills _repaired,
            // RepairSummary and the toast in ToggleFixHtml depend on the view reading DisplayHtml
            // when BodyChanged fires.
            _repaired ??= Mail.HtmlRepair.Fix(Html);
            return _repaired.Html;
        }
    }

    /// <summary>
    /// The load-images prompt shows only while some resources are blocked and images are not yet
    /// allowed.
    /// </summary>
    public bool ShowLoadImages => BlockedImages > 0 && !ImagesAllowed;

    private Guid? _lastId;

    /// <summary>
    /// Example: an image/png attachment with Content-ID "logo1" and HTML containing src="cid:LOGO1"
    /// matches ignoring case, so it is left out of the tray.
    /// </summary>
    private static bool IsReferencedInline(Attachment attachment, string html) =>
        !string.IsNullOrEmpty(attachment.ContentId)
        && attachment.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        && html.Contains("cid:" + attachment.ContentId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fetches referenced inline images that were not on disk when Apply ran, then triggers one
    /// re-render.
    /// </summary>
    private async Task ResolveInlineImagesAsync(MessageDetails details, int version)
    {
        // Uses the same test as IsReferencedInline, minus images already mapped to a local file.
        var wanted = details.Attachments
            .Where(a => !string.IsNullOrEmpty(a.ContentId)
                && a.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                && !_inlineImages.ContainsKey(a.ContentId!))
            .Where(a => details.Html?.Html.Contains("cid:" + a.ContentId, StringComparison.OrdinalIgnoreCase) == true)
            .ToList();
        // Nothing to fetch, or no body to show the images in.
        if (wanted.Count == 0 || details.BodyUnavailable)
        {
            return;
        }

        var changed = false;
        foreach (var attachment in wanted)
        {
            try
            {
                // Downloads run one after another. A failed image is skipped, and the loop moves
                // on to the rest.
                var path = await _bodies.DownloadAttachmentAsync(attachment.Id).ConfigureAwait(true);
                // The user moved on. Without this check, paths would be written into the next
                // message's map.
                if (version != _version)
                {
                    return;
                }

                // The indexer overwrites, so when two attachments share a Content-ID the later
                // download wins.
                _inlineImages[attachment.ContentId!] = path;
                changed = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An inline image is decoration; a message without it is still readable.
            }
        }

        // A single re-render after all downloads, and only if this message is still shown.
        if (changed && version == _version)
        {
            BodyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Leaves HasError and ErrorText untouched, so ShowAsync's catch can call Fail right after it.
    /// Initials, AvatarSeed, ImagesAllowed and FixHtml also keep their values.
    /// </summary>
    private void Clear()
    {
        Message = null;
        HasMessage = false;
        Subject = FromText = ToText = CcText = DateText = BccText = ReplyToText = MessageIdText = FromAddress = string.Empty;
        Html = PlainText = null;
        BlockedImages = 0;
        BodyUnavailable = false;
        ShowDetails = false;
        _inlineImages = new(StringComparer.OrdinalIgnoreCase);
        Attachments.Clear();
        BodyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Re-fetches the message with blocked images allowed.</summary>
    public async Task LoadExternalImagesAsync()
    {
        if (Message is null)
        {
            return;
        }

        // Reads the version without bumping it. Switching messages during the fetch makes this
        // result stale, but this call does not cancel a pending ShowAsync.
        var version = _version;
        var details = await _details.ExecuteAsync(Message.Id, true, false).ConfigureAwait(true);
        if (details is null || version != _version)
        {
            return;
        }

        // Only the HTML is replaced; headers and attachments stay as Apply set them. Setting
        // BlockedImages to zero hides the prompt.
        ImagesAllowed = true;
        Html = details.Html?.Html;
        _repaired = null;
        BlockedImages = 0;
        BodyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when what the body view should show changes.</summary>
    public event EventHandler? BodyChanged;

    public ObservableCollection<AttachmentItemViewModel> Attachments { get; } = new();

    public bool HasAttachments => Attachments.Count > 0;

    public bool HasCc => !string.IsNullOrEmpty(CcText);

    /// <summary>
    /// The toolkit generates a property for each field. The partial hooks below re-announce the
    /// computed Has* and ShowLoadImages properties that depend on them.
    /// </summary>
    [ObservableProperty] private Message? _message;
    [ObservableProperty] private bool _hasMessage;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _bodyUnavailable;
    [ObservableProperty] private string _subject = string.Empty;
    [ObservableProperty] private string _fromText = string.Empty;
    [ObservableProperty] private string _toText = string.Empty;
    [ObservableProperty] private string _ccText = string.Empty;
    [ObservableProperty] private string _dateText = string.Empty;
    [ObservableProperty] private string _initials = "?";
    [ObservableProperty] private string _avatarSeed = string.Empty;
    [ObservableProperty] private string? _plainText;
    [ObservableProperty] private string? _html;
    [ObservableProperty] private int _blockedImages;
    [ObservableProperty] private bool _imagesAllowed;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorText = string.Empty;
    [ObservableProperty] private bool _showDetails;
    [ObservableProperty] private string _replyToText = string.Empty;
    [ObservableProperty] private string _bccText = string.Empty;
    [ObservableProperty] private string _messageIdText = string.Empty;
    [ObservableProperty] private string _fromAddress = string.Empty;
    [ObservableProperty] private bool _darkMode;
    [ObservableProperty] private bool _fixHtml;

    partial void OnCcTextChanged(string value) => OnPropertyChanged(nameof(HasCc));

    partial void OnBlockedImagesChanged(int value) => OnPropertyChanged(nameof(ShowLoadImages));

    partial void OnImagesAllowedChanged(bool value) => OnPropertyChanged(nameof(ShowLoadImages));

    partial void OnReplyToTextChanged(string value) => OnPropertyChanged(nameof(HasReplyTo));

    partial void OnBccTextChanged(string value) => OnPropertyChanged(nameof(HasBcc));

    partial void OnMessageIdTextChanged(string value) => OnPropertyChanged(nameof(HasMessageId));

    /// <summary>
    /// Only writes the setting. DarkMode itself updates through the MailDarkModeChanged handler
    /// attached in the constructor.
    /// </summary>
    public Task ToggleDarkModeAsync() => _settings.SetMailDarkModeAsync(!DarkMode);

    public bool HasReplyTo => !string.IsNullOrEmpty(ReplyToText);

    public bool HasBcc => !string.IsNullOrEmpty(BccText);

    public bool HasMessageId => !string.IsNullOrEmpty(MessageIdText);

    /// <summary>
    /// BodyChanged fires before the toast check, so a repair computed by the view during that
    /// re-render is what the toast reports.
    /// </summary>
    public void ToggleFixHtml()
    {
        FixHtml = !FixHtml;
        OnPropertyChanged(nameof(RepairSummary));
        BodyChanged?.Invoke(this, EventArgs.Empty);
        if (FixHtml && _repaired is { } repair)
        {
            _events.Publish(new ToastRequestedEvent(
                repair.Changed ? Core.Enums.ToastKind.Success : Core.Enums.ToastKind.Info,
                repair.Changed ? "HTML repaired" : "HTML is fine",
                repair.Summary));
        }
    }

    /// <summary>Saves the sender to the address book — a named contact when the header gave a display name.</summary>
    public async Task AddToAddressBookAsync()
    {
        var from = Message?.From;
        if (from is null || string.IsNullOrWhiteSpace(from.Address))
        {
            _events.Publish(new ToastRequestedEvent(Core.Enums.ToastKind.Warning, "No sender address",
                "This message has no sender to add."));
            return;
        }

        // Results are narrowed to a contact holding exactly this address, ignoring case, in any of
        // its emails.
        var existing = (await _contacts.ListAsync(from.Address, CancellationToken.None).ConfigureAwait(true))
            .FirstOrDefault(contact => contact.AllEmails.Any(email =>
                string.Equals(email, from.Address, StringComparison.OrdinalIgnoreCase)));
        if (existing is not null)
        {
            _events.Publish(new ToastRequestedEvent(Core.Enums.ToastKind.Info, "Already in the address book",
                existing.DisplayName));
            return;
        }

        // A sender without a display name is saved with an empty name.
        var contact = new Core.Entities.Contact
        {
            Name = from.Name?.Trim() ?? string.Empty,
            Email = from.Address.Trim()
        };
        await _contacts.SaveAsync(contact, CancellationToken.None).ConfigureAwait(true);
        _events.Publish(new ToastRequestedEvent(Core.Enums.ToastKind.Success, "Added to the address book",
            contact.DisplayName));
    }

    /// <summary>Shows the message's RFC 822 source in a dialog. Failures surface as a toast — a
    /// message whose source cannot be built should not take the pane down.</summary>
    public async Task ViewSourceAsync()
    {
        var message = Message;
        if (message is null)
        {
            return;
        }

        try
        {
            // Builds the source as a file and shows it in a dialog with a title and a suggested
            // .eml file name.
            var path = await _export.BuildSourceAsync(message).ConfigureAwait(true);
            _dialogs.ShowSource(
                string.IsNullOrWhiteSpace(message.Subject) ? "Message source" : "Source: " + message.Subject,
                path, Mail.MessageExporter.SuggestedFileName(message, ".eml"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _events.Publish(new ToastRequestedEvent(Core.Enums.ToastKind.Error, "Could not build the source",
                ex.GetType().Name));
        }
    }

    /// <summary>
    /// Does nothing while no message is shown.
    /// </summary>
    public Task ExportMessageAsync()
    {
        var message = Message;
        return message is null ? Task.CompletedTask : _export.ExportMessageAsync(message);
    }

    /// <summary>
    /// Exports the folder of the shown message; does nothing when the pane is empty.
    /// </summary>
    public Task ExportFolderAsync()
    {
        var message = Message;
        return message is null ? Task.CompletedTask : _export.ExportFolderAsync(message.FolderId);
    }

    /// <summary>Opens a link clicked in the message through the OS — http/https/mailto only, so an
    /// attachment or client-side handler named in a message cannot be launched.</summary>
    public void OpenLink(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" or "mailto")
        {
            _dialogs.OpenExternal(uri.ToString());
        }
    }
}
