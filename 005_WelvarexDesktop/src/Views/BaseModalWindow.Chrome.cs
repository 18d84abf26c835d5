/*
 * Builds the chrome for a borderless modal window: a header with the title and a close button, a
 * clipped body and an optional footer, stacked in a rounded card. BaseModalWindow makes a
 * ModalHost its real window content and sends its own Content property into the host's body. It
 * copies Title into the header and lets the header drag the window. On open it adds resize handles
 * if the window is resizable, dims the owner through ModalOverlay and plays the open animation. On
 * close it undims that same owner.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Fixed-height header row with the title in the star column and the close button in the auto
/// column.
/// </summary>
public sealed class ModalHeader : Border
{
    private readonly TextBlock _title;

    public ModalHeader(Action close)
    {
        // The title column is star-sized, so a long title is cut with an ellipsis rather than
        // pushing the close button out of view.
        _title = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = ModalTheme.TextPrimary, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Height = 48;
        Padding = new Thickness(20, 0, 10, 0);
        BorderBrush = ModalTheme.Border;
        BorderThickness = new Thickness(0, 0, 0, 1);
        Background = Brushes.Transparent;
        var closeButton = new Button { Width = 30, Height = 30, Padding = new Thickness(0), CornerRadius = new CornerRadius(8), Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Content = new Icon(IconKind.Close, 14) { Brush = ModalTheme.TextSecondary }, Cursor = new Cursor(StandardCursorType.Hand) };
        // The resource overrides replace the theme's hover and pressed backgrounds for this button
        // only, and the transition animates the change over ModalMotion.Fast.
        closeButton.Transitions = new Transitions { new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = ModalMotion.Fast } };
        closeButton.Resources["ButtonBackgroundPointerOver"] = ModalTheme.Hover;
        closeButton.Resources["ButtonBackgroundPressed"] = ModalTheme.Surface;
        closeButton.Classes.Add("modal-close");
        ToolTip.SetTip(closeButton, "Close");
        // The button only runs the supplied delegate; BaseModalWindow passes its virtual
        // RequestClose, so a subclass can decide whether closing goes ahead.
        closeButton.Click += (_, _) => close();
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { _title, Ui.Col(closeButton, 1, 1) }
        };
    }

    public string Title { get => _title.Text; set => _title.Text = value; }
}

public sealed class ModalContent : Border
{
    public ModalContent()
    {
        Background = Brushes.Transparent;
        // Clipping keeps oversized body content inside the middle row instead of drawing over the
        // header or footer.
        ClipToBounds = true;
    }
}

public sealed class ModalFooter : Border
{
    /// <summary>
    /// Actions are shown right-aligned in the order given, 8 px apart; an empty array still gives a
    /// bordered, padded strip.
    /// </summary>
    public ModalFooter(params Control[] actions)
    {
        BorderBrush = ModalTheme.Border;
        BorderThickness = new Thickness(0, 1, 0, 0);
        Padding = new Thickness(20, 12);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        foreach (var action in actions)
        {
            panel.Children.Add(action);
        }

        Child = panel;
    }
}

public sealed class ModalHost : Grid
{
    private readonly Border _card;
    /// <summary>
    /// The rows are header (Auto), body (star) and footer (Auto). SetFooter relies on the footer
    /// being the third child at index 2.
    /// </summary>
    private readonly Grid _layout = new() { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
    /// <summary>
    /// The card starts at 97% size so PlayOpen can grow it to full size. Without motion it stays at
    /// this scale.
    /// </summary>
    private readonly ScaleTransform _scale = new(0.97, 0.97);

    public ModalHost(Window window, Action close)
    {
        Header = new ModalHeader(close);
        Body = new ModalContent();
        _layout.Children.Add(Header);
        _layout.Children.Add(Ui.Row(Body, 1, 1));
        _card = new Border
        {
            Background = ModalTheme.Background,
            BorderBrush = ModalTheme.Border,
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            CornerRadius = new CornerRadius(ModalTheme.CornerRadius),
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0,
                OffsetY = 10,
                Blur = 32,
                Color = Color.FromArgb(160, 0, 0, 0)
            }),
            Child = _layout,
            RenderTransform = _scale,
            RenderTransformOrigin = RelativePoint.Center
        };
        // ScrimLayer is added after the card, so it draws over it. Hit testing is off so presses
        // still reach the card. ModalOverlay puts a scrim here when this window owns another
        // modal.
        ScrimLayer = new Grid { IsHitTestVisible = false };
        // The card is inset 14 px from the edge of the transparent window, and its box shadow is
        // drawn in that margin.
        Margin = new Thickness(14);
        Children.Add(_card);
        Children.Add(ScrimLayer);
        ScrimLayer.Margin = new Thickness(0);
    }

    public ModalHeader Header { get; }
    public ModalContent Body { get; }
    public Grid ScrimLayer { get; }

    public void SetFooter(Control? footer)
    {
        // Header and body are always the first two layout children, so a count above 2 means a
        // footer is present. Passing null only removes it, and a second call replaces the first
        // footer.
        if (_layout.Children.Count > 2)
        {
            _layout.Children.RemoveAt(2);
        }

        if (footer != null)
        {
            _layout.Children.Add(Ui.Row(footer, 2, 1));
        }
    }

    public void PlayOpen()
    {
        if (!ModalMotion.Enabled)
        {
            return;
        }

        // Opacity drops to 0 before any transition is attached, so it hides at once, and only the
        // later change back to 1 is animated.
        Opacity = 0;
        Transitions = new Transitions
        {
            new DoubleTransition { Property = OpacityProperty, Duration = ModalMotion.Normal, Easing = new Avalonia.Animation.Easings.CubicEaseOut() }
        };
        _card.Transitions = new Transitions
        {
            new TransformOperationsTransition { Property = RenderTransformProperty, Duration = ModalMotion.Normal, Easing = new Avalonia.Animation.Easings.CubicEaseOut() }
        };

        // Background priority lets pending higher-priority work run first, so the transitions see
        // a real change from 0 and 0.97 to the target values.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Opacity = 1;
            // The ScaleTransform is replaced with a parsed scale(1), and the
            // TransformOperationsTransition animates the card from 0.97 to 1.
            _card.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse("scale(1)");
        }, Avalonia.Threading.DispatcherPriority.Background);
    }
}

public class BaseModalWindow : AppWindow
{
    private readonly ModalHost _host;
    /// <summary>
    /// Holds the owner that was dimmed on open, so Closed hides the overlay on that same window
    /// exactly once.
    /// </summary>
    private Window? _dimmedOwner;

    public BaseModalWindow()
    {
        // With no system decorations and a transparent background, only the rounded card and its
        // shadow are visible.
        SystemDecorations = SystemDecorations.None;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Background = Brushes.Transparent;
        _host = new ModalHost(this, RequestClose);
        // base.Content is used because the Content property below hides the window's own property
        // and writes into the body.
        base.Content = _host;
        // The observable yields the current title on subscribe, so the header shows the title
        // already set and follows every later change.
        this.GetObservable(TitleProperty).Subscribe(new TitleObserver(_host.Header));
        _host.Header.PointerPressed += OnHeaderPressed;
        Opened += (_, _) =>
        {
            // CanResize is read when the window opens, so a value set after construction still
            // decides whether handles are added.
            AddResizeHandles();
            if (Owner is Window owner)
            {
                _dimmedOwner = owner;
                ModalOverlay.Show(owner);
            }

            _host.PlayOpen();
        };
        Closed += (_, _) =>
        {
            if (_dimmedOwner is { } owner)
            {
                ModalOverlay.Hide(owner);
                _dimmedOwner = null;
            }
        };
        KeyDown += (_, e) =>
        {
            // Escape is ignored if a child has already handled the key.
            if (e.Key == Key.Escape && EscapeCloses && !e.Handled)
            {
                RequestClose();
                e.Handled = true;
            }
        };
    }

    protected virtual bool EscapeCloses => false;
    /// <summary>
    /// Called by the close button and by Escape. Overriding it lets a subclass veto or delay
    /// closing.
    /// </summary>
    protected virtual void RequestClose() => Close();
    internal Grid ScrimLayer => _host.ScrimLayer;

    public new object? Content
    {
        get => _host.Body.Child;
        // A control is placed directly in the body. Any other non-null value is wrapped in a
        // ContentPresenter so it renders through data templates, and then the getter returns the
        // presenter, not the value. Null clears the body.
        set => _host.Body.Child = value is Control control ? control : value == null ? null : new ContentPresenter { Content = value };
    }

    protected void SetFooter(Control? footer) => _host.SetFooter(footer);

    private void OnHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left-button presses that no handler has taken are considered.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || e.Handled || e.Source is Button)
        {
            return;
        }

        // Walking the visual ancestors catches presses on parts inside a button, such as the close
        // icon, so they never start a drag. A non-visual source still starts a drag.
        if (e.Source is not Visual source || !source.GetSelfAndVisualAncestors().Any(static visual => visual is Button))
        {
            BeginMoveDrag(e);
        }
    }

    private void AddResizeHandles()
    {
        if (!CanResize)
        {
            return;
        }

        // Edges get 6 px strips, and NaN leaves the other dimension unset so the strip stretches
        // along the side. Corners get 14 px squares and are added last, so they sit above the
        // strips where they overlap.
        Add(WindowEdge.West, HorizontalAlignment.Left, VerticalAlignment.Stretch, 6, double.NaN, StandardCursorType.SizeWestEast);
        Add(WindowEdge.East, HorizontalAlignment.Right, VerticalAlignment.Stretch, 6, double.NaN, StandardCursorType.SizeWestEast);
        Add(WindowEdge.North, HorizontalAlignment.Stretch, VerticalAlignment.Top, double.NaN, 6, StandardCursorType.SizeNorthSouth);
        Add(WindowEdge.South, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, double.NaN, 6, StandardCursorType.SizeNorthSouth);
        Add(WindowEdge.NorthWest, HorizontalAlignment.Left, VerticalAlignment.Top, 14, 14, StandardCursorType.TopLeftCorner);
        Add(WindowEdge.NorthEast, HorizontalAlignment.Right, VerticalAlignment.Top, 14, 14, StandardCursorType.TopRightCorner);
        Add(WindowEdge.SouthWest, HorizontalAlignment.Left, VerticalAlignment.Bottom, 14, 14, StandardCursorType.BottomLeftCorner);
        Add(WindowEdge.SouthEast, HorizontalAlignment.Right, VerticalAlignment.Bottom, 14, 14, StandardCursorType.BottomRightCorner);
    }

    private void Add(WindowEdge edge, HorizontalAlignment horizontal, VerticalAlignment vertical, double width, double height, StandardCursorType cursor)
    {
        var handle = new Border { Background = Brushes.Transparent, HorizontalAlignment = horizontal, VerticalAlignment = vertical, Width = width, Height = height, Cursor = new Cursor(cursor) };
        handle.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginResizeDrag(edge, e);
            }
        };
        // Handles are added to the host after the card and scrim, so they draw over both and
        // receive presses at the card's edges.
        _host.Children.Add(handle);
    }

    private sealed class TitleObserver(ModalHeader header) : IObserver<string>
    {
        /// <summary>
        /// Only new values are applied; errors and completion are ignored.
        /// </summary>
        public void OnNext(string value) => header.Title = value;
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
