using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Shared visual row used by both inbox panes, managed folders, saved searches, bulk, and drafts.
/// This is a row presenter for display-only list models; the model already contains every bindable value.
/// It builds fixed slots instead of reshaping the row whenever unread/star/attachment state changes.
/// </summary>
public static class MessageRowTemplate
{
    public static Control Build(
        MessageRowViewModel row,
        Action<MessageRowViewModel> toggleStar,
        bool showFolderless = false)
    {
        // Column 1: unread dot + star button (fixed width so the sender line doesn't jump).
        var unreadDot = new Border
        {
            Width = 7,
            Height = 7,
            CornerRadius = new CornerRadius(4),
            Background = Palette.Accent,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Compact star for the row — a full-size icon button made every row twice as tall.
        var starButton = new ToolButton(
            IconKind.Star,
            null,
            ButtonVariant.Flat,
            "Star")
        {
            Width = 20,
            Height = 20,
            MinHeight = 20,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // This relies on ToolButton content being a StackPanel whose first child is the Icon. Any
        // other shape throws an InvalidCastException here.
        var starIcon = (Icon)((StackPanel)starButton.Content!).Children[0];
        starIcon.Size = 14;
        // The click only passes the row to the callback. The visuals change only when the row
        // raises PropertyChanged.
        starButton.Click += (_, _) => toggleStar(row);

        // Row 1 of the text stack: sender (left) + date (right).
        var sender = Ui.Text(row.Sender, Palette.TextPrimary, 12);
        var date = Ui.Text(row.DateText, Palette.TextSecondary, 11);

        var subject = Ui.Text(row.Subject, Palette.TextPrimary, 12);
        var snippet = Ui.Text(row.Snippet, Palette.TextMuted, 11);

        // The right end of the second row — paperclip and the important marker.
        var attach = new Icon(IconKind.Attach, 13)
        {
            Brush = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center
        };

        var important = new Icon(IconKind.Warning, 13)
        {
            Brush = Palette.Error,
            VerticalAlignment = VerticalAlignment.Center
        };

        void Refresh()
        {
            var unread = row.IsUnread;
            // Opacity, not IsVisible, so the dot keeps its place and the leading column never
            // changes size.
            unreadDot.Opacity = unread ? 1 : 0;
            starIcon.Brush = row.IsStarred ? Palette.Warning : Palette.TextMuted;
            starIcon.Filled = row.IsStarred;

            var weight = unread ? FontWeight.SemiBold : FontWeight.Normal;
            sender.FontWeight = weight;
            subject.FontWeight = weight;

            sender.Text = row.Sender;
            subject.Text = row.Subject;
            snippet.Text = row.Snippet;
            date.Text = row.DateText;

            attach.IsVisible = row.HasAttachments;
            important.IsVisible = row.IsHighImportance;
        }

        // Every notification rewrites all fields, whichever property changed.
        row.PropertyChanged += (_, _) => Refresh();
        Refresh();

        // The date takes its natural width and the sender gets whatever remains, so the date stays
        // pinned to the right.
        var lineOne = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        lineOne.Children.Add(sender);
        lineOne.Children.Add(Ui.Col(date, 1));
        date.Margin = new Thickness(8, 0, 0, 0);

        // The important marker sits before the paperclip, which keeps the paperclip at the far
        // right.
        var lineTwo = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        lineTwo.Children.Add(snippet);
        lineTwo.Children.Add(Ui.Col(important, 1));
        lineTwo.Children.Add(Ui.Col(attach, 2));
        attach.Margin = new Thickness(6, 0, 0, 0);
        important.Margin = new Thickness(6, 0, 0, 0);

        var textStack = new StackPanel { Spacing = 1 };
        textStack.Children.Add(lineOne);
        textStack.Children.Add(subject);
        textStack.Children.Add(lineTwo);

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        // 28 fits the 7-wide dot on the left and the 20-wide star on the right with 1 unit between
        // them, so they never overlap.
        var leadingStack = new Grid { Width = 28 };
        leadingStack.Children.Add(unreadDot);
        leadingStack.Children.Add(starButton);
        unreadDot.HorizontalAlignment = HorizontalAlignment.Left;
        unreadDot.Margin = new Thickness(0);
        starButton.HorizontalAlignment = HorizontalAlignment.Right;
        starButton.VerticalAlignment = VerticalAlignment.Top;

        layout.Children.Add(leadingStack);
        layout.Children.Add(Ui.Col(textStack, 1));

        layout.Margin = new Thickness(10, 6, 10, 6);

        // Thin bottom border separates rows.
        return new Border
        {
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = layout,
            Background = Brushes.Transparent
        };
    }
}
