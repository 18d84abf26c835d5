using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.Views.Productivity;
using Welvarex.Shared.Constants;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Window chrome only: it parents the host UserControls, listens for shell selections,
/// and keeps one visible experience at a time.
/// </summary>
public sealed class MainWindow : AppWindow
{
    /// <summary>
    /// Every visibility flag, command and service this window uses is read from this shell
    /// instance.
    /// </summary>
    private readonly ViewModels.MainWindowViewModel _shell;

    /// <summary>Off-screen outset applied while maximized so keyboard focus never reaches a control.</summary>
    private const double MaximizedGap = 6;

    /// <summary>The window size saved between runs.</summary>
    private sealed record SavedWindow(double Width, double Height, bool Maximized);

    public MainWindow(ViewModels.MainWindowViewModel shell)
    {
        _shell = shell;
        Title = "Welvarex";
        MinWidth = AppConstants.MinWindowWidth;
        MinHeight = AppConstants.MinWindowHeight;
        Width = 1280;
        Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The custom chrome gives the window a solid frame rather than using
        // Avalonia's transparent glass border.
        if (TitleBarView.ExtendsClientArea)
        {
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
            // No visible caption, but Windows still needs a real caption region for
            // native move/resize while chrome is extended into the client area.
            ExtendClientAreaTitleBarHeightHint = TitleBarView.BarHeight;
        }

        // ---- Host instances ----
        var tabs = new DocumentTabStrip(shell);
        tabs.AddTrailing(new ToolbarView(shell));
        var welcome = new WelcomeView(shell);
        var workspace = new WorkspaceView(shell);
        var searchPage = new SearchView(shell);
        var messageTabs = new MessageTabsHost(shell);
        var calendar = new CalendarView(shell);
        var contacts = new ContactsView(shell);
        var tasks = new TasksView(shell);
        var notes = new NotesView(shell);

        // Body container stacks every host on top of the others; only one is visible.
        var body = new Grid { Background = Palette.PanelBg };
        // All hosts share the grid's single cell, and later children draw over earlier ones. If
        // two Show flags were ever true together, the one added later would cover the other.
        body.Children.Add(welcome);
        body.Children.Add(workspace);
        body.Children.Add(searchPage);
        body.Children.Add(messageTabs);
        body.Children.Add(calendar);
        body.Children.Add(contacts);
        body.Children.Add(tasks);
        body.Children.Add(notes);

        // Update visibility in one place when either signal flips.
        void ApplyViewVisibility()
        {
            welcome.IsVisible = shell.ShowWelcome;
            workspace.IsVisible = shell.ShowWorkspace;
            searchPage.IsVisible = shell.ShowSearchPage;
            messageTabs.IsVisible = shell.ShowMessageTab;
            calendar.IsVisible = shell.ShowCalendar;
            contacts.IsVisible = shell.ShowContacts;
            tasks.IsVisible = shell.ShowTasks;
            notes.IsVisible = shell.ShowNotes;

            // The tab strip is hidden on the welcome page — only Accounts is
            // open then, and a single permanent tab reads as clutter. It returns
            // the moment anything else opens.
            tabs.IsVisible = !shell.ShowWelcome;
        }

        // Any property change re-reads every flag. The handler never checks the property name, so
        // a newly added Show flag only needs a line in ApplyViewVisibility.
        shell.PropertyChanged += (_, _) => ApplyViewVisibility();
        shell.Accounts.PropertyChanged += (_, _) => ApplyViewVisibility();
        // Sets the initial state before any change notification arrives.
        ApplyViewVisibility();

        // ---- Assemble layout: title bar, divider, tab strip, content, status bar ----
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto")
        };
        layout.Children.Add(new TitleBarView(shell, this));
        layout.Children.Add(Ui.Row(new DomainBannerView(shell.Domain), 1));
        layout.Children.Add(Ui.Row(tabs, 2));
        layout.Children.Add(Ui.Row(body, 3));
        layout.Children.Add(Ui.Row(new StatusBarView(shell), 4));

        // Close raises Closing and then Closed, so exiting through the palette also saves the
        // window size and shuts the shell down.
        shell.Commands.Register("app.exit", "Exit Welvarex", "App", Close);

        // ---- Overlay stack: layout + toast + command palette ----
        var overlays = new Grid();
        // Order sets stacking: toasts draw above the layout, and the command palette draws above
        // both.
        overlays.Children.Add(layout);
        overlays.Children.Add(new ToastHostView(shell.Toasts));
        overlays.Children.Add(new CommandPaletteView(shell.Palette));
        Content = overlays;

        // On a maximized window the client edge sits exactly on the screen edge,
        // and that edge is where keyboard focus first lands. Pull the whole UI a
        // couple of device pixels off the monitor while maximized so no control
        // there ever owns focus; restoring the windowed size returns it flush.
        PropertyChanged += (_, e) =>
        {
            // OffScreenMargin can change while the window stays maximized, so it triggers the same
            // recalculation as a state change.
            if (e.Property == WindowStateProperty || e.Property == OffScreenMarginProperty)
            {
                ApplyMaximizedOutset();
            }
        };

        void ApplyMaximizedOutset()
        {
            // For example, an OffScreenMargin top of 7 gives a top margin of 7 + 6 = 13.
            if (WindowState == WindowState.Maximized)
            {
                // OffScreenMargin is the platform's own measure of the hairline a
                // maximized window overhangs by; add a clear gap beyond it so even
                // the keyboard focus ring on the topmost control stays unseen.
                overlays.Margin = new Thickness(
                    0,
                    OffScreenMargin.Top + MaximizedGap,
                    0,
                    OffScreenMargin.Bottom + MaximizedGap);
            }
            else
            {
                overlays.Margin = new Thickness(0);
            }
        }

        // Covers a window that is already maximized before any property change fires.
        ApplyMaximizedOutset();

        Opened += async (_, _) => await OnOpenedAsync();
        // Closed's shutdown work is awaited by App, which ends the process afterwards.
        Closing += (_, _) => SaveWindowState();

        // Capture keyboard shortcuts at the window level using tunnel routing
        // so they fire regardless of which child control has focus.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private async Task OnOpenedAsync()
    {
        try
        {
            // A failed initialization shows a toast but does not stop the window size from being
            // restored.
            await _shell.InitializeAsync();
        }
        catch (Exception ex)
        {
            // Only the exception type name reaches the user.
            _shell.Toasts.Show(Core.Enums.ToastKind.Error, "Start-up problem", ex.GetType().Name);
        }

        await RestoreWindowStateAsync();
    }

    /// <summary>
    /// Restores the window size saved last time (maximized, or a sensible default
    /// on first run).
    /// </summary>
    private async Task RestoreWindowStateAsync()
    {
        // First run: use our comfortable window size and open maximized so the
        // whole workspace is visible straight away. After that the user's own
        // last choice wins — restored to the saved size, maximized or not.
        var firstRun = await _shell.Settings.GetAsync("ui.firstRunDone");
        // Any stored value, even an empty one, counts as first run done. The first launch always
        // opens maximized and skips reading any saved size.
        if (firstRun is null)
        {
            WindowState = WindowState.Maximized;
            await _shell.Settings.SetAsync("ui.firstRunDone", "true");
            return;
        }

        var state = await _shell.Settings.GetAsync("ui.window.state");
        // With nothing saved, the constructor's 1280×800 centred size stays.
        if (string.IsNullOrEmpty(state))
        {
            return;
        }

        try
        {
            var saved = JsonSerializer.Deserialize<SavedWindow>(state);
            if (saved is null)
            {
                return;
            }

            // A maximized save restores only the state. Width and Height keep the constructor
            // defaults as the size the window returns to when un-maximized.
            if (saved.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                // Saved sizes below the minimum are raised to it. For example, a saved 900×500
                // becomes 1000×620.
                Width = Math.Max(MinWidth, saved.Width);
                Height = Math.Max(MinHeight, saved.Height);
            }
        }
        catch (JsonException)
        {
            // A corrupt value is simply ignored.
        }
    }

    /// <summary>Saves the current window size so the next launch matches it.</summary>
    private void SaveWindowState()
    {
        // While maximized these are the maximized bounds. They are stored anyway, but restore
        // ignores them when Maximized is true.
        var width = Bounds.Width;
        var height = Bounds.Height;
        var maximized = WindowState == WindowState.Maximized;

        var saved = new SavedWindow(width, height, maximized);
        // The write is not awaited, so closing carries on without waiting for it to finish.
        _ = _shell.Settings.SetAsync(
            "ui.window.state",
            JsonSerializer.Serialize(saved));
    }

    /// <summary>
    /// Window-level keyboard shortcuts. Skipped while the command palette is open,
    /// apart from Escape, which closes it.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Inside a TextBox, Ctrl+R, Ctrl+Q and Delete stay unhandled so they keep their editing
        // meaning.
        var inTextField = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox;

        // Keys other than Escape are left unhandled so they still reach the palette's own
        // controls.
        if (_shell.Palette.IsOpen)
        {
            if (e.Key == Key.Escape)
            {
                _shell.Palette.Close();
                e.Handled = true;
            }
            return;
        }

        // Tab cycling first — one shortcut must never end up doing different things
        // depending on which pane happens to hold keyboard focus. The tab strip must stay
        // fixed (a dedicated MailClient tab always in the same place); Ctrl+Tab just walks the
        // open documents in that order, wrapping at either end.
        if (ctrl && e.Key == Key.Tab)
        {
            // Shift reverses the direction.
            Guarded(() => _shell.CycleTab(shift ? -1 : 1));
            return;
        }

        // This check must come before the Ctrl-only block, because ctrl is also true here. It
        // returns even for unmatched keys, so Ctrl+Shift+N never opens compose.
        if (ctrl && shift)
        {
            switch (e.Key)
            {
                case Key.P: Guarded(_shell.OpenCommandPalette); break;
                case Key.R: Guarded(() => _ = _shell.ReplyAllAsync()); break;
                case Key.F: Guarded(() => _ = _shell.ForwardAsync()); break;
                case Key.S: Guarded(() => _ = _shell.SyncAllAsync()); break;
            }
            return;
        }

        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.N: Guarded(() => _ = _shell.ComposeAsync()); break;
                case Key.R when !inTextField: Guarded(() => _ = _shell.ReplyAsync()); break;
                case Key.F: Guarded(_shell.FocusSearch); break;
                case Key.Q when !inTextField: Guarded(() => _ = _shell.ToggleReadAsync()); break;
                // When the active tab cannot close, Ctrl+W is left unhandled.
                case Key.W when _shell.ActiveTab.IsClosable: Guarded(_shell.CloseActiveTab); break;
                case Key.OemComma: Guarded(() => _shell.Dialogs.OpenSettings()); break;
            }
            return;
        }

        // Plain keys keep normal editing / list behaviour.
        if (e.Key == Key.Delete && !inTextField)
        {
            Guarded(() => _ = _shell.DeleteAsync());
        }

        // Handled is set only after the action returns, so an action that throws leaves the key
        // unhandled.
        bool Guarded(Action action)
        {
            action();
            e.Handled = true;
            return true;
        }
    }
}
