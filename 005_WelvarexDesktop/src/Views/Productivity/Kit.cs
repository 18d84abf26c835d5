/*
 * Builds the Avalonia controls that the productivity views share: styled buttons, text, dividers,
 * cards, pills, avatars, form inputs, side-rail tiles, a context menu and toasts. Each factory
 * returns a new control and keeps no state between calls. Where a caller passes a change or click
 * delegate, it is wired to the control's own event, so user edits flow straight back into that
 * delegate. Menu opens its popup at once, and Fit keeps resizing a page for as long as its host
 * raises bounds changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views.Productivity;

// Shared building blocks for the productivity surfaces.
internal static class Kit
{
    /// <summary>
    /// Primary, Ghost and DangerButton require a click handler, while Secondary lets the action
    /// default to null; all four pass their text, icon and style straight to the KitButton
    /// constructor.
    /// </summary>
    public static KitButton Primary(string text, IconKind icon, Action onClick, string? tip = null)
        => new(text, icon, KitStyle.Primary, onClick, tip);

    public static KitButton Secondary(string text, IconKind icon = IconKind.None, Action? action = null, string? tip = null)
        => new(text, icon, KitStyle.Secondary, action, tip);

    public static KitButton Ghost(string text, IconKind icon, Action onClick, string? tip = null)
        => new(text, icon, KitStyle.Ghost, onClick, tip);

    public static KitButton DangerButton(string text, IconKind icon, Action onClick)
        => new(text, icon, KitStyle.Danger, onClick);

    /// <summary>
    /// Passes null as the text, so the button shows only the icon, and danger swaps the Icon style
    /// for Danger; IsEnabled is set by the initializer after construction.
    /// </summary>
    public static KitButton IconButton(IconKind icon, string tooltip, Action onClick, bool compact = true, bool danger = false,
        bool tip = false, bool enabled = true)
        => new(null, icon, danger ? KitStyle.Danger : KitStyle.Icon, onClick, tooltip, compact, tip) { IsEnabled = enabled };

    /// <summary>
    /// A null brush falls back to Palette.TextPrimary, and vertical centring lets the label line up
    /// with buttons in a horizontal row.
    /// </summary>
    public static TextBlock Label(string text, double size = 12, IBrush? brush = null, FontWeight weight = FontWeight.Normal)
        => new() { Text = text, FontSize = size, Foreground = brush ?? Palette.TextPrimary, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center };

    // Upper-case group heading.
    public static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 10.5,
        FontWeight = FontWeight.SemiBold,
        Foreground = Palette.TextMuted,
        Margin = new Thickness(10, 14, 10, 4)
    };

    /// <summary>
    /// A 1-px horizontal rule that stretches to the full width of its parent.
    /// </summary>
    public static Border Divider() => new()
    {
        Height = 1,
        Background = Palette.Border,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>A vertical 1-px rule for splitting a horizontal group of buttons.</summary>
    public static Border VDivider() => new()
    {
        Width = 1,
        Background = Palette.Border,
        VerticalAlignment = VerticalAlignment.Stretch
    };

    // A rounded, panel-coloured container.
    public static Border Card(Control child, double padding = 14) => new()
    {
        Background = Palette.PanelHeaderBg,
        BorderBrush = Palette.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(padding),
        Child = child
    };

    public static Border Pill(string text, IBrush fg, IBrush bg, IconKind icon = IconKind.None)
    {
        // The icon, when present, and the text both use fg, so they always match; bg only fills
        // the rounded border behind them.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // With IconKind.None no icon is added, so the pill holds only its text.
        if (icon != IconKind.None) content.Children.Add(new Icon(icon, 11) { Brush = fg });
        content.Children.Add(new TextBlock { Text = text, FontSize = 10.5, Foreground = fg, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center });
        return new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(7, 2),
            Child = content,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    // Initials avatar seeded by name so a contact keeps its colour.
    public static Control Avatar(string? name, double size = 36)
    {
        // The same name always goes through Pd.AvatarColor, so a contact keeps one colour wherever
        // its avatar is rebuilt.
        var colour = Pd.AvatarColor(name);
        var initials = Initials(name);
        // The background is that colour at 0.28 alpha, and the initials use the same colour with
        // each channel raised by 70 and capped at 255. For example, R=100 becomes 170 and R=200
        // becomes 255. The corner radius of size/2 makes a circle, and the font scales to 0.38 of
        // the size, which is 13.68 at the default 36.
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = new SolidColorBrush(Palette.WithAlpha(colour, 0.28)),
            Child = new TextBlock
            {
                Text = initials,
                Foreground = new SolidColorBrush(Color.FromRgb(
                    (byte)Math.Min(255, colour.R + 70),
                    (byte)Math.Min(255, colour.G + 70),
                    (byte)Math.Min(255, colour.B + 70))),
                FontSize = size * 0.38,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    public static string Initials(string? name)
    {
        // Null becomes an empty string, and RemoveEmptyEntries drops the gaps left by repeated
        // separators, so every part has at least one character and [0] cannot throw.
        var parts = (name ?? string.Empty).Split(new[] { ' ', '.', '@', '_', '-' },
            StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => Char.ToUpperInvariant(parts[0][0]).ToString(),
            _ => $"{Char.ToUpperInvariant(parts[0][0])}{Char.ToUpperInvariant(parts[1][0])}"
        };
    }

    public static TextBox Input(string? watermark = null, string? text = null, Action<string>? changed = null, bool multiline = false)
    {
        // Multiline boxes align their content to the top, while single-line boxes centre it
        // vertically in the 34-px height.
        var box = new TextBox
        {
            Watermark = watermark,
            Text = text,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7),
            MinHeight = 34,
            FontSize = 13,
            Background = Palette.InputBg,
            BorderBrush = Palette.Border,
            VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center
        };
        // Multiline boxes accept Enter and wrap text, and their minimum height rises from 34 to
        // 76.
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 76;
        }
        // The callback receives an empty string rather than null when Text is cleared, and it runs
        // on every text change.
        if (changed is not null) box.TextChanged += (_, _) => changed(box.Text ?? string.Empty);
        return box;
    }

    public static SearchBox Search(string placeholder)
        => new(placeholder) { Height = 34, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 0), Input = { FontSize = 13 } };

    public static ComboBox Dropdown<T>(IReadOnlyList<T> items, Func<T, string> label, int selected,
        Action<int>? changed = null, double minWidth = 0)
    {
        // The item template turns each item into a TextBlock using the caller's label function, so
        // items need no ToString override.
        var combo = new ComboBox
        {
            ItemsSource = items,
            CornerRadius = new CornerRadius(8),
            MinHeight = 34,
            MinWidth = minWidth,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<T>((value, _) => new TextBlock
            {
                Text = label(value),
                VerticalAlignment = VerticalAlignment.Center
            })
        };
        // The selected index is set before the handler is attached, so the initial selection does
        // not call changed.
        combo.SelectedIndex = selected;
        // Index -1 means no selection, for example after the selection is cleared, and is not
        // passed on to the caller.
        if (changed is not null) combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) changed(combo.SelectedIndex); };
        return combo;
    }

    // Label over a control - the form-field unit.
    public static Control Field(string label, Control control, IconKind icon = IconKind.None)
    {
        var labelRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 5) };
        // The optional icon sits left of the label in muted colour, and the label row sits 5 px
        // above the control.
        if (icon != IconKind.None) labelRow.Children.Add(new Icon(icon, 13) { Brush = Palette.TextMuted });
        labelRow.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Palette.TextSecondary, FontWeight = FontWeight.Medium });
        return new StackPanel { Children = { labelRow, control } };
    }

    public static Control SectionTitle(string title, IconKind icon)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        row.Children.Add(new Icon(icon, 15) { Brush = Pd.Accent });
        row.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Palette.TextPrimary });
        return row;
    }

    // A side-rail entry: icon + label + count, selectable.
    public static Tile SideItem(IconKind icon, string text, int count, bool selected, Action onClick,
        IBrush? iconBrush = null)
    {
        // There are three columns: the icon and the count size to their content, while the label
        // takes the rest and trims with an ellipsis when it is too long.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // A selected item always uses Pd.Accent and ignores iconBrush, which applies only to
        // unselected items.
        var glyph = new Icon(icon, 15)
        {
            Brush = selected ? Pd.Accent : (iconBrush ?? Palette.TextSecondary),
            Margin = new Thickness(0, 0, 10, 0)
        };
        grid.Children.Add(glyph);
        var label = new TextBlock
        {
            Text = text, FontSize = 13,
            Foreground = selected ? Palette.TextPrimary : Palette.TextSecondary,
            FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(label.Col(1, 1));
        // A count of zero or less shows no badge.
        if (count > 0)
        {
            var badge = new TextBlock
            {
                Text = count.ToString(), FontSize = 11,
                Foreground = Palette.TextMuted,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(badge.Col(2, 1));
        }
        // The brushes and weights above are chosen once from selected and are not updated later,
        // so showing a new selection means building the item again.
        var tile = new Tile
        {
            Selected = selected, Padding = new Thickness(10, 7), Child = grid, Margin = new Thickness(0, 1)
        };
        tile.Pressed += (_, _) => onClick();
        return tile;
    }

    public static Control Empty(IconKind icon, string title, string description, Control? action = null)
        => new EmptyState(icon, title, description, action);

    /// <summary>
    /// Starts hidden, and the caller sets IsVisible to show it.
    /// </summary>
    public static LoadingIndicator Loading() => new() { IsVisible = false, VerticalAlignment = VerticalAlignment.Top };

    // The shared inline context menu. Items are (label, icon, action, isDestructive);
    // an empty label renders a separator.
    public static void Menu(Control anchor, params (string, IconKind, Action, bool)[] items)
    {
        // A new menu is built on every call and opened at once against the anchor.
        var menu = new ContextMenu { PlacementTarget = anchor };
        foreach (var (label, icon, action, danger) in items)
        {
            // An empty or null label becomes a separator, and that tuple's icon, action and danger
            // flag are ignored.
            if (string.IsNullOrEmpty(label)) { menu.Items.Add(new Separator()); continue; }
            var entry = new MenuItem
            {
                Header = label,
                Icon = icon == IconKind.None ? null : new Icon(icon, 14),
                Foreground = danger ? Pd.Danger : Palette.TextPrimary
            };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }
        menu.Open(anchor);
    }

    public static void Toast(MainWindowViewModel shell, ToastKind kind, string title, string? message = null)
        => shell.Toasts.Show(kind, title, message);

    // Keeps a max-width reading page inside its host as the window resizes.
    public static void Fit(Layoutable page, Layoutable host, double max, double gutter = 64)
    {
        // The page width is min(max, host width minus gutter). For example, with max 760 and
        // gutter 64, a 1000-px host gives 760 and a 500-px host gives 436.
        void Apply()
        {
            var available = host.Bounds.Width - gutter;
            // When 120 px or less is available, as with a 150-px host or one not yet laid out at
            // width 0, the page keeps its previous width instead of collapsing.
            if (available > 120) page.Width = Math.Min(max, available);
        }
        // Reacts only to Bounds changes, and the first Apply runs at once so the page is sized
        // before any resize.
        host.PropertyChanged += (_, e) => { if (e.Property == Visual.BoundsProperty) Apply(); };
        Apply();
    }

    /// <summary>True when the event's source is the container itself or a visual
    /// descendant.</summary>
    public static bool Within(object? source, Visual container)
        => source is Visual visual && (ReferenceEquals(visual, container)
            || visual.GetVisualAncestors().Contains(container));

    /// <summary>The window that owns a visual, or null outside the window tree.</summary>
    public static Avalonia.Controls.Window? OwnerOf(Visual visual)
        => TopLevel.GetTopLevel(visual) as Avalonia.Controls.Window;

    /// <summary>The date part of a date+time offset, null when unset.</summary>
    public static DateTime? DateOf(DateTimeOffset? value)
        => value.HasValue ? value.Value.DateTime.Date : null;

    public static CalendarDatePicker DatePicker(DateTime? value, Action<DateTime?>? changed = null)
    {
        var picker = new CalendarDatePicker { SelectedDate = value, CornerRadius = new CornerRadius(8),
            MinHeight = 34, HorizontalAlignment = HorizontalAlignment.Stretch, Watermark = "Select date" };
        // The callback receives null when the date is cleared, and it is attached after
        // SelectedDate is set, so the initial value does not trigger it.
        if (changed is not null) picker.SelectedDateChanged += (_, _) => changed(picker.SelectedDate);
        return picker;
    }

    public static TimePicker TimeBox(TimeSpan? value, Action<TimeSpan?>? changed = null)
    {
        // The picker uses a 24-hour clock with minutes in steps of 5, and a null value shows no
        // time.
        var picker = new TimePicker { SelectedTime = value, MinuteIncrement = 5,
            ClockIdentifier = "24HourClock", MinHeight = 34,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        if (changed is not null) picker.SelectedTimeChanged += (_, _) => changed(picker.SelectedTime);
        return picker;
    }

    public static ToggleSwitch Switch(bool value, string text, Action<bool> changed)
    {
        // On and off use the same text, so the label stays the same in both states.
        var toggle = new ToggleSwitch { IsChecked = value, OnContent = text, OffContent = text };
        // A null IsChecked is reported as false, and the handler is attached after the initial
        // value is set, so construction does not call changed.
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }
}
