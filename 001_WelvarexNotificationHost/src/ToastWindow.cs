/*
 * Renders one notification as a borderless, topmost card that starts fully transparent, and turns
 * pointer input into action requests and drag offsets for whoever owns it. The constructor picks
 * the compact or expanded layout from the config and hooks the card's pointer events. Once the
 * window opens it hands the native handle to NativeWindow, and a two-second timer re-asserts
 * topmost from Show until Closed. The owner places and fades the window only through
 * IToastView.Show followed by Update calls. It hears back through ActionRequested, and through
 * DragMoved, which carries offsets measured from the press point with a flag set on release.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Welvarex.Notifications.Contracts;
using Path = Avalonia.Controls.Shapes.Path;

namespace Welvarex.NotificationHost;

/// <summary>
/// Floating toast card for one notification (spec §3, §13). Contains no database or IMAP
/// logic — it only renders the <see cref="ToastNotification"/> and reports user actions.
/// </summary>
internal sealed class ToastWindow : Window, IToastView
{
    /// <summary>
    /// Compared against the Manhattan distance dx+dy, scaled by RenderScaling in OnMoved because
    /// PointToScreen returns device pixels; at 1.5 scaling a drag starts after 6 pixels.
    /// </summary>
    private const double DragThreshold = 4;

    private readonly ToastTheme _theme;
    private readonly NotificationConfig _config;
    private readonly Border _card;
    private readonly DispatcherTimer _topmostTimer;

    /// <summary>
    /// Screen point of the left press, the fixed origin for every drag delta until release.
    /// </summary>
    private PixelPoint _pressScreen;
    /// <summary>
    /// _pressed is set only by a left press on the card; _dragging turns on once the threshold is
    /// crossed and stays on until release.
    /// </summary>
    private bool _pressed, _dragging;
    private bool _hovered;
    /// <summary>
    /// Both are set only by the compact layout; the expanded layout fills only _time, so SetHovered
    /// swaps nothing there.
    /// </summary>
    private Control? _actions;
    private Control? _time;
    /// <summary>
    /// Sentinel that no real position equals, so an Update arriving before Show still moves the
    /// window.
    /// </summary>
    private PixelPoint _lastPosition = new(int.MinValue, int.MinValue);

    public ToastWindow(ToastNotification notification, NotificationConfig config)
    {
        Notification = notification;
        _config = config;
        _theme = ToastTheme.For(config.IsDark);

        // The size includes the transparent shadow margin around the card.
        var (width, height) = ToastLayout.WindowSize(config.Mode);
        Width = width;
        Height = height;
        CanResize = false;
        SystemDecorations = SystemDecorations.None;
        ShowInTaskbar = false;
        // A toast must never steal foreground focus from whatever the user is doing:
        // new mail and sync notifications can arrive while they type in another app, so
        // the window is created non-activating, the native path enforces it again once
        // the window exists, and pointer input never takes keyboard focus.
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowStartupLocation = WindowStartupLocation.Manual;
        Title = "Welvarex notification";
        // Stays invisible until Show applies the owner's opacity, which lets the owner fade the
        // toast in.
        Opacity = 0;

        // Transparent surround around the card is deliberate: it gives the OS a soft
        // shadow edge without shipping an image/shadow asset, and keeps the corners
        // anti-aliased. The margin area is NOT part of the click target.
        _card = new Border
        {
            Margin = new Thickness(ToastLayout.ShadowMargin),
            Background = _theme.Card,
            BorderBrush = _theme.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetX = 0,
                OffsetY = 6,
                Blur = 22,
                Spread = 0,
                Color = _theme.Shadow,
            }),
        };

        // The mode is read once here; the layout does not change for the life of the window.
        _card.Child = config.Mode == ToastMode.Compact ? BuildCompact() : BuildExpanded();

        Content = _card;
        _card.PointerEntered += (_, _) => SetHovered(true);
        _card.PointerExited += (_, _) => SetHovered(false);
        _card.PointerPressed += OnPressed;
        _card.PointerMoved += OnMoved;
        _card.PointerReleased += OnReleased;

        // The platform handle exists only after the window opens, so the native call waits for
        // Opened, and a missing handle is skipped.
        Opened += (_, _) =>
        {
            var handle = TryGetPlatformHandle();
            if (handle is not null)
            {
                NativeWindow.MakeNonActivating(handle.Handle);
            }
        };

        // Started in Show rather than here, so a window that is never shown never ticks; each tick
        // re-applies topmost to the live handle.
        _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _topmostTimer.Tick += (_, _) =>
        {
            var handle = TryGetPlatformHandle();
            if (handle is not null)
            {
                NativeWindow.KeepTopmost(handle.Handle);
            }
        };
        Closed += (_, _) => _topmostTimer.Stop();
    }

    public ToastNotification Notification { get; }

    public event Action<IToastView, NotificationActionKind>? ActionRequested;

    public event Action<IToastView, int, int, bool>? DragMoved;

    public bool IsHovered => _hovered;

    void IToastView.Show(int x, int y, double opacity)
    {
        // Position is set before Show so the window appears in place; recording it lets a first
        // Update at the same point skip the move.
        Position = new PixelPoint(x, y);
        _lastPosition = Position;
        Opacity = opacity;
        Show();
        _topmostTimer.Start();
    }

    /// <summary>
    /// Called per animation frame. An unchanged position, or an opacity change of 0.004 or less, is
    /// not written back to the window.
    /// </summary>
    void IToastView.Update(int x, int y, double opacity)
    {
        var position = new PixelPoint(x, y);
        if (position != _lastPosition)
        {
            Position = position;
            _lastPosition = position;
        }
        // Small steps still land as they add up: with 0.500 applied, 0.503 is skipped, but 0.506
        // differs by 0.006 and is applied.
        if (Math.Abs(Opacity - opacity) > 0.004)
        {
            Opacity = opacity;
        }
    }

    void IToastView.Close() => Close();

    // ------------------------------------------------------------------
    // Content (specification §6.5)
    // ------------------------------------------------------------------

    /// <summary>
    /// Expanded card: primary line (sender), secondary line (subject), a two-line preview,
    /// the account label and the quick actions. Actions belong here, not on the collapsed
    /// card.
    /// </summary>
    private Control BuildExpanded()
    {
        var n = Notification;
        var isMail = n.Category == "mail";

        var headline = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        };
        headline.Inlines!.Add(new Run(Primary(n))
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = _theme.Text,
            FontSize = 13,
        });
        // The address is appended only when it adds something; with no sender name Primary already
        // shows the address, so it is not repeated.
        if (isMail && n.SenderEmail.Length > 0 && n.SenderEmail != Primary(n))
        {
            headline.Inlines.Add(new Run("  " + n.SenderEmail)
            {
                Foreground = _theme.Muted,
                FontSize = 11,
            });
        }

        // Kept in a field so SetHovered can hide it.
        _time = new TextBlock
        {
            Text = TimeText(n),
            Foreground = _theme.Muted,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 6, 0),
        };

        // The star column lets the headline shrink and trim, while the time and close button keep
        // their natural widths.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        header.Children.Add(headline);
        Grid.SetColumn(_time, 1);
        header.Children.Add(_time);
        var close = CloseButton();
        Grid.SetColumn(close, 2);
        header.Children.Add(close);

        // The subject row exists for mail only. For other categories it is hidden, and their
        // subject moves into the preview text below, falling back to the preview when the subject
        // is empty.
        var subject = new TextBlock
        {
            Text = isMail ? DisplaySubject(n) : string.Empty,
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Foreground = _theme.Text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            IsVisible = isMail,
        };

        var preview = new TextBlock
        {
            Text = isMail ? n.Preview : (n.Subject.Length > 0 ? n.Subject : n.Preview),
            FontSize = 11.5,
            Foreground = _theme.Secondary,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
        };

        var badge = new Border
        {
            Background = _theme.AccentSoft,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = n.AccountName,
                FontSize = 10.5,
                Foreground = _theme.AccentText,
                MaxWidth = 150,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
            IsVisible = n.AccountName.Length > 0,
        };

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        footer.Children.Add(badge);
        // Without a message there is nothing to open or mark, so the footer holds only the account
        // badge.
        if (n.HasMessage)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            actions.Children.Add(TextButton("Mark as read", false, () =>
                Raise(NotificationActionKind.MarkRead)));
            actions.Children.Add(TextButton("Open", true, () =>
                Raise(NotificationActionKind.Open)));
            Grid.SetColumn(actions, 1);
            footer.Children.Add(actions);
        }

        // Row 2 is star-sized, so the preview takes whatever height is left and the footer stays
        // at the bottom.
        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), RowSpacing = 2 };
        body.Children.Add(header);
        Grid.SetRow(subject, 1); body.Children.Add(subject);
        Grid.SetRow(preview, 2); body.Children.Add(preview);
        Grid.SetRow(footer, 3); body.Children.Add(footer);

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                              Margin = new Thickness(12, 10, 10, 10) };
        var avatar = Avatar(36);
        avatar.VerticalAlignment = VerticalAlignment.Top;
        avatar.Margin = new Thickness(0, 2, 10, 0);
        root.Children.Add(avatar);
        Grid.SetColumn(body, 1);
        root.Children.Add(body);
        return root;
    }

    /// <summary>
    /// Compact card: avatar, one-line sender, one-line subject, account label on hover
    /// depth (always shown but small), the explicit controls. No preview text.
    /// </summary>
    private Control BuildCompact()
    {
        var n = Notification;
        var isMail = n.Category == "mail";

        var sender = new TextBlock
        {
            Text = Primary(n),
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            Foreground = _theme.Text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _time = new TextBlock
        {
            Text = TimeText(n),
            Foreground = _theme.Muted,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 6, 0),
        };

        // Hidden at start; SetHovered shows it in place of the time while the pointer is over the
        // card.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
                                       IsVisible = false, Margin = new Thickness(8, 0, 4, 0),
                                       VerticalAlignment = VerticalAlignment.Center };
        // Without a message the panel stays empty and hidden, because SetHovered also requires
        // HasMessage.
        if (n.HasMessage)
        {
            actions.Children.Add(TextButton("Read", false, () =>
                Raise(NotificationActionKind.MarkRead)));
            actions.Children.Add(TextButton("Open", true, () =>
                Raise(NotificationActionKind.Open)));
        }
        _actions = actions;

        var firstLine = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        firstLine.Children.Add(sender);
        Grid.SetColumn(_time, 1);
        firstLine.Children.Add(_time);
        Grid.SetColumn(actions, 2);
        firstLine.Children.Add(actions);
        var close = CloseButton();
        Grid.SetColumn(close, 3);
        firstLine.Children.Add(close);

        // With no separate preview row, non-mail toasts put their subject here, or their preview
        // when the subject is empty.
        var subject = new TextBlock
        {
            Text = isMail ? DisplaySubject(n) : (n.Subject.Length > 0 ? n.Subject : n.Preview),
            FontSize = 12,
            Foreground = _theme.Secondary,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        };

        // Collapsed when there is no account name, so the text lines stay vertically centred.
        var accountLine = new TextBlock
        {
            Text = n.AccountName,
            FontSize = 10.5,
            Foreground = _theme.AccentText,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            IsVisible = n.AccountName.Length > 0,
        };

        var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        lines.Children.Add(firstLine);
        lines.Children.Add(subject);
        lines.Children.Add(accountLine);

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                              Margin = new Thickness(12, 8, 10, 8) };
        var avatar = Avatar(34);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        avatar.Margin = new Thickness(0, 0, 10, 0);
        root.Children.Add(avatar);
        Grid.SetColumn(lines, 1);
        root.Children.Add(lines);
        return root;
    }

    /// <summary>Sender name, falling back to the address, then the application name.</summary>
    private static string Primary(ToastNotification n)
    {
        // Chosen in order: sender name, then address, then a label by category; an "error" toast
        // with neither shows "Welvarex error".
        if (n.SenderName.Length > 0)
        {
            return n.SenderName;
        }
        if (n.SenderEmail.Length > 0)
        {
            return n.SenderEmail;
        }
        return n.Category == "error" ? "Welvarex error" : "Welvarex";
    }

    private static string DisplaySubject(ToastNotification n)
        => n.Subject.Length > 0 ? n.Subject : "(no subject)";

    private static string TimeText(ToastNotification n)
    {
        // Today's times show only hours and minutes, e.g. 14:05; older ones add day and month,
        // e.g. 03.11 14:05.
        var local = n.ReceivedUtc.ToLocalTime();
        return local.Date == DateTime.Today
            ? local.ToString("HH:mm")
            : local.ToString("dd.MM HH:mm");
    }

    /// <summary>
    /// The card's avatar (specification §6.5). For mail it shows the sender's initials;
    /// other notifications get a fixed symbol. The background is deterministic per sender.
    /// </summary>
    private Control Avatar(double size)
    {
        var n = Notification;
        var isMail = n.Category == "mail";
        // Lower-casing makes the colour independent of how the address is capitalised.
        var identity = (n.SenderEmail.Length > 0 ? n.SenderEmail : Primary(n)).ToLowerInvariant();

        // Simple polynomial hash over the identity: same sender, same colour, every launch.
        var hash = 17;
        foreach (var c in identity)
        {
            hash = hash * 31 + c;
        }

        // Masking with int.MaxValue clears the sign bit, so the index stays in range even after
        // the hash wraps negative. For identity "a" the hash is 17*31+97 = 624, and 624 % 8 = 0
        // selects the first palette entry.
        var color = isMail
            ? AvatarColors[(hash & int.MaxValue) % AvatarColors.Length]
            : n.Category == "error"
                ? Color.Parse("#B8434C")
                : Color.Parse("#3F6FB5");

        // Mail shows the sender's initials; other categories show a fixed "!" or "i".
        var glyph = isMail ? Initials(n) : (n.Category == "error" ? "!" : "i");

        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = new SolidColorBrush(color),
            Child = new TextBlock
            {
                Text = glyph,
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold,
                FontSize = size * 0.38,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>First letters of the display name, or of the address when there is no name.</summary>
    internal static string Initials(ToastNotification n)
    {
        // Both fields are trimmed first, so a name of only spaces falls back to the address.
        var source = n.SenderName.Trim().Length > 0 ? n.SenderName.Trim() : n.SenderEmail.Trim();
        // The address splits on '@' and '.' too, so "first.last@host" gives "FL" and "admin@host"
        // gives "AH". Only the first two parts count, so "Mary Ann Smith" gives "MA".
        var parts = source.Split([' ', '.', '_', '-', '@'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            // Reached only when name and address are both blank or hold separators alone.
            return "?";
        }
        // Two letters for a "First Last" / "first.last" pair; one letter otherwise.
        return new string(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])).ToArray());
    }

    /// <summary>Deterministic avatar palette (muted, readable with white initials).</summary>
    private static readonly Color[] AvatarColors =
    {
        Color.Parse("#2F7F82"), Color.Parse("#3F6FB5"), Color.Parse("#7A5BB0"),
        Color.Parse("#B0603F"), Color.Parse("#4E8F4B"), Color.Parse("#A8486E"),
        Color.Parse("#8A7A2E"), Color.Parse("#4A6A8A"),
    };

    /// <summary>Tiny "×" that only closes this toast, never the application.</summary>
    private Control CloseButton()
    {
        // Two diagonal strokes drawn at 8×8, then scaled uniformly to the path's size.
        var cross = new Path
        {
            Data = Geometry.Parse("M0,0 L8,8 M8,0 L0,8"),
            Stroke = _theme.Muted,
            StrokeThickness = 1.4,
            StrokeLineCap = PenLineCap.Round,
            Width = 8,
            Height = 8,
            Stretch = Stretch.Uniform,
        };
        // A transparent background rather than none makes the whole 22-pixel circle hit-testable,
        // not just the thin strokes.
        var button = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Brushes.Transparent,
            Child = cross,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.PointerEntered += (_, _) =>
        {
            button.Background = _theme.Hover;
            cross.Stroke = _theme.Text;
        };
        button.PointerExited += (_, _) =>
        {
            button.Background = Brushes.Transparent;
            cross.Stroke = _theme.Muted;
        };
        // Only raises Close; closing the window is up to the owner through IToastView.Close.
        Wire(button, () => Raise(NotificationActionKind.Close));
        ToolTip.SetTip(button, "Close");
        return button;
    }

    private Control TextButton(string text, bool primary, Action onClick)
    {
        // The primary button is filled with the accent colour and has no visible border; secondary
        // buttons use the hover fill with a border.
        var button = new Border
        {
            Background = primary ? _theme.Accent : _theme.Hover,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4),
            BorderBrush = primary ? Brushes.Transparent : _theme.Border,
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = primary ? Brushes.White : _theme.Text,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        button.PointerEntered += (_, _) => button.Opacity = 0.85;
        button.PointerExited += (_, _) => button.Opacity = 1;
        Wire(button, onClick);
        return button;
    }

    /// <summary>
    /// Press-and-release-inside wiring. Deliberately not Button.Click: the card itself
    /// owns the drag gesture, so a nested button must not also treat a pointer press as
    /// starting a drag. A control fires only on a complete press → release-inside.
    /// </summary>
    private static void Wire(Border button, Action onClick)
    {
        // The flag is captured per button, so separate buttons never share press state.
        var armed = false;
        button.PointerPressed += (_, e) =>
        {
            // Marking the press handled stops it bubbling to the card, so OnPressed never starts a
            // drag and the card's plain-click Open never fires for a button press.
            if (e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
            {
                armed = true;
                e.Handled = true;
            }
        };
        button.PointerReleased += (_, e) =>
        {
            if (armed)
            {
                var bounds = button.Bounds;
                // Bounds is relative to the parent, so a rectangle of just its size is rebuilt at
                // origin to match the button-local GetPosition.
                var local = new Rect(bounds.Size);
                if (local.Contains(e.GetPosition(button)))
                {
                    e.Handled = true;
                    armed = false;
                    onClick();
                }
            }
            // Every release disarms, so a release outside the button cancels the pending click.
            armed = false;
        };
        // Leaving the button cancels too; coming back in before release does not re-arm it.
        button.PointerExited += (_, _) => armed = false;
    }

    /// <summary>
    /// With no subscriber this does nothing.
    /// </summary>
    private void Raise(NotificationActionKind action)
        => ActionRequested?.Invoke(this, action);

    private void SetHovered(bool hovered)
    {
        // Recorded in both layouts and exposed through IsHovered, even where nothing on the card
        // changes.
        _hovered = hovered;
        if (_actions is not null && _time is not null)
        {
            // The quick actions replace the time on hover, so nothing overlaps.
            _actions.IsVisible = hovered && Notification.HasMessage;
            // Only a hovered card with a message shows actions; in every other case the time stays
            // visible.
            _time.IsVisible = !hovered || !Notification.HasMessage;
        }
    }

    // ------------------------------------------------------------------
    // Click / drag gesture model (specification §11, NOTIFICATIONS.md §7)
    // ------------------------------------------------------------------

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        // Right or middle presses leave _pressed false, so their moves and releases are ignored.
        if (!e.GetCurrentPoint(_card).Properties.IsLeftButtonPressed)
        {
            return;
        }
        _pressed = true;
        _dragging = false;
        // Screen coordinates are used because the owner may move the window during the drag, which
        // would shift any window-local reference point.
        _pressScreen = this.PointToScreen(e.GetPosition(this));
        // Capture keeps moves and the release coming to the card when a fast drag leaves its
        // bounds.
        e.Pointer.Capture(_card);
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        if (!_pressed)
        {
            return;
        }
        var now = this.PointToScreen(e.GetPosition(this));
        var dx = now.X - _pressScreen.X;
        var dy = now.Y - _pressScreen.Y;
        if (!_dragging)
        {
            // Below the threshold it is still a click in progress — never move the
            // window for a sub-4px jitter.
            if (Math.Abs(dx) + Math.Abs(dy) < DragThreshold * (VisualRoot?.RenderScaling ?? 1))
            {
                return;
            }
            _dragging = true;
        }
        // dx and dy are totals from the press point, not per-move steps; false marks the drag as
        // still in progress.
        DragMoved?.Invoke(this, dx, dy, false);
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_pressed)
        {
            return;
        }
        _pressed = false;
        // Releasing capture here means later pointer events go back to whatever the pointer is
        // over.
        e.Pointer.Capture(null);

        if (_dragging)
        {
            _dragging = false;
            var now = this.PointToScreen(e.GetPosition(this));
            // The final report has the same total-offset form, with true so the owner can settle
            // the toast's position.
            DragMoved?.Invoke(this, now.X - _pressScreen.X, now.Y - _pressScreen.Y, true);
            return;
        }

        // A plain click (no drag) opens the mail — spec §6.4.
        if (Notification.HasMessage)
        {
            Raise(NotificationActionKind.Open);
        }
    }
}
