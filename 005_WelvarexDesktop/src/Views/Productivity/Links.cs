using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Welvarex.Core.Enums;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>Copying a field to the clipboard and opening a web address from the productivity views.</summary>
public static class Links
{
    /// <summary>Puts the text on the clipboard and confirms it with a toast naming the field.</summary>
    public static async void Copy(Visual owner, MainWindowViewModel shell, string text, string label)
    {
        if (TopLevel.GetTopLevel(owner)?.Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(text);
        shell.Toasts.Show(ToastKind.Success, "Copied", label);
    }

    /// <summary>
    /// Opens a web address in the browser. A bare "example.com" gets https://; only http and https
    /// are opened, as in the message viewer.
    /// </summary>
    public static void Open(string target)
    {
        var text = target.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // No browser is registered; nothing else can be done from a click.
        }
    }
}
