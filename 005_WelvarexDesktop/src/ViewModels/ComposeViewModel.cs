/*
 * Holds the state of one message editor for a new message, a reply, a forward or a reopened draft.
 * Initialize and LoadDraft fill the fields while _loading stops the change hooks from marking the
 * editor dirty; after that, every field edit or attachment change sets IsDirty. BuildMessage turns
 * the current state into an OutgoingMessage, which is used both by SendAsync and by the draft
 * saves. StartAutosave runs a background timer that saves dirty drafts locally on the UI thread
 * until Dispose cancels it. ConfirmCloseAsync decides whether the window may close.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.Services;
using Welvarex.Application.UseCases.Messages;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;
using Welvarex.Desktop.Controls;
using Welvarex.Shared.Constants;
using MimeKit;

namespace Welvarex.Desktop.ViewModels;

/// <summary>A full message editor: compose, reply, reply all, forward or edit a draft.</summary>
public sealed partial class ComposeViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// 25 × 1024 × 1024 bytes, the cap on the combined size of attachment files checked in
    /// AddAttachment.
    /// </summary>
    private const long MaximumMessageBytes = 26214400L;

    private readonly SendMessageUseCase _send;
    private readonly DraftUseCases _drafts;
    private readonly IDialogService _dialogs;
    private readonly IEventBus _events;
    private readonly IComposeAccess _access;
    /// <summary>
    /// Source for the running autosave loop. It is replaced on each StartAutosave and cancelled by
    /// Dispose.
    /// </summary>
    private CancellationTokenSource? _autosave;
    /// <summary>
    /// True while Initialize or LoadDraft assign properties, so MarkDirty ignores those
    /// assignments.
    /// </summary>
    private bool _loading;

    public ComposeViewModel(
        SendMessageUseCase send, DraftUseCases drafts, IDialogService dialogs,
        IEventBus events, IComposeAccess access)
    {
        _access = access;
        _send = send;
        _drafts = drafts;
        _dialogs = dialogs;
        _events = events;
        // Adding or removing an attachment counts as an edit. During LoadDraft, _loading
        // suppresses this.
        Attachments.CollectionChanged += (_, _) => MarkDirty();
    }

    public ObservableCollection<Account> Accounts { get; } = [];
    public ObservableCollection<ComposeAttachmentViewModel> Attachments { get; } = [];
    /// <summary>
    /// A fresh id until Initialize takes the draft's. It becomes the outgoing message Id and is the
    /// key DiscardAsync deletes.
    /// </summary>
    public Guid DraftId { get; private set; } = Guid.NewGuid();
    public ComposeKind Kind { get; private set; }
    public Guid? SourceMessageId { get; private set; }
    public string? InReplyTo { get; private set; }
    public List<string> References { get; private set; } = [];
    public string? MessageId { get; private set; }

    /// <summary>Raised when the editor should close (send succeeded).</summary>
    public event EventHandler? CloseRequested;

    [ObservableProperty]
    private Account? _selectedAccount;

    [ObservableProperty]
    private string _to = string.Empty;

    [ObservableProperty]
    private string _cc = string.Empty;

    [ObservableProperty]
    private string _bcc = string.Empty;

    [ObservableProperty]
    private string _subject = string.Empty;

    [ObservableProperty]
    private string _body = string.Empty;

    [ObservableProperty]
    private bool _isRichText = true;

    [ObservableProperty]
    private bool _showCcBcc;

    [ObservableProperty]
    private bool _isPreview;

    [ObservableProperty]
    private string _previewHtml = string.Empty;

    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string? _error;

    public string WindowTitle => string.IsNullOrWhiteSpace(Subject) ? "New message" : Subject;

    /// <summary>Prepare the editor with a (possibly empty) draft.</summary>
    public void Initialize(ComposeDraft draft, IEnumerable<Account> accounts)
    {
        // Every property set below fires a change hook. The flag keeps them from counting as
        // edits, and IsDirty is cleared explicitly at the end.
        _loading = true;
        SetAccounts(accounts);
        var message = draft.Message;
        DraftId = message.Id;
        Kind = message.Kind;
        SourceMessageId = message.SourceMessageId;
        InReplyTo = message.InReplyTo;
        // Copies the list, so edits here do not touch the draft's own list.
        References = [.. message.References];
        MessageId = message.MessageId;
        // Falls back to the first account when the draft's account is not offered. The result is
        // null when there are no accounts.
        SelectedAccount = Accounts.FirstOrDefault(a => a.Id == message.AccountId) ?? Accounts.FirstOrDefault();
        To = string.Join("; ", message.To.Select(a => a.ToString()));
        Cc = string.Join("; ", message.Cc.Select(a => a.ToString()));
        Bcc = string.Join("; ", message.Bcc.Select(a => a.ToString()));
        // The Cc/Bcc row opens only when the draft already has such recipients.
        ShowCcBcc = message.Cc.Count + message.Bcc.Count > 0;
        Subject = message.Subject;
        Body = draft.EditorText;
        _loading = false;
        IsDirty = false;
    }

    /// <summary>Load a saved draft (opened from the Drafts folder).</summary>
    public void LoadDraft(Draft draft, IEnumerable<Account> accounts)
    {
        var message = draft.Payload;
        // Prefers the raw editor markup, then the plain text body, then empty text.
        Initialize(new ComposeDraft(message, message.EditorMarkup ?? message.TextBody ?? string.Empty), accounts);
        // Initialize already cleared the flag, so it is set again for the rich-text switch and the
        // attachments.
        _loading = true;
        // A draft without an HTML body opens in plain mode. The change to false runs
        // OnIsRichTextChanged, which passes Body through ToPlainText.
        IsRichText = message.HtmlBody is not null;
        // Attachments whose files no longer exist on disk are dropped without notice.
        foreach (var attachment in message.Attachments.Where(a => File.Exists(a.FilePath)))
        {
            Attachments.Add(new ComposeAttachmentViewModel(attachment));
        }

        _loading = false;
        IsDirty = false;
    }

    private void SetAccounts(IEnumerable<Account> accounts)
    {
        Accounts.Clear();
        foreach (var account in accounts)
        {
            Accounts.Add(account);
        }
    }

    private void MarkDirty()
    {
        if (_loading)
        {
            return;
        }

        IsDirty = true;
        // Any edit also clears a previous error message.
        Error = null;
    }

    partial void OnSelectedAccountChanged(Account? value) => MarkDirty();

    partial void OnToChanged(string value) => MarkDirty();

    partial void OnCcChanged(string value) => MarkDirty();

    partial void OnBccChanged(string value) => MarkDirty();

    partial void OnSubjectChanged(string value)
    {
        // WindowTitle is derived from Subject, so its change is announced by hand.
        OnPropertyChanged(nameof(WindowTitle));
        MarkDirty();
    }

    partial void OnBodyChanged(string value) => MarkDirty();

    partial void OnIsRichTextChanged(bool value)
    {
        // Only the switch to plain text converts the body. Switching back to rich text keeps the
        // plain text as it is.
        if (!value)
        {
            // switching to plain text keeps the readable text of the current content
            IsPreview = false;
            Body = RichTextConverter.ToPlainText(Body);
        }
    }

    partial void OnIsPreviewChanged(bool value)
    {
        if (value)
        {
            // The preview HTML is built when the preview turns on and is not refreshed by later
            // body changes.
            PreviewHtml = RichTextConverter.ToHtml(Body);
        }
    }

    /// <summary>Build the outgoing message from the editor state.</summary>
    public OutgoingMessage BuildMessage()
    {
        var message = new OutgoingMessage
        {
            Id = DraftId,
            AccountId = SelectedAccount?.Id ?? Guid.Empty,
            Kind = Kind,
            SourceMessageId = SourceMessageId,
            From = SelectedAccount is null ? null : new EmailAddress(SelectedAccount.Email, string.IsNullOrWhiteSpace(SelectedAccount.DisplayName) ? null : SelectedAccount.DisplayName),
            To = EmailAddress.ParseList(To, keepInvalid: true).ToList(),
            Cc = EmailAddress.ParseList(Cc, keepInvalid: true).ToList(),
            Bcc = EmailAddress.ParseList(Bcc, keepInvalid: true).ToList(),
            Subject = Subject.Trim(),
            MessageId = MessageId,
            InReplyTo = InReplyTo,
            References = [.. References],
            Attachments = Attachments.Select(a => a.Attachment).ToList()
        };

        // Rich mode stores three forms: plain text, HTML, and the raw editor markup that LoadDraft
        // reads back first. Plain mode sets only TextBody, so a reopened draft stays plain.
        if (IsRichText)
        {
            message.TextBody = RichTextConverter.ToPlainText(Body);
            message.HtmlBody = RichTextConverter.ToHtml(Body);
            message.EditorMarkup = Body;
        }
        else
        {
            message.TextBody = Body;
        }

        return message;
    }

    /// <summary>Attach files chosen from disk.</summary>
    public async Task AttachFilesAsync()
    {
        // Each picked file goes through AddAttachment. A file that fails the checks is skipped
        // with Error set, and the rest are still added.
        foreach (var path in await _dialogs.PickFilesAsync("Attach files").ConfigureAwait(true))
        {
            AddAttachment(path, inline: false);
        }
    }

    /// <summary>Attach an inline image (pasted or picked) and return the markdown that references it.</summary>
    public string? AddInlineImage(string path)
    {
        var attachment = AddAttachment(path, inline: true);
        // Returns markdown image syntax whose alt text is the file name without extension and
        // whose target is the cid: reference. Returns null when the file is missing or over the
        // limit.
        return attachment is null ? null : $"![{Path.GetFileNameWithoutExtension(attachment.FileName)}](cid:{attachment.ContentId})";
    }

    private OutgoingAttachment? AddAttachment(string path, bool inline)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return null;
        }

        // The total is measured from current file sizes on disk, and attachments whose files have
        // vanished count as zero.
        var currentTotal = Attachments.Sum(a => File.Exists(a.Attachment.FilePath) ? new FileInfo(a.Attachment.FilePath!).Length : 0);
        if (currentTotal + info.Length > MaximumMessageBytes)
        {
            Error = "Attachments exceed the 25 MB limit.";
            return null;
        }

        // Only inline attachments get a ContentId. It is a fresh GUID in N format followed by
        // "@welvarex", so two inline images never share one.
        var attachment = new OutgoingAttachment
        {
            FileName = AttachmentSafetyChecker.SanitizeFileName(info.Name),
            FilePath = info.FullName,
            ContentType = MimeTypes.GetMimeType(info.Name),
            IsInline = inline,
            ContentId = inline ? $"{Guid.NewGuid():N}@welvarex" : null
        };
        // Adding to the collection marks the editor dirty through CollectionChanged.
        Attachments.Add(new ComposeAttachmentViewModel(attachment));
        return attachment;
    }

    public void RemoveAttachment(ComposeAttachmentViewModel attachment) => Attachments.Remove(attachment);

    /// <summary>Queue the message for sending. Returns true when the editor can close.</summary>
    public async Task<bool> SendAsync()
    {
        Error = null;
        IsBusy = true;
        try
        {
            // A blank subject needs confirmation before anything else is checked.
            if (string.IsNullOrWhiteSpace(Subject)
                && !await _dialogs.ConfirmAsync("Send without a subject?", "This message has no subject.", "Send anyway").ConfigureAwait(true))
            {
                return false;
            }

            var account = SelectedAccount;
            // With no account selected, the access check is skipped and the message goes straight
            // to the send use case.
            if (account is not null)
            {
                var access = await _access.CheckAsync(account, CancellationToken.None).ConfigureAwait(true);
                if (!access.Allowed)
                {
                    // When premium is needed, the message gets an upgrade hint and Settings opens
                    // on its premium page.
                    Error = access.NeedsPremium ? access.Message + " Open Settings → Premium to upgrade." : access.Message;
                    if (access.NeedsPremium)
                    {
                        _dialogs.OpenSettings("premium");
                    }

                    return false;
                }
            }

            await _send.ExecuteAsync(BuildMessage(), CancellationToken.None).ConfigureAwait(true);
            // Only after queuing succeeds are dirty state, status and the toast updated and
            // CloseRequested raised.
            IsDirty = false;
            Status = "Queued for sending";
            _events.Publish(new ToastRequestedEvent(ToastKind.Info, "Sending message", string.IsNullOrWhiteSpace(Subject) ? "(no subject)" : Subject));
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (AccountValidationException ex)
        {
            // Validation errors are joined into one line.
            Error = string.Join(" ", ex.Errors);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Error = "The message could not be queued: " + ex.GetType().Name;
            return false;
        }
        finally
        {
            // IsBusy is cleared on every path, including the early returns above.
            IsBusy = false;
        }
    }

    /// <summary>Save local changes and, when asked, upload them to the server's Drafts folder.</summary>
    public async Task SaveDraftAsync(bool toServer = true)
    {
        if (SelectedAccount is null)
        {
            Error = "Select a sender account first.";
            return;
        }

        IsBusy = true;
        try
        {
            var message = BuildMessage();
            // From is null only without an account, which the check above already excludes.
            if (message.From is null)
            {
                return;
            }

            // Returns whether the server upload succeeded. There is no catch here, so exceptions
            // reach the caller with IsDirty still set.
            var uploaded = await _drafts.SaveAsync(message, toServer, CancellationToken.None).ConfigureAwait(true);
            IsDirty = false;
            // "Saved locally" appears only when an upload was asked for and failed. Otherwise the
            // status shows the save time.
            Status = toServer && !uploaded ? "Draft saved locally (server unavailable)" : $"Draft saved {DateTime.Now:HH:mm:ss}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Autosave the draft every <see cref="AppConstants.DraftAutosaveInterval"/> while changed.</summary>
    public void StartAutosave()
    {
        // Cancels any earlier loop, so only one autosave loop runs per editor.
        _autosave?.Cancel();
        var cts = _autosave = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                using var timer = new PeriodicTimer(AppConstants.DraftAutosaveInterval);
                while (await timer.WaitForNextTickAsync(cts.Token).ConfigureAwait(false))
                {
                    // Saves only when there are unsaved changes, an account is chosen and no other
                    // operation is running.
                    if (IsDirty && SelectedAccount is not null && !IsBusy)
                    {
                        // Runs the save on the UI thread and keeps it local, without uploading.
                        await Ui.InvokeAsync(() => SaveDraftAsync(toServer: false)).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>Delete the draft.</summary>
    public async Task DiscardAsync()
    {
        // Deletes the stored draft and clears the dirty flag, but leaves the window open.
        await _drafts.DeleteAsync(DraftId, CancellationToken.None).ConfigureAwait(true);
        IsDirty = false;
    }

    /// <summary>Ask about unsaved changes before closing. Returns true when the editor may close.</summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        if (!IsDirty)
        {
            return true;
        }

        switch (await _dialogs.ConfirmSaveAsync("Unsaved message", "This message has unsaved changes.").ConfigureAwait(true))
        {
            case ConfirmChoice.Save:
                await SaveDraftAsync(toServer: true).ConfigureAwait(true);
                return !IsDirty; // a failed save keeps the editor open
            case ConfirmChoice.Discard:
                // Discarding also deletes the stored draft before allowing the close.
                await _drafts.DeleteAsync(DraftId, CancellationToken.None).ConfigureAwait(true);
                IsDirty = false;
                return true;
            default:
                // Any other choice keeps the editor open.
                return false;
        }
    }

    /// <summary>
    /// Stops the autosave loop.
    /// </summary>
    public void Dispose() => _autosave?.Cancel();
}
