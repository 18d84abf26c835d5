/*
 * Shows a small modal window with two clickable cards, one per account kind, and reports which one
 * was picked. Each card built by Card highlights on hover or keyboard focus, and calls Choose on a
 * left-click release or on Enter/Space. Choose stores the kind in Choice and then closes the
 * window. Escape closes the window without setting anything, so Choice stays null. ShowAsync
 * creates the window, waits until it closes (as an owned dialog or through its Closed event), then
 * returns Choice.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views;

/// <summary>"Add account" type picker: Welvarex (FMPX) or Any mail (IMAP/SMTP).</summary>
public sealed class AccountTypeWindow : BaseModalWindow
{
    /// <summary>The chosen type; null when cancelled.</summary>
    public NewAccountKind? Choice { get; private set; }

    public AccountTypeWindow()
    {
        Title = "Add account";
        Width = 460;
        // The width is fixed at 460 while the height follows the content, so the cards' text
        // decides how tall the window is.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // Two equal star columns split the width evenly between the two cards, with 12 px between
        // them.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 };
        grid.Children.Add(Card(IconKind.Bolt, "Welvarex", "FMPX protocol", NewAccountKind.Welvarex));
        grid.Children.Add(Ui.Col(Card(IconKind.Mail, "Any mail", "IMAP/SMTP", NewAccountKind.Imap), 1, 1));

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 14,
            Children =
            {
                Ui.Text("Choose account type", Palette.TextPrimary, 14, FontWeight.SemiBold),
                grid,
            },
        };
        KeyDown += (_, e) =>
        {
            // Closing here leaves Choice untouched, so callers of ShowAsync receive null, meaning
            // cancelled.
            if (e.Key is Key.Escape) Close();
        };
    }

    private Control Card(IconKind icon, string title, string subtitle, NewAccountKind kind)
    {
        var titleText = Ui.Text(title, Palette.TextPrimary, 13, FontWeight.SemiBold);
        titleText.HorizontalAlignment = HorizontalAlignment.Center;
        var subtitleText = Ui.Text(subtitle, Palette.TextSecondary, 11);
        subtitleText.HorizontalAlignment = HorizontalAlignment.Center;

        var border = new Border
        {
            Background = Palette.ElevatedBg,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 18),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = true,
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new Border
                    {
                        // A 44×44 box with a corner radius of 22 (half its size) draws a circle
                        // behind the 22 px icon.
                        Width = 44,
                        Height = 44,
                        CornerRadius = new CornerRadius(22),
                        Background = Palette.AccentSoft,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new Icon(icon, 22)
                        {
                            Brush = Palette.AccentText,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            titleText,
                            subtitleText,
                        },
                    },
                },
            },
        };

        // This local function captures this card's border, so each card changes only its own
        // colours.
        void Highlight(bool active)
        {
            border.Background = active ? Palette.AccentVerySoft : Palette.ElevatedBg;
            border.BorderBrush = active ? Palette.AccentText : Palette.Border;
        }

        border.PointerEntered += (_, _) => Highlight(true);
        // When the pointer leaves, the highlight stays if the card still has keyboard focus.
        border.PointerExited += (_, _) => Highlight(border.IsFocused);
        border.GotFocus += (_, _) => Highlight(true);
        // Losing focus clears the highlight even if the pointer is still over the card.
        border.LostFocus += (_, _) => Highlight(false);
        border.PointerReleased += (_, e) =>
        {
            // InitialPressMouseButton is the button that started the press, so only a left-button
            // release picks the kind.
            if (e.InitialPressMouseButton == MouseButton.Left) Choose(kind);
        };
        border.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                Choose(kind);
                // The key press is marked handled so it is not routed further to the window.
                e.Handled = true;
            }
        };
        return border;
    }

    private void Choose(NewAccountKind kind)
    {
        // Choice is set before Close so the value is already in place when ShowAsync resumes after
        // the window closes.
        Choice = kind;
        Close();
    }

    /// <summary>Show the picker (as a dialog over <paramref name="owner"/> when given, otherwise
    /// a non-owner window) and return the chosen type, or null when cancelled.</summary>
    public static async Task<NewAccountKind?> ShowAsync(Window? owner)
    {
        var dialog = new AccountTypeWindow();
        if (owner is not null)
        {
            // ShowDialog completes only when the dialog closes.
            await dialog.ShowDialog(owner);
        }
        else
        {
            dialog.Show();
            // Show returns at once, so this TaskCompletionSource turns the Closed event into
            // something ShowAsync can await. TrySetResult makes a repeated Closed event harmless.
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            await closed.Task;
        }
        // This is null when the window was closed by Escape or by the title bar instead of a card.
        return dialog.Choice;
    }
}
