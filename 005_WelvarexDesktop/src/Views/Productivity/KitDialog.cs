using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Platform;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>
/// A small modal form of the productivity views: a body, Cancel and a confirm button. Confirm
/// runs the validator first; its text, when not null, is shown under the form and the dialog
/// stays open.
/// </summary>
public sealed class KitDialog : BaseModalWindow
{
    private readonly Func<string?>? _validate;
    private bool _confirmed;
    private readonly TextBlock _error = new() { Foreground = Pd.Danger, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };

    protected override bool EscapeCloses => true;

    public KitDialog(string title, Control body, string confirmText, Func<string?>? validate = null, double width = 440)
    {
        _validate = validate;
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Content = new StackPanel { Margin = new Thickness(20, 16), Spacing = 10, Children = { body, _error } };
        var confirm = Kit.Primary(confirmText, IconKind.None, Confirm);
        SetFooter(new ModalFooter(Kit.Secondary("Cancel", action: () => Close(false)), confirm));

        // Enter confirms, except inside a multi-line box where it starts a new line.
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || e.Handled || e.Source is TextBox { AcceptsReturn: true }) return;
            e.Handled = true;
            Confirm();
        };
    }

    private void Confirm()
    {
        var error = _validate?.Invoke();
        _error.Text = error;
        _error.IsVisible = error is not null;
        if (error is not null) return;
        _confirmed = true;
        Close(true);
    }

    /// <summary>Shows the dialog over the window that holds <paramref name="owner"/>; true when confirmed.</summary>
    public static async Task<bool> ShowAsync(Visual owner, KitDialog dialog)
    {
        if (Kit.OwnerOf(owner) is { } window)
        {
            return await dialog.ShowDialog<bool>(window);
        }

        // Outside a window tree there is nothing to be modal to, so the dialog opens on its own.
        await DialogService.ShowAloneAsync(dialog);
        return dialog._confirmed;
    }

    /// <summary>Asks for one line of text; null when cancelled or left empty.</summary>
    public static async Task<string?> PromptAsync(Visual owner, string title, string label, string initial = "",
        string confirm = "Save", string? placeholder = null)
    {
        var box = Kit.Input(placeholder, initial);
        var dialog = new KitDialog(title, Kit.Field(label, box), confirm);
        dialog.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        return await ShowAsync(owner, dialog) && !string.IsNullOrWhiteSpace(box.Text) ? box.Text.Trim() : null;
    }
}
