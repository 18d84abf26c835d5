using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

// A downloadable attachment: icon, name, size + type, or a warning for risky files.
// Save As… lives behind "…": it is the slow, dialog-opening path, so it is not the button
// you reach for when you simply want the file back.
public static class AttachmentRowTemplate
{
    public static Control Build(AttachmentItemViewModel item)
    {
        // Danger wins over suspicion, so a file flagged as both gets the error colour.
        var icon = new Icon(item.Icon, 16)
        {
            Brush = item.IsDangerous
                ? Palette.Error
                : item.IsSuspicious ? Palette.Warning : Palette.TextSecondary
        };

        var name = Ui.Text(item.Name, Palette.TextPrimary, 12);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // The name is trimmed with an ellipsis, so the tooltip carries the full name, with any
        // warning on a second line.
        ToolTip.SetTip(name, item.Warning is null ? item.Name : $"{item.Name}\n{item.Warning}");

        var size = Ui.Text(item.SizeText, Palette.TextSecondary, 11, mono: true);
        var type = Ui.Text(item.TypeText, Palette.TextMuted, 11, mono: true);

        var download = ToolButton.Labeled(IconKind.Download, "Download", () => item.DownloadAsync(),
            ButtonVariant.Outline);
        var open = ToolButton.Labeled(IconKind.Open, "Open",
            () => item.OpenDownloadedAsync(), ButtonVariant.Accent, "Open the downloaded file");
        // Read it without saving: the message's own window, not another application.
        var view = ToolButton.Labeled(IconKind.Eye, "View", () => item.ViewAsync(),
            ButtonVariant.Outline, "Read it here: pictures, text, Word and PDF");
        var more = new ToolButton(IconKind.More, tip: "View, Save As, Open, Open With");
        // The menu is built on each click, so "View here" follows CanView at that moment rather
        // than at build time.
        more.Click += (_, _) =>
        {
            var entries = new List<MenuEntry>();
            if (item.CanView)
            {
                entries.Add(new MenuEntry("View here", IconKind.Eye, () => item.ViewAsync()));
            }

            entries.Add(new MenuEntry("Save As…", IconKind.Save, () => item.SaveAsAsync()));
            entries.Add(new MenuEntry("Open", IconKind.Open, () => item.OpenAsync()));
            entries.Add(new MenuEntry("Open With…", IconKind.Open, () => item.OpenWithAsync()));
            MenuBuilder.ShowBelow(more, entries.ToArray());
        };

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(8, 4)
        };
        row.Children.Add(icon);
        // When there is a warning it takes the type text's place under the name, so the type is
        // not shown at all.
        row.Children.Add(Ui.Col(new StackPanel
        {
            Margin = new Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { name, item.Warning is null ? type : Ui.Text(item.Warning,
                item.IsDangerous ? Palette.Error : Palette.Warning, 11) }
        }, 1, 1));
        row.Children.Add(Ui.Col(size, 2, 1));
        row.Children.Add(Ui.Col(view, 3, 1));
        row.Children.Add(Ui.Col(download, 4, 1));
        // Download and Open share column 4. Refresh keeps exactly one of them visible, because it
        // bases both on IsDownloaded.
        row.Children.Add(Ui.Col(open, 4, 1));
        row.Children.Add(Ui.Col(more, 5, 1));

        size.Margin = new Thickness(8, 0);
        download.Margin = new Thickness(0, 0, 2, 0);
        view.Margin = new Thickness(0, 0, 4, 0);
        open.Margin = new Thickness(0, 0, 2, 0);

        // Which buttons make sense changes with every state: downloading, downloaded, and once there it can
        // be viewed or not. So the row listens rather than guessing once at build time.
        void Refresh()
        {
            // While the item is busy, these buttons cannot start another action.
            download.IsEnabled = !item.IsBusy;
            view.IsEnabled = !item.IsBusy;
            more.IsEnabled = !item.IsBusy;
            download.IsVisible = !item.IsDownloaded;
            open.IsVisible = item.IsDownloaded;
            view.IsVisible = item.CanView;
        }
        item.PropertyChanged += (_, _) => Refresh();
        // PropertyChanged only reports later changes, so this first call sets the starting state.
        Refresh();

        return new Border
        {
            Margin = new Thickness(0, 0, 0, 4),
            // Slightly tinted for the ones you should not open.
            Background = item.IsDangerous ? Palette.ErrorSoft : Palette.ElevatedBg,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Child = row
        };
    }
}
