using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>The chromeless window's top bar: the Welvarex mark beside the current account, a
/// global search across every mailbox, and Command palette / Settings / Minimize /
/// Maximize / Close. Pressing an empty part of the bar drags the window, and
/// double-clicking toggles maximize, exactly as native chrome does.</summary>
public sealed class TitleBarView : Border
{
    public const double BarHeight = 38;

    private readonly MainWindowViewModel _shell;
    private readonly Window _window;
    private readonly TextBlock _context;

    /// <summary>Only on Windows does the bar draw its own caption buttons; elsewhere the
    /// system keeps them.</summary>
    public static bool ExtendsClientArea => OperatingSystem.IsWindows();

    /// <summary>The global search box — lives here, spans the bar, runs across every mailbox.</summary>
    public SearchBox Search { get; }

    public TitleBarView(MainWindowViewModel shell, Window window)
    {
        _shell = shell;
        _window = window;
        Height = BarHeight;
        Background = Palette.WindowBg;

        _context = Ui.Text(string.Empty, Palette.TextMuted, 11);
        _context.TextTrimming = TextTrimming.CharacterEllipsis;
        _context.MaxWidth = 220;
        var brandRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        brandRow.Children.Add(Logo.Create(20));
        brandRow.Children.Add(Ui.Text("Welvarex", Palette.TextPrimary, 12, FontWeight.SemiBold));
        brandRow.Children.Add(_context);

        var brand = new ToolButton { Content = brandRow, Height = 28, MinHeight = 28,
            Padding = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(brand, "Welvarex menu");
        // The menu list is built anew on every click.
        brand.Click += (_, _) => MenuBuilder.ShowBelow(brand, AppMenu());

        Search = new SearchBox("Search mail", "Ctrl+F")
        {
            Height = 28,
            CornerRadius = new CornerRadius(8),
            MaxWidth = 560,
            MinWidth = 200,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0)
        };
        // It is shared with the list filter below: Enter there searches everywhere.
        Search.Input.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(nameof(MessageListViewModel.SearchText))
        {
            Source = shell.MessageList,
            Mode = Avalonia.Data.BindingMode.TwoWay
        });
        // Focusing the box returns to Mail, so the shared list filter is on screen while typing.
        Search.Input.GotFocus += (_, _) => EnsureMailSection();
        Search.Submitted += (_, _) => SearchEverywhere();
        // Posting runs the focus after the raising handler returns, not inside it.
        shell.FocusSearchRequested += (_, _) =>
            Dispatcher.UIThread.Post(Search.FocusInput);

        var commands = ToolButton.Icon(IconKind.Command, "Command palette", shell.OpenCommandPalette, "Ctrl+Shift+P");
        var settings = ToolButton.Icon(IconKind.Settings, "Settings", () => shell.Dialogs.OpenSettings(), "Ctrl+,");

        var tail = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, ExtendsClientArea ? 6 : 8, 0)
        };
        tail.Children.Add(commands);
        tail.Children.Add(settings);

        if (ExtendsClientArea)
        {
            tail.Children.Add(new Border { Width = 1, Height = 14, Background = Palette.Border,
                Margin = new Thickness(6, 0) });
            tail.Children.Add(new CaptionButton(IconKind.Minimize, "Minimize", () => _window.WindowState = WindowState.Minimized));
            var maximize = new CaptionButton(IconKind.Maximize, "Maximize", ToggleMaximize);
            tail.Children.Add(maximize);
            tail.Children.Add(new CaptionButton(IconKind.Close, "Close", _window.Close, danger: true));

            // The glyph and tooltip follow every state change, including double-click on the bar
            // or a change made by the system.
            _window.PropertyChanged += (_, e) =>
            {
                if (e.Property == Window.WindowStateProperty) UpdateMaximize();
            };
            // Syncs the button with the window's state at construction.
            UpdateMaximize();

            void UpdateMaximize()
            {
                var maximized = _window.WindowState == WindowState.Maximized;
                maximize.Kind = maximized ? IconKind.Restore : IconKind.Maximize;
                ToolTip.SetTip(maximize, maximized ? "Restore" : "Maximize");
                // Hidden on non-resizable windows, where ToggleMaximize does nothing anyway.
                maximize.IsVisible = _window.CanResize;
            }
        }

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        brand.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(brand);
        row.Children.Add(Ui.Col(Search, 1));
        row.Children.Add(Ui.Col(tail, 2));
        Child = row;

        // The caption names the account of whatever mailbox is selected — the app's location marker.
        shell.Accounts.PropertyChanged += (_, e) => UpdateContext();
        UpdateContext();

        void UpdateContext()
        {
            var email = shell.Accounts.SelectedFolder?.Account.Email;
            // A missing folder, account or empty email hides the caption and clears its text.
            _context.Text = string.IsNullOrEmpty(email) ? string.Empty : "· " + email;
            _context.IsVisible = !string.IsNullOrEmpty(email);
        }

        PointerPressed += OnPointerPressed;
    }

    /// <summary>Focusing the search box brings back the Mail section, leaving an open
    /// message tab or any other section.</summary>
    private void EnsureMailSection()
    {
        // Already in Mail with no message tab open, nothing is called.
        if (_shell.ActiveTab.IsMessage || _shell.Section != AppSection.Mail) _shell.SetSection(AppSection.Mail);
    }

    private void SearchEverywhere()
    {
        var query = Search.Text.Trim();
        // A blank or whitespace-only query leaves the section and the search untouched.
        if (query.Length == 0) return;
        // The query is set before the section switch and the run, so both see the new text.
        _shell.Dock.Search.Query = query;
        _shell.SetSection(AppSection.Search);
        _shell.Dock.Search.RunAsync();
    }

    /// <summary>The bar doesn't move a frameless window by itself; empty space does, and a
    /// double-click on it maximizes — what you expect a title bar to offer.</summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on empty bar space proceeds; presses on buttons or the search box go
        // to those controls.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || IsInteractive(e.Source)) return;
        if (e.ClickCount == 2) ToggleMaximize();
        else _window.BeginMoveDrag(e);
        // Marked handled so no ancestor reacts to the same press.
        e.Handled = true;
    }

    private void ToggleMaximize()
    {
        // Guarded here too because a double-click on the bar reaches this without the button.
        if (_window.CanResize)
            _window.WindowState = _window.WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
    }

    private static bool IsInteractive(object? source)
    {
        // The press source may be a glyph or text nested inside a control, so every visual
        // ancestor is checked, not just the source.
        for (var visual = source as Visual; visual != null; visual = visual.GetVisualParent())
            if (visual is Button or TextBox or SearchBox or CaptionButton) return true;
        return false;
    }

    private IReadOnlyList<MenuEntry> AppMenu() =>
    [
        new MenuEntry("Add Email Account…", IconKind.Plus, () => _shell.Dialogs.OpenAccountWizard()),
        new MenuEntry("Account Settings", IconKind.Account, () => _shell.Dialogs.OpenSettings("accounts")),
        new MenuEntry("Settings…", IconKind.Settings, () => _shell.Dialogs.OpenSettings(), "Ctrl+,"),
        MenuEntry.Separator,
        new MenuEntry("Command Palette…", IconKind.Command, _shell.OpenCommandPalette, "Ctrl+Shift+P"),
        new MenuEntry("Keyboard Shortcuts…", IconKind.Command, _shell.OpenCommandPalette),
        new MenuEntry("About Welvarex", IconKind.Info, _shell.ShowAbout),
        MenuEntry.Separator,
        new MenuEntry("Exit", IconKind.Close, () => _window.Close())
    ];
}

/// <summary>A flat 30×24 window-control button: the error color with an accent-contrast
/// glyph on hover for close, ordinary hover for the rest. Acts on mouse-<i>release</i>, like a
/// title-bar button should: pressing and then dragging off does nothing.</summary>
public sealed class CaptionButton : Border
{
    private readonly Icon _icon;
    private readonly bool _danger;

    public CaptionButton(IconKind kind, string tooltip, Action click, bool danger = false)
    {
        _danger = danger;
        Width = 30;
        Height = 24;
        CornerRadius = new CornerRadius(4);
        Cursor = new Cursor(StandardCursorType.Arrow);
        _icon = new Icon(kind, 11) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Child = _icon;
        ToolTip.SetTip(this, tooltip);
        // Sets the resting colors before any hover event arrives.
        Paint(false);

        PointerEntered += (_, _) => Paint(true);
        PointerExited += (_, _) => Paint(false);
        // Handling the press keeps it from bubbling to the title bar, which would otherwise start
        // a window drag.
        PointerPressed += (_, e) => e.Handled = true;
        PointerReleased += (_, e) =>
        {
            // Acts only when the left button started the press and the release lands inside the
            // button's own bounds, so pressing and then dragging off does nothing. Bounds.Size
            // gives a rect at the origin, matching the local point from GetPosition(this).
            if (e.InitialPressMouseButton == MouseButton.Left && new Rect(Bounds.Size).Contains(e.GetPosition(this)))
                click();
            e.Handled = true;
        };
    }

    public IconKind Kind { get => _icon.Kind; set => _icon.Kind = value; }

    private void Paint(bool hover)
    {
        // The close button turns the error color on hover; the others use the ordinary hover
        // background.
        Background = !hover ? Brushes.Transparent
            : _danger ? Palette.Error
            : Palette.HoverBg;
        _icon.Brush = hover && _danger ? Palette.OnAccent
            : hover ? Palette.TextPrimary
            : Palette.TextSecondary;
    }
}
