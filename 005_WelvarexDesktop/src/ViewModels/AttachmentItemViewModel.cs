/*
 * Turns one message attachment into a bindable row for the UI. The safety verdict is computed once
 * in the constructor, and the icon, the danger flags, the warning text and the viewer offer are
 * all derived from it. Viewing, opening and saving each fetch the file through the body service
 * first and act on the returned path. Saving and downloading go through CopyToAsync, which records
 * the written path that IsDownloaded and OpenDownloadedAsync rely on. Any failure other than
 * cancellation becomes an error toast on the event bus instead of an exception.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.Services;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Documents;
using Welvarex.Shared.Helpers;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// One attachment of an opened message, with its safety assessment and a one-click download.
/// An executable or archive-with-executable gets a warning and the open-anyway confirmation,
/// never silence.
///
/// Open and download fetch the file first and only hand it on once it is really on disk.
/// </summary>
public sealed partial class AttachmentItemViewModel : ObservableObject
{
    private readonly IMessageBodyService _bodies;
    private readonly IDialogService _dialogs;
    private readonly IEventBus _events;

    public AttachmentItemViewModel(Attachment attachment, IMessageBodyService bodies,
        IDialogService dialogs, IEventBus events)
    {
        Attachment = attachment;
        _bodies = bodies;
        _dialogs = dialogs;
        _events = events;
        // Checked only here, so a change to the file name or content type after construction never
        // changes the verdict or anything derived from it.
        Safety = AttachmentSafetyChecker.Check(attachment.FileName, attachment.ContentType);
    }

    public Attachment Attachment { get; }
    public string Name => Attachment.FileName;
    /// <summary>
    /// A size of zero or less, meaning unknown, shows a dash instead of "0 B".
    /// </summary>
    public string SizeText => Attachment.Size > 0 ? FileSizeFormatter.Format(Attachment.Size) : "—";
    public string TypeText => Attachment.ContentType;
    public AttachmentSafetyResult Safety { get; }
    /// <summary>
    /// A dangerous verdict overrides the type-based icon, so a dangerous image shows the warning
    /// icon, not the image icon.
    /// </summary>
    public IconKind Icon => Safety.Risk == AttachmentRisk.Dangerous ? IconKind.Warning : IconFor(Attachment);
    public bool IsDangerous => Safety.Risk == AttachmentRisk.Dangerous;
    public bool IsSuspicious => Safety.Risk == AttachmentRisk.Suspicious;
    public string? Warning => Safety.Reason;

    [ObservableProperty] private bool _isBusy;

    /// <summary>Where the last downloaded or saved copy was written, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDownloaded))]
    private string? _downloadedPath;

    /// <summary>
    /// The file is checked on every read, but change notification fires only when DownloadedPath
    /// changes, so a copy deleted outside the app is noticed only on the next read.
    /// </summary>
    public bool IsDownloaded => DownloadedPath is not null && File.Exists(DownloadedPath);

    /// <summary>The built-in viewer is offered for a file it can show, never for a dangerous one.</summary>
    public bool CanView => DocumentReader.CanView(Name, Attachment.ContentType) && !IsDangerous;

    /// <summary>Asks where to save a copy of the attachment and writes it there; the stored
    /// original is never modified.</summary>
    public async Task SaveAsAsync()
    {
        var destination = await _dialogs.PickSaveFileAsync(AttachmentSafetyChecker.SanitizeFileName(Name)).ConfigureAwait(true);
        // Null means the save dialog was dismissed; nothing is fetched or written.
        if (destination is null)
        {
            return;
        }
        await CopyToAsync(destination).ConfigureAwait(true);
    }

    /// <summary>Fetches the file and shows it in the built-in viewer, whose actions can still save
    /// it or open it elsewhere.</summary>
    public async Task ViewAsync()
    {
        IsBusy = true;
        try
        {
            var downloaded = await _bodies.DownloadAttachmentAsync(Attachment.Id).ConfigureAwait(true);
            // The viewer's callbacks start their tasks without awaiting them; each handles its own
            // failures and busy state.
            _dialogs.ShowAttachmentViewer(downloaded, Name, Attachment.ContentType,
                saveAs: () => _ = SaveAsAsync(), openExternal: () => _ = OpenAsync());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error, "Could not open attachment",
                "Check your connection and try again."));
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the busy flag cannot stay set.
            IsBusy = false;
        }
    }

    /// <summary>Opens the copy already on disk, after the same confirmation as any other open;
    /// without such a copy the attachment is fetched and opened instead.</summary>
    public async Task OpenDownloadedAsync()
    {
        if (!IsDownloaded)
        {
            // Falls back to the fetch-and-open path, which asks its own confirmation, so the user
            // is never asked twice.
            await OpenAsync().ConfigureAwait(true);
            return;
        }
        if (Safety.RequiresConfirmation)
        {
            var proceed = await _dialogs.ConfirmAsync(
                IsDangerous ? "Open potentially dangerous file?" : "Open this file?",
                Name + "\n\n" + Safety.Reason + "\n\nOnly open it if you trust the sender and expected this file.",
                confirmText: "Open anyway", destructive: IsDangerous).ConfigureAwait(true);
            if (!proceed)
            {
                return;
            }
        }
        _dialogs.OpenExternal(DownloadedPath!);
    }

    public async Task DownloadAsync()
    {
        var folder = DownloadsFolder();
        Directory.CreateDirectory(folder);
        // The sanitized name is made unique, so an existing download of the same name is kept
        // rather than replaced.
        var target = UniquePath(Path.Combine(folder, AttachmentSafetyChecker.SanitizeFileName(Name)));
        await CopyToAsync(target).ConfigureAwait(true);
    }

    private static string DownloadsFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    private static string UniquePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // For example, if "report.pdf" exists this tries "report (1).pdf", then "report (2).pdf",
        // up to 999.
        for (var i = 1; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
        // When every numbered name is taken, the original path comes back, and CopyToAsync then
        // overwrites it.
        return path;
    }

    private async Task CopyToAsync(string target)
    {
        IsBusy = true;
        try
        {
            var source = await _bodies.DownloadAttachmentAsync(Attachment.Id).ConfigureAwait(true);
            // The copy runs on the thread pool so a large file does not block the UI thread.
            // ConfigureAwait(true) returns to the UI context for the property updates that follow.
            await Task.Run(() => File.Copy(source, target, overwrite: true)).ConfigureAwait(true);
            // Set only after the copy completed, so IsDownloaded never points at a partly written
            // file.
            DownloadedPath = target;
            _events.Publish(new ToastRequestedEvent(ToastKind.Success, "Attachment saved", target));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error, "Could not download attachment",
                "Check your connection and try again."));
        }
        finally
        {
            IsBusy = false;
        }
    }

    public Task OpenAsync() => OpenCoreAsync(withChooser: false);

    public Task OpenWithAsync() => OpenCoreAsync(withChooser: true);

    private async Task OpenCoreAsync(bool withChooser)
    {
        // The confirmation comes before IsBusy and the fetch, so declining downloads nothing and
        // never shows the row as busy.
        if (Safety.RequiresConfirmation)
        {
            var proceed = await _dialogs.ConfirmAsync(
                IsDangerous ? "Open potentially dangerous file?" : "Open this file?",
                Name + "\n\n" + Safety.Reason + "\n\nOnly open it if you trust the sender and expected this file.",
                confirmText: "Open anyway", destructive: IsDangerous).ConfigureAwait(true);
            if (!proceed)
            {
                return;
            }
        }
        IsBusy = true;
        try
        {
            var file = await _bodies.DownloadAttachmentAsync(Attachment.Id).ConfigureAwait(true);
            if (withChooser)
            {
                // Lets the user pick the application; the other branch uses the system default
                // handler.
                _dialogs.OpenWith(file);
            }
            else
            {
                _dialogs.OpenExternal(file);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error, "Could not open attachment",
                "Check your connection and try again."));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static IconKind IconFor(Attachment a)
    {
        // Lowercased so a type such as "Image/PNG" still gets the image icon.
        var type = a.ContentType.ToLowerInvariant();
        if (type.StartsWith("image/", StringComparison.Ordinal)) { return IconKind.Image; }
        return IconKind.File;
    }
}
