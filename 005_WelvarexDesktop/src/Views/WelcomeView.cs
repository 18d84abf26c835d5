/*
 * Builds the centred empty-state screen: a logo, two buttons that open the account wizard and the
 * settings dialog, three feature bullets and a recent-accounts section. The recent section is one
 * stack panel kept in a field and rebuilt in place by Refresh. Refresh runs on construction and
 * whenever the shell reports that RecentAccounts changed. A small extension lets a text block set
 * its horizontal alignment inside an object initializer.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>Empty-state view — logo, actions and recent accounts.</summary>
public sealed class WelcomeView : Border
{
    public WelcomeView(MainWindowViewModel shell)
    {
        Background = Palette.PanelBg;

        var add = ToolButton.Labeled(IconKind.Plus, "Add Email Account", () => shell.Dialogs.OpenAccountWizard(), ButtonVariant.Accent);
        add.Height = 28;
        add.MinHeight = 28;
        add.Padding = new Avalonia.Thickness(14, 0);
        var settings = ToolButton.Labeled(IconKind.Settings, "Open Settings", () => shell.Dialogs.OpenSettings(), ButtonVariant.Outline);
        settings.Height = 28;
        settings.MinHeight = 28;

        // Both fields must be assigned before the first Refresh call below, since Refresh reads
        // them.
        _shell = shell;
        _recent = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        // Other shell property changes leave the recent list untouched.
        shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainWindowViewModel.RecentAccounts)) Refresh(); };
        Refresh();

        Child = new StackPanel
        {
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Border { HorizontalAlignment = HorizontalAlignment.Center, Child = Logo.Create(56) },
                Ui.Text("Welcome to Welvarex", Palette.TextPrimary, 20, Avalonia.Media.FontWeight.SemiBold).WithAlign(HorizontalAlignment.Center),
                Ui.Text("A fast desktop mail client with offline access and local search.", Palette.TextSecondary, 12).WithAlign(HorizontalAlignment.Center),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { add, settings }
                },
                new StackPanel
                {
                    Spacing = 10,
                    Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        Bullet(IconKind.Lock, "Private by default", "Passwords live in your system keychain. Remote images stay blocked."),
                        Bullet(IconKind.Wifi, "Works offline", "Read, search and write mail without a connection. Sending resumes automatically."),
                        Bullet(IconKind.Search, "Instant search", "Full-text search runs on your device across every account.")
                    }
                },
                _recent
            }
        };
    }

    /// <summary>
    /// _recent is placed in the layout only once, so Refresh swaps just its children and the panel
    /// keeps its place at the bottom of the stack.
    /// </summary>
    private readonly StackPanel _recent;
    private readonly MainWindowViewModel _shell;

    /// <summary>
    /// Lays out one feature row: a 28-pixel rounded tile holding a 16-pixel icon, beside a bold
    /// title and a description that wraps at 300 pixels.
    /// </summary>
    internal static Control Bullet(IconKind icon, string title, string text) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new Border
                {
                    Width = 28, Height = 28, CornerRadius = new Avalonia.CornerRadius(4),
                    Background = Palette.AccentVerySoft,
                    Child = new Icon(icon, 16) { Brush = Palette.AccentText, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                },
                new StackPanel
                {
                    Children =
                    {
                        Ui.Text(title, Palette.TextPrimary, 12, Avalonia.Media.FontWeight.SemiBold),
                        new TextBlock
                        {
                            Text = text,
                            Foreground = Palette.TextSecondary,
                            FontSize = 11,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            MaxWidth = 300
                        }
                    }
                }
            }
        };

    private void Refresh()
    {
        // Clearing first makes each call rebuild the section from scratch, so repeated
        // notifications never leave duplicate buttons.
        _recent.Children.Clear();
        // With no recent accounts the section stays empty, and its heading is not shown either.
        if (_shell.RecentAccounts.Count == 0) return;

        _recent.Children.Add(Ui.Text("RECENT ACCOUNTS", Palette.TextMuted, 10, Avalonia.Media.FontWeight.SemiBold));
        foreach (var email in _shell.RecentAccounts)
        {
            // Each button captures its own email and passes that address to the account wizard
            // when clicked.
            var button = ToolButton.Labeled(IconKind.Mail, email, () => _shell.Dialogs.OpenAccountWizard(email), ButtonVariant.Flat);
            _recent.Children.Add(button);
        }
    }
}

internal static class TextBlockExtensions
{
    /// <summary>
    /// Sets the alignment on the same block and returns it, so the call can sit inside a collection
    /// initializer as it does in the welcome stack.
    /// </summary>
    public static TextBlock WithAlign(this TextBlock block, HorizontalAlignment alignment)
    {
        block.HorizontalAlignment = alignment;
        return block;
    }
}
