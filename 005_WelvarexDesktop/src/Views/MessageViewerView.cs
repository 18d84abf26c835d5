/*
 * Builds the reading pane for one PreviewViewModel as a vertical grid of header, blocked-images
 * banner, tools strip, body area and attachments drawer, with a loading indicator laid over the
 * top. Each Build* helper creates its controls and hooks its own PropertyChanged handler, so any
 * view-model property change refreshes every section's text and toggles. The constructor's
 * UpdateVisibility decides which sections and which body-area state are shown. The body itself is
 * rebuilt only by RenderBody, which runs once at construction and again on each BodyChanged event,
 * so header, tools and attachments are never rebuilt by a body refresh.
 */
using System.Buffers;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Reading pane. Lays the message header, an external-images banner, a tools strip, the
/// rendered body and an attachments drawer out as one vertical stack.
///
/// Body rendering goes through <see cref="HtmlRenderer"/>; plain-text bodies are rendered via
/// <see cref="HtmlRenderer.RenderPlainText"/>. The render is driven by
/// <see cref="PreviewViewModel.BodyChanged"/> so dark-mode / fix-HTML toggles trigger
/// a re-layout without rebuilding the header, banner, tools or attachments.
/// </summary>
public sealed class MessageViewerView : Border
{
    private readonly MainWindowViewModel _shell;
    private readonly PreviewViewModel _vm;

    private readonly Border _paper;
    /// <summary>
    /// Assigned by BuildError during construction; BuildError has to run before the first
    /// UpdateVisibility call, which reads this state's child panel.
    /// </summary>
    private EmptyState _errorState = null!;

    public MessageViewerView(MainWindowViewModel shell, PreviewViewModel vm)
    {
        _shell = shell;
        _vm = vm;

        DataContext = vm;
        Background = Palette.PanelBg;

        // Host for whatever RenderBody produces; RenderBody swaps its Child and Background on
        // every render while the border itself stays in the scroll viewer.
        _paper = new Border { Padding = new Thickness(16, 14) };

        var header = BuildHeader();
        var banner = BuildImagesBanner();
        var tools = BuildToolsStrip();
        // Horizontal scrolling is disabled so the rendered body is measured to the pane width and
        // wraps instead of growing sideways.
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = _paper };
        var empty = new EmptyState(IconKind.Mail, "No message selected", "Select a message to read it here.");
        var loadingText = new EmptyState(IconKind.Mail, "Loading message…");
        var error = BuildError();
        var attachments = BuildAttachments();
        var loading = new LoadingIndicator { VerticalAlignment = VerticalAlignment.Top };

        // Scroll body, empty, loading and error states share one grid cell; UpdateVisibility shows
        // exactly one of them for any combination of HasMessage, HasError and IsLoading.
        var stages = new Grid();
        stages.Children.Add(scroll);
        stages.Children.Add(empty);
        stages.Children.Add(loadingText);
        stages.Children.Add(error);

        // Header, banner and tools take their natural height, the body area takes all remaining
        // space, and the attachments drawer sits at the bottom.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto") };
        root.Children.Add(header);
        root.Children.Add(Ui.Row(banner, 1));
        root.Children.Add(Ui.Row(tools, 2));
        root.Children.Add(Ui.Row(stages, 3));
        root.Children.Add(Ui.Row(attachments, 4));

        // The loading indicator is layered over the whole layout in a second grid so it can show
        // on top of an already displayed message.
        var surface = new Grid();
        surface.Children.Add(root);
        surface.Children.Add(loading);
        Child = surface;

        void UpdateVisibility()
        {
            // Worked case: HasMessage false, HasError false, IsLoading true shows only loadingText
            // and the overlay indicator; with HasError true, error replaces the body, banner,
            // tools and attachments but the header stays if a message is present.
            header.IsVisible      = _vm.HasMessage;
            banner.IsVisible      = _vm.HasMessage && _vm.ShowLoadImages && !_vm.HasError;
            tools.IsVisible       = _vm.HasMessage && !_vm.HasError;
            scroll.IsVisible      = _vm.HasMessage && !_vm.HasError;
            error.IsVisible       = _vm.HasError;
            empty.IsVisible       = !_vm.HasMessage && !_vm.HasError && !_vm.IsLoading;
            loadingText.IsVisible = !_vm.HasMessage && !_vm.HasError && _vm.IsLoading;
            attachments.IsVisible = _vm.HasAttachments && _vm.HasMessage && !_vm.HasError;
            loading.IsVisible     = _vm.IsLoading;
            ((TextBlock)((StackPanel)_errorState.Child!).Children[2]).Text = _vm.ErrorText;
        }

        // Visibility is recomputed on any property change and on any change to the attachment
        // list, since HasAttachments may depend on that list.
        _vm.PropertyChanged += (_, _) => UpdateVisibility();
        _vm.Attachments.CollectionChanged += (_, _) => UpdateVisibility();
        _vm.BodyChanged += (_, _) => RenderBody();

        // Both run once here because the handlers above fire only on later changes, so the initial
        // state would otherwise stay unpainted.
        RenderBody();
        UpdateVisibility();
    }

    // ---- layout -------------------------------------------------------------------------------

    private Control BuildHeader()
    {
        var subject = new SelectableTextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = Palette.TextPrimary, TextWrapping = TextWrapping.Wrap };
        var from = MakeText();
        var to = MakeText();
        var date = MakeText();
        var cc = MakeText();
        var bcc = MakeText();
        var replyTo = MakeText();
        var messageId = MakeText(mono: true);

        var avatarHost = new ContentControl { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 10, 0) };

        // The reply and forward commands pass _vm.Message with a null-forgiving operator; they can
        // only be clicked while the header is visible, and UpdateVisibility shows it only when
        // HasMessage is true.
        var replyButton = ToolButton.Labeled(IconKind.Reply, "Reply", () => _shell.ReplyAsync(_vm.Message!), variant: ButtonVariant.Outline, tooltip: "Reply (Ctrl+R)");
        var replyAllButton = ToolButton.Labeled(IconKind.ReplyAll, "Reply All", () => _shell.ReplyAllAsync(_vm.Message!), variant: ButtonVariant.Outline, tooltip: "Reply All (Ctrl+Shift+R)");
        var forwardButton = ToolButton.Labeled(IconKind.Forward, "Forward", () => _shell.ForwardAsync(_vm.Message!), variant: ButtonVariant.Outline, tooltip: "Forward (Ctrl+Shift+F)");
        // The callback given here does nothing; the Click handler below opens the dropdown menu
        // anchored under the button instead.
        var more = ToolButton.Labeled(IconKind.More, "More", () => { }, variant: ButtonVariant.Outline);
        more.Click += (_, _) => MenuBuilder.ShowBelow(more, new MenuEntry("Mark read / unread", IconKind.Check, () => _shell.ToggleReadAsync(_vm.Message!)), new MenuEntry("Star", IconKind.Star, () => _shell.ToggleStarAsync(_vm.Message!)), new MenuEntry("Archive", IconKind.Archive, () => _shell.ArchiveAsync(_vm.Message!)), new MenuEntry("Move to Spam", IconKind.Spam, () => _shell.MoveToSpamAsync(_vm.Message!)), MenuEntry.Separator, new MenuEntry("Delete", IconKind.Delete, () => _shell.DeleteAsync(_vm.Message!)));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
        actions.Children.Add(replyButton);
        actions.Children.Add(replyAllButton);
        actions.Children.Add(forwardButton);
        actions.Children.Add(more);

        var detailsToggle = new ToolButton(IconKind.ChevronRight, "Details", ButtonVariant.Flat, "Show all headers");
        // The chevron and caption of this toggle change only in UpdateSummary, so the new state
        // appears once the view model raises PropertyChanged.
        detailsToggle.Click += (_, _) => _vm.ToggleDetails();

        // Cc, Bcc, Reply-To and Message-ID rows sit in their own panel so ShowDetails can hide
        // them all at once, while each row is also hidden on its own when its field is absent.
        var extra = new StackPanel { Spacing = 2, Margin = new Thickness(0, 2, 0, 0) };
        var ccRow = Label("Cc:", cc);
        var bccRow = Label("Bcc:", bcc);
        var replyToRow = Label("Reply-To:", replyTo);
        var messageIdRow = Label("Message-ID:", messageId);
        extra.Children.Add(ccRow);
        extra.Children.Add(bccRow);
        extra.Children.Add(replyToRow);
        extra.Children.Add(messageIdRow);

        var leftColumn = new StackPanel { Spacing = 2 };
        leftColumn.Children.Add(Label("From:", from));
        leftColumn.Children.Add(Label("To:", to));
        leftColumn.Children.Add(Label("Date:", date));
        leftColumn.Children.Add(extra);

        // Subject and action buttons share row 0; row 1 holds the avatar, the address rows and the
        // details toggle under them.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        headerGrid.Children.Add(Ui.Row(subject, 0));

        var actionsColumn = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        actionsColumn.Children.Add(detailsToggle);

        headerGrid.Children.Add(Ui.Col(Ui.Row(actions, 0), 1));
        headerGrid.Children.Add(Ui.Col(Ui.Row(
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    avatarHost,
                    Ui.Col(new StackPanel
                    {
                        Children = { leftColumn, actionsColumn }
                    }, 1),
                }
            }, 1), 0, 2));
        // The right margin keeps a long wrapping subject from running into the action buttons in
        // the next column.
        subject.Margin = new Thickness(0, 0, 12, 8);

        // Every property change rewrites all header fields, not only the one that changed, and
        // creates a new Avatar control each time.
        _vm.PropertyChanged += (_, _) => UpdateSummary();
        UpdateSummary();

        var border = new Border
        {
            BorderBrush = Palette.Border, // Bottom border only.
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 10, 12, 8),
            Background = Palette.PanelBg,
            Child = headerGrid
        };
        return border;

        void UpdateSummary()
        {
            subject.Text = _vm.Subject;
            from.Text = _vm.FromText;
            to.Text = _vm.ToText;
            date.Text = _vm.DateText;
            cc.Text = _vm.CcText;
            bcc.Text = _vm.BccText;
            replyTo.Text = _vm.ReplyToText;
            messageId.Text = _vm.MessageIdText;
            (to.Parent as Control)!.IsVisible = !string.IsNullOrEmpty(_vm.ToText);
            extra.IsVisible = _vm.ShowDetails;
            ccRow.IsVisible = _vm.HasCc;
            bccRow.IsVisible = _vm.HasBcc;
            replyToRow.IsVisible = _vm.HasReplyTo;
            messageIdRow.IsVisible = _vm.HasMessageId;
            detailsToggle.SetContent(_vm.ShowDetails ? IconKind.ChevronDown : IconKind.ChevronRight, _vm.ShowDetails ? "Hide details" : "Details");
            // 34 is passed to Avatar together with the seed and initials, and a fresh control
            // replaces the previous one on each refresh.
            avatarHost.Content = new Avatar(_vm.AvatarSeed, _vm.Initials, 34);
        }

        static SelectableTextBlock MakeText(bool mono = false)
        {
            var t = new SelectableTextBlock { Foreground = Palette.TextPrimary, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            if (mono)
            {
                t.FontFamily = Typography.Mono;
                // The mono Message-ID text is one point smaller than the other header values,
                // which use 12.
                t.FontSize = 11;
            }
            return t;
        }

        static Control Label(string label, Control value)
        {
            // Two-column grid: label cell with a fixed width keeps the value column aligned
            // with all the other header rows.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("68,*") };
            grid.Children.Add(Ui.Text(label, Palette.TextMuted, size: 11));
            grid.Children.Add(Ui.Col(value, 1));
            return grid;
        }
    }

    private Control BuildToolsStrip()
    {
        var addContacts = ToolButton.Labeled(IconKind.Contacts, "Add to address book", () => _vm.AddToAddressBookAsync(), variant: ButtonVariant.Flat, tooltip: "Add the sender to your contacts");
        var viewSource = ToolButton.Labeled(IconKind.Code, "View source", () => _vm.ViewSourceAsync(), variant: ButtonVariant.Flat, tooltip: "Headers and parts of this message");

        var export = ToolButton.Labeled(IconKind.Download, "Export", () => { }, variant: ButtonVariant.Flat, tooltip: "Save this message or the whole folder");
        // As with More in the header, the Labeled callback is empty and the export choices come
        // from this Click handler's menu: one .eml for the current message or one .mbox for the
        // folder.
        export.Click += (_, _) => MenuBuilder.ShowBelow(export, new MenuEntry("This message (.eml)…", IconKind.Mail, () => _vm.ExportMessageAsync()), new MenuEntry("All messages in this folder (.mbox)…", IconKind.Stack, () => _vm.ExportFolderAsync()));

        var dark = ToolButton.Labeled(IconKind.Moon, "Dark mode", () => _vm.ToggleDarkModeAsync(), variant: ButtonVariant.Flat, tooltip: "Show messages on a dark background");
        var fix = ToolButton.Labeled(IconKind.Sparkles, "Fix HTML", () => _vm.ToggleFixHtml(), variant: ButtonVariant.Flat, tooltip: "Repair broken tags, junk markup and links in this message");

        // Muted, compact label that reports what the last repair did.
        var note = Ui.Text(string.Empty, Palette.TextMuted, size: 11);
        note.VerticalAlignment = VerticalAlignment.Center;
        note.Margin = new Thickness(6, 0, 0, 0);
        note.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;

        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        line.Children.Add(addContacts);
        line.Children.Add(viewSource);
        line.Children.Add(export);
        line.Children.Add(dark);
        line.Children.Add(fix);
        line.Children.Add(note);

        // The strip scrolls horizontally rather than wrapping, so on a narrow pane the buttons
        // stay on one line.
        var host = new Border
        {
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 3),
            Background = Palette.PanelBg,
            Child = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = line },
        };

        void Sync()
        {
            // Dark and Fix HTML show pressed state from the view model, and Fix HTML is hidden for
            // messages without HTML, where there is nothing to repair.
            dark.IsActive = _vm.DarkMode;
            fix.IsActive = _vm.FixHtml;
            fix.IsVisible = _vm.HasHtml;
            note.Text = _vm.RepairSummary;
        }
        _vm.PropertyChanged += (_, _) => Sync();
        Sync();
        return host;
    }

    private Control BuildImagesBanner()
    {
        var text = Ui.Text(string.Empty, Palette.TextSecondary, size: 11);
        text.VerticalAlignment = VerticalAlignment.Center;
        var load = ToolButton.Labeled(IconKind.Image, "Load External Images", () => _vm.LoadExternalImagesAsync(), variant: ButtonVariant.Outline);
        // Rebuilt on every property change; for BlockedImages 3 it reads "3 external image(s)
        // blocked to protect your privacy.". The same text is set once more below because this
        // handler only runs on later changes.
        _vm.PropertyChanged += (_, _) => text.Text = $"{_vm.BlockedImages} external image(s) blocked to protect your privacy.";
        text.Text = $"{_vm.BlockedImages} external image(s) blocked to protect your privacy.";

        var host = new Border
        {
            Background = Palette.AccentVerySoft,
            BorderBrush = Palette.AccentSoft,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 5),
        };

        // Message takes the remaining width and the load button stays at the right edge.
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        line.Children.Add(text);
        line.Children.Add(Ui.Col(load, 1));
        host.Child = line;
        return host;
    }

    private Control BuildError()
    {
        var retry = ToolButton.Labeled(IconKind.Sync, "Retry", () => _vm.RetryAsync(), variant: ButtonVariant.Accent);
        // The subtitle falls back to a generic sentence when ErrorText is empty at construction
        // time; afterwards the constructor's UpdateVisibility writes ErrorText into the third
        // child of this state's panel on each refresh.
        _errorState = new EmptyState(IconKind.ErrorCircle, "Could not load the message", string.IsNullOrEmpty(_vm.ErrorText) ? "The message could not be loaded." : _vm.ErrorText, retry);
        return _errorState;
    }

    private Control BuildAttachments()
    {
        var title = Ui.Text(string.Empty, Palette.TextMuted, size: 10, weight: FontWeight.SemiBold);

        var list = new ItemsControl
        {
            ItemsSource = _vm.Attachments,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<AttachmentItemViewModel>((a, _) => a is null ? null : AttachmentRowTemplate.Build(a), supportsRecycling: false),
        };

        // Kept in step with the list; for two attachments the title reads "ATTACHMENTS (2)". The
        // initial text is set below because this handler fires only on changes.
        _vm.Attachments.CollectionChanged += (_, _) => title.Text = $"ATTACHMENTS ({_vm.Attachments.Count})";
        title.Text = $"ATTACHMENTS ({_vm.Attachments.Count})";

        var host = new Border
        {
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = Palette.PanelHeaderBg,
            MaxHeight = 190,
        };
        host.Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(10, 6, 10, 4), Spacing = 4, Children = { title, list } }
        };
        return host;
    }

    // ---- body ---------------------------------------------------------------------------------

    /// <summary>
    /// Paint the prepared body into <see cref="_paper"/>. Chooses the HTML renderer when the
    /// message carries any, falls back to plain-text rendering otherwise. Shows an
    /// "(empty message)" stub only when both parts are empty.
    /// </summary>
    private void RenderBody()
    {
        // With no message or an error the body is cleared so stale content from a previous message
        // does not stay inside the hidden scroll viewer.
        if (!_vm.HasMessage || _vm.HasError)
        {
            _paper.Child = null;
            return;
        }

        // Read once so the renderer and the fallback paper background use the same mode within one
        // render.
        bool dark = _vm.DarkMode;

        // Whitespace-only HTML counts as absent and falls through to the plain-text branch.
        if (!string.IsNullOrWhiteSpace(_vm.DisplayHtml))
        {
            // A new renderer is made per render with the current image permission and dark mode,
            // so toggling either takes effect on the next BodyChanged.
            var renderer = new HtmlRenderer(_vm.OpenLink, _vm.ImagesAllowed, url => _vm.ResolveInlineImage(url), dark);
            _paper.Child = renderer.Render(_vm.DisplayHtml);
            // A background the renderer found in the HTML wins; otherwise the paper uses the theme
            // background for the current mode.
            _paper.Background = renderer.BodyBackground ?? HtmlRenderer.PaperBackgroundFor(dark);
            return;
        }

        if (!string.IsNullOrWhiteSpace(_vm.PlainText))
        {
            _paper.Child = HtmlRenderer.RenderPlainText(_vm.PlainText, _vm.OpenLink, dark);
            _paper.Background = HtmlRenderer.PaperBackgroundFor(dark);
            return;
        }

        // Reached only when neither HTML nor plain text has visible content; the paper goes
        // transparent so the stub sits on the pane background.
        _paper.Child = new TextBlock { Text = "(empty message)", Foreground = Palette.TextMuted };
        _paper.Background = Brushes.Transparent;
    }
}
