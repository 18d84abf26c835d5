/*
 * Wraps an outgoing attachment with the name and size text that the compose window displays.
 * MarkupEditor gives pure text edits for the body box: each takes the text and a selection and
 * returns new text with the selection to apply. Reversed or out-of-range selections are normalised
 * first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.DTOs;

namespace Welvarex.Desktop.ViewModels;

public sealed partial class ComposeAttachmentViewModel : ObservableObject
{
    public OutgoingAttachment Attachment { get; }
    public string Name => Attachment.FileName;
    public string SizeText { get; }
    public bool IsInline => Attachment.IsInline;

    public ComposeAttachmentViewModel(OutgoingAttachment attachment)
    {
        Attachment = attachment;
        // The size is read once at construction. A file missing at that moment shows a dash.
        SizeText = System.IO.File.Exists(attachment.FilePath)
            ? Shared.Helpers.FileSizeFormatter.Format(new System.IO.FileInfo(attachment.FilePath).Length)
            : "—";
    }
}

/// <summary>
/// Text editing helpers for the body box.
/// </summary>
public static class MarkupEditor
{
    /// <summary>Wrap the selection in a marker; select the placeholder when nothing is selected.</summary>
    public static (string Text, int Start, int End) Wrap(string text, int start, int end, string prefix, string suffix,
        string placeholder = "text")
    {
        // Orders and clamps the selection into the text. Example: "abc" with 1..2 wrapped in "**"
        // gives "a**b**c" with 3..4 selected.
        start = Math.Clamp(Math.Min(start, end), 0, text.Length);
        end = Math.Clamp(Math.Max(start, end), start, text.Length);
        var selected = text[start..end];
        // With an empty selection, the placeholder is inserted and left selected so typing
        // replaces it.
        if (selected.Length == 0) selected = placeholder;
        var result = text[..start] + prefix + selected + suffix + text[end..];
        return (result, start + prefix.Length, start + prefix.Length + selected.Length);
    }

    /// <summary>Prefix every selected line (lists, quotes). The whole block stays selected.</summary>
    public static (string Text, int Start, int End) PrefixLines(string text, int start, int end, Func<int, string> prefixForLine)
    {
        start = Math.Clamp(Math.Min(start, end), 0, text.Length);
        end = Math.Clamp(Math.Max(start, end), start, text.Length);
        // Extends the selection back to its line start. Searching from start - 1 keeps a caret
        // sitting just after a newline on its own line, and not finding a newline gives 0.
        var lineStart = start == 0 ? 0 : text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
        var lineEnd = text.IndexOf('\n', end);
        if (lineEnd < 0) lineEnd = text.Length;
        var block = text[lineStart..lineEnd];
        var lines = block.Split('\n');
        // The callback gets each line's zero-based index, so numbered prefixes can count.
        var rebuilt = string.Join('\n', lines.Select((line, i) => prefixForLine(i) + line));
        var result = text[..lineStart] + rebuilt + text[lineEnd..];
        return (result, lineStart, lineStart + rebuilt.Length);
    }
}
