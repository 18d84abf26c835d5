/*
 * Shows a modal confirm prompt and reports which action closed it as a ConfirmChoice. The
 * constructor builds the message and a footer with an optional Cancel, an optional secondary
 * button mapped to Discard, and a primary button mapped to Save. Every button and the Escape and
 * Enter keys go through Finish, which stores the choice and closes the window. ShowAsync waits for
 * the close and returns the stored choice.
 */
namespace Welvarex.Desktop.Views;

using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

/// <summary>A modal confirm prompt with cancel, an optional secondary (discard) choice and a primary choice.</summary>
public sealed class ConfirmDialog : BaseModalWindow
{
    /// <summary>
    /// Starts as Cancel, so closing the window any other way, such as from the title bar, reports
    /// Cancel.
    /// </summary>
    private ConfirmChoice _choice = ConfirmChoice.Cancel;

    private ConfirmDialog(string title, string message, string primary, string? secondary, bool danger, bool showCancel)
    {
        Title = title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var text = new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Palette.TextSecondary,
        };

        var buttons = new System.Collections.Generic.List<Control>();
        if (showCancel)
            buttons.Add(ToolButton.Labeled(IconKind.None, "Cancel", () => Finish(ConfirmChoice.Cancel), ButtonVariant.Outline));
        if (secondary is not null)
            buttons.Add(ToolButton.Labeled(IconKind.None, secondary, () => Finish(ConfirmChoice.Discard), ButtonVariant.Outline));
        var ok = ToolButton.Labeled(IconKind.None, primary, () => Finish(ConfirmChoice.Save), danger ? ButtonVariant.Danger : ButtonVariant.Primary);
        buttons.Add(ok);

        Content = new Border { Padding = new Avalonia.Thickness(20, 16), Child = text };
        SetFooter(new ModalFooter(buttons.ToArray()));

        // Escape cancels even when showCancel hid the Cancel button, and Enter gives the same Save
        // as the primary button.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Finish(ConfirmChoice.Cancel);
            else if (e.Key == Key.Enter) Finish(ConfirmChoice.Save);
        };
        // Gives the primary button focus once the window is shown.
        Opened += (_, _) => ok.Focus();
    }

    private void Finish(ConfirmChoice choice)
    {
        _choice = choice;
        Close();
    }

    public static async Task<ConfirmChoice> ShowAsync(Window? owner, string title, string message, string primary, string? secondary = null, bool danger = false, bool showCancel = true)
    {
        var dialog = new ConfirmDialog(title, message, primary, secondary, danger, showCancel);
        // Without an owner the window cannot open as a dialog, so it opens modelessly and the call
        // waits for Closed through a TaskCompletionSource.
        if (owner is not null)
            await dialog.ShowDialog(owner);
        else
        {
            dialog.Show();
            var tcs = new TaskCompletionSource();
            dialog.Closed += (_, _) => tcs.TrySetResult();
            await tcs.Task;
        }
        // Read only after the window has closed, by which time Finish or the Cancel default has
        // set it.
        return dialog._choice;
    }
}
