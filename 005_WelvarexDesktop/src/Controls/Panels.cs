/*
 * Builds reusable pieces of panel chrome in code instead of markup: a header with a title and
 * action row, a centred empty-state message, a thin indeterminate progress strip, a collapsible
 * section, a boxed search field and a document tab. Each control derives from Border or
 * ProgressBar, puts together its children in its constructor and takes its colours from Palette.
 * State stays inside each control. The section shows or hides its own body, and the search box
 * reports Enter through Submitted. The tab repaints from its hover and selection flags, while its
 * owner supplies the activate and close callbacks and sets IsSelected.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Controls;

/// <summary>Standard 30px panel header with an all-caps title and an action row.</summary>
public sealed class PanelHeader : Border
{
    /// <summary>
    /// Kept as a field so WithLeading can replace the column layout after construction.
    /// </summary>
    private readonly Grid _grid;
    /// <summary>
    /// AddAction appends here, so actions appear left to right in the order they were added.
    /// </summary>
    private readonly StackPanel _actions;

    public TextBlock TitleBlock { get; }

    public PanelHeader(string title = "")
    {
        _grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Height = 30;
        Background = Palette.PanelHeaderBg;
        BorderBrush = Palette.Border;
        BorderThickness = new Thickness(0, 0, 0, 1);
        Padding = new Thickness(12, 0, 4, 0);

        // The title is upper-cased only here; text assigned to TitleBlock later is shown as given.
        TitleBlock = Ui.Text(title.ToUpperInvariant(), Palette.TextSecondary, 11, FontWeight.SemiBold);
        TitleBlock.LetterSpacing = 0.6;
        _grid.Children.Add(TitleBlock);

        _actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        _grid.Children.Add(Ui.Col(_actions, 1));
        Child = _grid;
    }

    /// <summary>
    /// Returns the header so calls can be chained, as in new
    /// PanelHeader("Files").AddAction(a).AddAction(b).
    /// </summary>
    public PanelHeader AddAction(Control control)
    {
        _actions.Children.Add(control);
        return this;
    }

    /// <summary>
    /// Switches from two columns to three. The title and actions move to indexes 1 and 2 through
    /// Ui.Col, and the leading control takes column 0 with an 8px gap before the title.
    /// </summary>
    public PanelHeader WithLeading(Control control)
    {
        _grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        Ui.Col(TitleBlock, 1);
        Ui.Col(_actions, 2);
        Ui.Col(control, 0);
        control.Margin = new Thickness(0, 0, 8, 0);
        _grid.Children.Insert(0, control);
        return this;
    }
}

/// <summary>Centred icon + message + optional action, for empty lists, folders and viewers.</summary>
public sealed class EmptyState : Border
{
    /// <summary>
    /// A null description or action adds no element at all, so the 8px stack spacing only falls
    /// between items that exist. The 320px cap on the stack makes long descriptions wrap.
    /// </summary>
    public EmptyState(IconKind icon, string title, string? description = null, Control? action = null)
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 320 };
        stack.Children.Add(new Icon(icon, 32) { Brush = Palette.TextMuted, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.TextPrimary,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
        });

        if (description is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = description,
                Foreground = Palette.TextSecondary,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }

        if (action is not null)
        {
            // The caller's alignment and margin on the action are overwritten. The 4px top margin
            // plus the 8px spacing leaves a 12px gap above it.
            action.HorizontalAlignment = HorizontalAlignment.Center;
            action.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(action);
        }

        Child = stack;
        Padding = new Thickness(16);
    }
}

/// <summary>
/// Indeterminate strip shown above a list while a refresh is in flight; Evolution does the same with
/// its activity bar. Rendered over the control's own rail by its default theme.
/// </summary>
public sealed class LoadingIndicator : ProgressBar
{
    /// <summary>
    /// Returning ProgressBar makes this subclass pick up the stock ProgressBar theme. Without it,
    /// styling would look for a theme keyed to LoadingIndicator.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ProgressBar);

    public LoadingIndicator()
    {
        IsIndeterminate = true;
        // MinHeight is lowered as well because layout never lets Height go below MinHeight.
        Height = 2;
        MinHeight = 2;
        Foreground = Palette.AccentText;
        // With a transparent rail, only the moving accent segment is visible over whatever lies
        // underneath.
        Background = Brushes.Transparent;
        CornerRadius = new CornerRadius(0);
        Padding = new Thickness(0);
    }
}

/// <summary>Collapsible section (PROPERTIES / ACTIVITIES inspector style).</summary>
public sealed class PropertySection : Border
{
    /// <summary>
    /// Callers add their rows to Body; the header row is built internally and is not exposed.
    /// </summary>
    public StackPanel Body { get; }

    public PropertySection(string title, bool expanded = true)
    {
        Body = new StackPanel { Spacing = 6, Margin = new Thickness(12, 4, 12, 12) };

        var chevron = new Icon(expanded ? IconKind.ChevronDown : IconKind.ChevronRight, 12)
        {
            Brush = Palette.TextSecondary,
        };
        var header = new Border
        {
            Height = 28,
            Background = Palette.PanelHeaderBg,
            Padding = new Thickness(8, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    chevron,
                    Ui.Text(title.ToUpperInvariant(), Palette.TextSecondary, 11, FontWeight.SemiBold),
                },
            },
        };
        // The starting visibility must agree with the chevron chosen above from the same expanded
        // flag.
        Body.IsVisible = expanded;
        // A press with any button toggles the section. The chevron is derived from the new
        // visibility, so the two cannot drift apart.
        header.PointerPressed += (_, _) =>
        {
            Body.IsVisible = !Body.IsVisible;
            chevron.Kind = Body.IsVisible ? IconKind.ChevronDown : IconKind.ChevronRight;
        };

        // The bottom rule separates sections that are stacked one after another.
        BorderBrush = Palette.Border;
        BorderThickness = new Thickness(0, 0, 0, 1);
        Child = new StackPanel { Children = { header, Body } };
    }
}

/// <summary>
/// Search box in the Evolution find-bar style: a boxed field with the search icon docked left, an
/// optional hint in its right, and a clear button that appears once there is text.
/// </summary>
public sealed class SearchBox : Border
{
    public TextBox Input { get; }

    public event EventHandler? Submitted;

    /// <summary>
    /// When hint is given it is shown as muted text in the last column.
    /// </summary>
    public SearchBox(string placeholder, string? hint = null)
    {
        // The box's own bounds are what are drawn, so it must hug its content at the normal 24px
        // control height.
        Height = 24;
        Background = Palette.InputBg;
        BorderBrush = Palette.Border;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(3);
        Padding = new Thickness(6, 0);

        Input = new TextBox
        {
            Watermark = placeholder,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            MinHeight = 0,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            FontSize = 12,
        };
        // The control ships its own focused fill and border, so suppress them: it is the box drawn here
        // (accented on focus, below) that should advertise keyboard focus, not a second, larger outline
        // inside it.
        Input.Resources["TextControlBackgroundFocused"] = Brushes.Transparent;
        Input.Resources["TextControlBackgroundPointerOver"] = Brushes.Transparent;
        Input.Resources["TextControlBorderBrushFocused"] = Brushes.Transparent;
        Input.Resources["TextControlBorderBrushPointerOver"] = Brushes.Transparent;
        // Enter raises Submitted even when the box is empty and does not mark the key handled.
        // Escape is handled only when there is text to clear, so on an empty box it keeps bubbling
        // to ancestors.
        Input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Submitted?.Invoke(this, EventArgs.Empty);
            }
            else if (e.Key == Key.Escape && !string.IsNullOrEmpty(Input.Text))
            {
                Input.Text = string.Empty;
                e.Handled = true;
            }
        };

        var clear = new ToolButton(IconKind.Close, null, ButtonVariant.Flat, "Clear")
        {
            Width = 18,
            Height = 18,
            MinHeight = 18,
        };
        clear.Click += (_, _) => Input.Text = string.Empty;
        // Ui.Bnd ties IsVisible to the path "Text" through Converters.NotEmpty. Setting
        // DataContext to Input makes that path read the text box's own text, so the button shows
        // only while something is typed.
        Ui.Bnd(clear, IsVisibleProperty, "Text", Converters.NotEmpty);
        clear.DataContext = Input;

        // Columns: search icon, input, clear button, hint. The star column gives the input
        // whatever width remains, and without a hint the last Auto column takes no width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        grid.Children.Add(new Icon(IconKind.Search, 14)
        {
            Brush = Palette.TextMuted,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        grid.Children.Add(Ui.Col(Input, 1));
        grid.Children.Add(Ui.Col(clear, 2));
        if (hint is not null)
        {
            grid.Children.Add(Ui.Col(Ui.Text(hint, Palette.TextMuted, 11, FontWeight.Normal, true), 3));
        }

        Child = grid;
        // The focus accent goes on the outer box, which pairs with the inner focus resources being
        // made transparent above.
        Input.GotFocus += (_, _) => BorderBrush = Palette.AccentText;
        Input.LostFocus += (_, _) => BorderBrush = Palette.Border;
    }

    public string Text
    {
        // A null Text on the inner box is returned as an empty string, so callers never see null.
        get => Input.Text ?? string.Empty;
        set => Input.Text = value;
    }

    public void FocusInput() => Input.Focus();
}

/// <summary>
/// One entry in the document workspace's tab strip: a Files-style rounded tab with the document's icon,
/// title, an accent bar when it is the active tab, and a close glyph.
/// </summary>
public sealed class DocumentTabItem : Border
{
    /// <summary>
    /// _close stays null for tabs that cannot be closed.
    /// </summary>
    private readonly Border _indicator;
    private readonly Icon _icon;
    private readonly TextBlock _title;
    private readonly ToolButton? _close;
    /// <summary>
    /// These two flags are the only inputs Refresh reads.
    /// </summary>
    private bool _hover;
    private bool _selected;

    public WorkspaceTab Tab { get; }

    /// <summary>
    /// The tab never removes or activates itself; it only calls the activate and close callbacks
    /// with its WorkspaceTab.
    /// </summary>
    public DocumentTabItem(WorkspaceTab tab, double height, Action<WorkspaceTab> activate, Action<WorkspaceTab> close)
    {
        Tab = tab;
        Height = height;
        VerticalAlignment = VerticalAlignment.Bottom;
        // Tabs without a close button get a 72px minimum and 10px padding on both sides. Closable
        // tabs use 4px on the right because the 18px close button already fills that edge.
        MinWidth = tab.IsClosable ? 0 : 72;
        MaxWidth = 200;
        CornerRadius = new CornerRadius(8, 8, 0, 0);
        Margin = new Thickness(0, 0, 2, 0);
        Cursor = new Cursor(StandardCursorType.Hand);
        Padding = new Thickness(10, 0, tab.IsClosable ? 4 : 10, 0);

        _icon = new Icon(tab.Icon, 14);
        _title = new TextBlock
        {
            Text = tab.Title,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 150,
        };

        // Shares the grid cell with the content and is aligned to the top, so it draws as a 2px
        // bar across the tab's top edge, inset 10px from each side.
        _indicator = new Border
        {
            Height = 2,
            Margin = new Thickness(10, 0),
            CornerRadius = new CornerRadius(1),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent,
        };

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _icon, _title },
        };
        if (tab.IsClosable)
        {
            _close = new ToolButton(IconKind.Close, null, ButtonVariant.Flat, "Close tab (Ctrl+W)")
            {
                Width = 18,
                Height = 18,
                MinWidth = 18,
                MinHeight = 18,
                Padding = new Thickness(0),
            };
            // Marking the click handled stops it from bubbling further. The tab's own
            // PointerPressed still sees the press, which is why IsFromClose is checked there.
            _close.Click += (_, e) =>
            {
                e.Handled = true;
                close(tab);
            };
            content.Children.Add(_close);
        }

        Child = new Grid { Children = { content, _indicator } };

        // A middle press closes a closable tab. A left press activates the tab unless it landed
        // inside the close button, and other buttons do nothing.
        PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(this);
            if (point.Properties.IsMiddleButtonPressed && tab.IsClosable)
            {
                close(tab);
                e.Handled = true;
            }
            else if (point.Properties.IsLeftButtonPressed && !IsFromClose(e.Source))
            {
                activate(tab);
            }
        };
        PointerEntered += (_, _) => { _hover = true; Refresh(); };
        PointerExited += (_, _) => { _hover = false; Refresh(); };
        // Only Title changes are mirrored into the title text and tooltip; the icon is read once
        // at construction.
        tab.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkspaceTab.Title))
            {
                _title.Text = tab.Title;
                ToolTip.SetTip(this, tab.Title);
            }
        };
        ToolTip.SetTip(this, tab.Title);
        Refresh();
    }

    /// <summary>
    /// Walks up from the event source through its visual parents. For example, a press on the glyph
    /// inside the close button reaches _close and returns true. When _close is null nothing
    /// matches, so the result is false.
    /// </summary>
    private bool IsFromClose(object? source)
    {
        for (var element = source as Visual; element is not null; element = element.GetVisualParent())
        {
            if (ReferenceEquals(element, _close))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every assignment repaints. Assigning true also raises RequestBringIntoView so an enclosing
    /// scroll viewer scrolls the tab into view, even if it was already selected.
    /// </summary>
    public bool IsSelected
    {
        get => _selected;
        set
        {
            _selected = value;
            Refresh();
            if (value)
            {
                var args = new RequestBringIntoViewEventArgs { RoutedEvent = RequestBringIntoViewEvent, TargetObject = this };
                RaiseEvent(args);
            }
        }
    }

    /// <summary>
    /// Selection wins over hover, so hovering the selected tab keeps the panel background instead
    /// of the hover overlay.
    /// </summary>
    private void Refresh()
    {
        // The ends of the strip read as open ground: a selected tab joins the body below it, a hovered
        // one lifts just enough to show where it is.
        Background = _selected ? Palette.PanelBg : _hover ? Palette.HoverOverlay : Brushes.Transparent;
        _indicator.Background = _selected ? Palette.Accent : Brushes.Transparent;
        _title.Foreground = _selected ? Palette.TextPrimary : Palette.TextSecondary;
        _title.FontWeight = _selected ? FontWeight.SemiBold : FontWeight.Normal;
        _icon.Brush = _selected ? Palette.AccentText : Palette.TextSecondary;
    }
}
