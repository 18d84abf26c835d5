/*
 * Builds a compose-message window in code and binds it to a ComposeViewModel set as DataContext.
 * The window stacks a toolbar, a formatting bar, address fields, attachment chips, an
 * editor/preview body and a status line in a six-row grid. Formatting buttons and Ctrl shortcuts
 * rewrite the editor text through MarkupEditor, and Apply writes the result back, which reaches
 * Body through the two-way binding. Several builders subscribe to the view model's PropertyChanged
 * to keep labels and visibility in step. Closing with unsaved changes prompts through the view
 * model, while discard and CloseRequested set _closeConfirmed so their own Close passes straight
 * through.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Welvarex.Core.Entities;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;
using System.ComponentModel;
using Welvarex.Desktop;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views;

/// <summary>Resizable compose window with markdown formatting aids.</summary>
public sealed class ComposeWindow : BaseModalWindow
{
    /// <summary>
    /// Also the DataContext, so every string-path binding in this window resolves against it.
    /// </summary>
    private readonly ComposeViewModel _vm;
    private readonly IDialogService _dialogs;
    private readonly TextBox _editor;
    /// <summary>
    /// Set just before a programmatic Close, and never reset, so OnClosing lets that close and any
    /// later one through without asking.
    /// </summary>
    private bool _closeConfirmed;

    public ComposeWindow(ComposeViewModel vm, IDialogService dialogs)
    {
        _vm = vm;
        _dialogs = dialogs;
        // Set before any binding is created, so paths such as "WindowTitle" and "Body" resolve
        // against the view model.
        DataContext = vm;
        Width = 820;
        Height = 640;
        MinWidth = 560;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Bind(TitleProperty, new Avalonia.Data.Binding("WindowTitle"));

        _editor = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Avalonia.Thickness(0),
            Background = Palette.PanelBg,
            Padding = new Avalonia.Thickness(12, 10),
            FontSize = 13,
            CornerRadius = new Avalonia.CornerRadius(0),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        // These resource overrides apply to this editor only and keep its focus and hover looks
        // the same as the panel: same background and no visible border.
        _editor.Resources["TextControlBackgroundFocused"] = Palette.PanelBg;
        _editor.Resources["TextControlBackgroundPointerOver"] = Palette.PanelBg;
        _editor.Resources["TextControlBorderBrushFocused"] = Brushes.Transparent;
        _editor.Resources["TextControlBorderBrushPointerOver"] = Brushes.Transparent;
        // TwoWay, so typing updates Body, and text written by Apply after a formatting action also
        // reaches Body.
        _editor.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("Body") { Mode = Avalonia.Data.BindingMode.TwoWay });

        // Rows hold the toolbar, formatting bar, fields, attachments, body and status. Only the
        // body row is star-sized, so it takes all spare height.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
        };
        // Not wrapped in Ui.Row, so the toolbar stays in the default row 0.
        root.Children.Add(BuildToolbar());
        root.Children.Add(Ui.Row(BuildFormattingBar(), 1));
        root.Children.Add(Ui.Row(BuildFields(), 2));
        root.Children.Add(Ui.Row(BuildAttachments(), 3));
        root.Children.Add(Ui.Row(BuildBody(), 4));
        root.Children.Add(Ui.Row(BuildStatus(), 5));

        Content = root;
        // Tunnelled, so Ctrl+Enter reaches it before the multi-line editor takes Enter as a new line.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // Autosave starts only once the window is actually shown.
        Opened += (_, _) =>
        {
            vm.StartAutosave();
            _editor.Focus();
        };
        Closing += OnClosing;
        // Disposing on Closed rather than Closing means a cancelled close keeps the view model
        // alive.
        Closed += (_, _) => vm.Dispose();
        // A close asked for by the view model sets the flag first, so OnClosing does not prompt
        // about unsaved changes.
        vm.CloseRequested += (_, _) =>
        {
            _closeConfirmed = true;
            Close();
        };
    }

    private Control BuildToolbar()
    {
        var send = ToolButton.Labeled(IconKind.Send, "Send", () => _vm.SendAsync(), ButtonVariant.Accent, "Send (Ctrl+Enter)");
        var save = ToolButton.Labeled(IconKind.Save, "Save Draft", () => _vm.SaveDraftAsync(), ButtonVariant.Flat, "Save draft (Ctrl+S)");
        var attach = ToolButton.Labeled(IconKind.Attach, "Attach", () => _vm.AttachFilesAsync(), ButtonVariant.Flat);
        // Given an empty action; the menu is built in the Click handler instead, so its labels
        // reflect the state at each opening.
        var more = ToolButton.Icon(IconKind.More, "More",
            () => { }, null);
        more.Click += (_, _) =>
        {
            // Labels are computed per opening. For example, with ShowCcBcc true, the first entry
            // reads "Hide Cc / Bcc" and clicking it sets the flag to false.
            MenuBuilder.ShowBelow(more, 
                new MenuEntry(_vm.ShowCcBcc ? "Hide Cc / Bcc" : "Show Cc / Bcc", action: () => _vm.ShowCcBcc = !_vm.ShowCcBcc),
                new MenuEntry(_vm.IsRichText ? "Switch to plain text" : "Switch to rich text", action: () => _vm.IsRichText = !_vm.IsRichText),
                MenuEntry.Separator,
                new MenuEntry("Discard draft", IconKind.Delete, action: () => DiscardAsync()));
        };
        // Shows the current body format and toggles IsRichText when clicked.
        var mode = new ToolButton { Height = 24 };
        mode.Classes.Add("outline");
        void UpdateMode()
        {
            mode.SetContent(IconKind.Edit, _vm.IsRichText ? "Rich text" : "Plain text");
        }
        // Keeps the label right when IsRichText changes from elsewhere, such as the More menu.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ComposeViewModel.IsRichText)) UpdateMode();
        };
        mode.Click += (_, _) => _vm.IsRichText = !_vm.IsRichText;
        // Sets the initial label, since no change event fires before the first toggle.
        UpdateMode();

        var bar = new Border
        {
            Height = 40,
            Background = Palette.ToolbarBg,
            BorderBrush = Palette.Border,
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Padding = new Avalonia.Thickness(8, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    send, save, attach,
                    new Border { Width = 1, Height = 20, Background = Palette.Border, Margin = new Avalonia.Thickness(6, 0) },
                    mode,
                    more,
                },
            },
        };
        return bar;
    }

    private Control BuildFormattingBar()
    {
        // Every formatting button is bound to IsRichText, so all of them are disabled in
        // plain-text mode.
        ToolButton Format(IconKind icon, string tip, Action action)
        {
            var btn = ToolButton.Icon(icon, tip, action);
            btn.Bind(IsEnabledProperty, new Avalonia.Data.Binding("IsRichText"));
            return btn;
        }

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(8, 0),
            Children =
            {
                Format(IconKind.Bold, "Bold (Ctrl+B)", () => Wrap("**", "**")),
                Format(IconKind.Italic, "Italic (Ctrl+I)", () => Wrap("*", "*")),
                Format(IconKind.Underline, "Underline (Ctrl+U)", () => Wrap("__", "__")),
                Format(IconKind.List, "Bulleted list", () => Prefix(_ => "- ")),
                Format(IconKind.Quote, "Quote", () => Prefix(_ => "> ")),
                Format(IconKind.Link, "Insert link", InsertLink),
                Format(IconKind.Image, "Insert image", () => InsertImageAsync()),
                new Border { Width = 1, Height = 18, Background = Palette.Border, Margin = new Avalonia.Thickness(6, 0) },
            },
        };

        // Toggles IsPreview. The handler below mirrors the state into IsActive, and only when the
        // property changes.
        var preview = new ToolButton(IconKind.Eye, "Preview", ButtonVariant.Flat, "Preview formatted message");
        preview.Click += (_, _) => _vm.IsPreview = !_vm.IsPreview;
        preview.Bind(IsEnabledProperty, new Avalonia.Data.Binding("IsRichText"));
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ComposeViewModel.IsPreview)) preview.IsActive = _vm.IsPreview;
        };
        row.Children.Add(preview);

        return new Border
        {
            Height = 32,
            Background = Palette.PanelHeaderBg,
            BorderBrush = Palette.Border,
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Child = row,
        };
    }

    private Control BuildFields()
    {
        // Labels sit in a fixed 64-wide column, and the fields fill the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*"),
            Margin = new Avalonia.Thickness(10, 8, 10, 4),
        };
        // Captured by the local Row function, so each call appends one Auto row below the previous
        // ones.
        int row = 0;

        void Row(string label, Control field, string? visibleBinding = null)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var labelBlock = Ui.Row(Ui.Text(label, Palette.TextSecondary, 12), row);
            labelBlock.Margin = new Avalonia.Thickness(0, 0, 0, 6);
            field.Margin = new Avalonia.Thickness(0, 0, 0, 6);
            // Puts the field in column 1; the label stays in the default column 0.
            Ui.Col(Ui.Row(field, row), 1);
            // Label and field get the same visibility binding, so both hide together.
            if (visibleBinding is not null)
            {
                labelBlock.Bind(IsVisibleProperty, new Avalonia.Data.Binding(visibleBinding));
                field.Bind(IsVisibleProperty, new Avalonia.Data.Binding(visibleBinding));
            }
            grid.Children.Add(labelBlock);
            grid.Children.Add(field);
            row++;
        }

        var from = new ComboBox
        {
            ItemsSource = _vm.Accounts,
            ItemTemplate = new FuncDataTemplate<Account>((a, _) => a is null ? null
                : Ui.Text(string.IsNullOrWhiteSpace(a.DisplayName) ? a.Email : a.DisplayName + " <" + a.Email + ">", null, 12), false),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // TwoWay, so picking an item updates SelectedAccount.
        from.Bind(SelectingItemsControl.SelectedItemProperty, new Avalonia.Data.Binding("SelectedAccount") { Mode = Avalonia.Data.BindingMode.TwoWay });

        TextBox Field(string path, string placeholder)
        {
            var t = new TextBox { Watermark = placeholder };
            t.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(path) { Mode = Avalonia.Data.BindingMode.TwoWay });
            return t;
        }

        Row("From", from);

        var toField = Field("To", "recipient@example.com; another@example.com");
        var ccBcc = new ToolButton(IconKind.None, "Cc / Bcc", ButtonVariant.Flat, null)
        {
            Height = 22, MinHeight = 22, Padding = new Avalonia.Thickness(6, 0),
        };
        ccBcc.Click += (_, _) => _vm.ShowCcBcc = !_vm.ShowCcBcc;
        // The To box takes the star column and the Cc/Bcc toggle takes the auto column beside it.
        var toRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        toRow.Children.Add(toField);
        toRow.Children.Add(Ui.Col(ccBcc, 1));
        Row("To", toRow);
        // Cc and Bcc rows are shown only while ShowCcBcc is true. The toggle button and the More
        // menu both flip it.
        Row("Cc", Field("Cc", string.Empty), nameof(ComposeViewModel.ShowCcBcc));
        Row("Bcc", Field("Bcc", string.Empty), nameof(ComposeViewModel.ShowCcBcc));
        Row("Subject", Field("Subject", string.Empty));
        return grid;
    }

    private Control BuildAttachments()
    {
        var host = new Border { Padding = new Avalonia.Thickness(10, 0, 10, 4) };
        var list = new ItemsControl
        {
            ItemsSource = _vm.Attachments,
            ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<ComposeAttachmentViewModel>((a, _) =>
            {
                // The template can be asked for a null item, which yields no control.
                if (a is null) return null;
                // Each chip's remove button captures its own attachment item.
                var remove = ToolButton.Icon(IconKind.Close, "Remove",
                    () => _vm.RemoveAttachment(a), null);
                remove.Width = 18;
                remove.Height = 18;
                remove.MinHeight = 18;
                var chip = new Border
                {
                    Background = Palette.ElevatedBg,
                    BorderBrush = Palette.Border,
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(3),
                    Margin = new Avalonia.Thickness(0, 0, 6, 4),
                    Padding = new Avalonia.Thickness(6, 2, 2, 2),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new Icon(a.IsInline ? IconKind.Image : IconKind.Attachment, 14) { Brush = Palette.TextSecondary },
                            Ui.Text(a.Name, null, 12),
                            Ui.Text(a.SizeText, Palette.TextMuted, 11, FontWeight.Normal, true),
                            remove,
                        },
                    },
                };
                return chip;
            }),
        };
        host.Child = list;

        // Hides the whole strip when empty, so the Auto row collapses to nothing.
        void UpdateVisible()
        {
            host.IsVisible = _vm.Attachments.Count > 0;
        }
        _vm.Attachments.CollectionChanged += (_, _) => UpdateVisible();
        UpdateVisible();
        return host;
    }

    private Control BuildBody()
    {
        // Starts hidden; the editor is what shows first.
        var preview = new ScrollViewer
        {
            IsVisible = false,
            // The renderer's light paper: its light-form text is dark and would vanish on the dark panel.
            Background = HtmlRenderer.PaperBackgroundFor(false),
            Content = new ContentControl(),
        };

        // Editor and preview share one grid cell, and the handler below makes only one of them
        // visible at a time.
        var host = new Grid { Background = Palette.PanelBg };
        host.Children.Add(_editor);
        host.Children.Add(preview);

        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ComposeViewModel.IsPreview)) return;
            _editor.IsVisible = !_vm.IsPreview;
            preview.IsVisible = _vm.IsPreview;
            // Rendering happens only on entering preview, and leaving it just hides the preview.
            // Each entry renders PreviewHtml afresh, so the latest edits show.
            if (!_vm.IsPreview) return;
            // Links clicked in the preview are handed to the dialog service to open.
            var renderer = new HtmlRenderer(link => _dialogs.OpenExternal(link), false);
            ((ContentControl)preview.Content!).Content = new Border
            {
                Padding = new Avalonia.Thickness(14),
                Child = renderer.Render(_vm.PreviewHtml),
            };
        };

        return new Border
        {
            BorderBrush = Palette.Border,
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Child = host,
        };
    }

    private Control BuildStatus()
    {
        var error = Ui.Text(string.Empty, Palette.Error, 11);
        var status = Ui.Text(string.Empty, Palette.TextMuted, 11, FontWeight.Normal, true);
        var hint = Ui.Text(string.Empty, Palette.TextMuted, 11);
        void Update()
        {
            error.Text = _vm.Error ?? string.Empty;
            // Busy outranks unsaved changes, which outrank Status. For example, IsBusy false with
            // IsDirty true shows "unsaved changes".
            status.Text = _vm.IsBusy ? "working…" : _vm.IsDirty ? "unsaved changes" : _vm.Status;
            hint.Text = _vm.IsRichText ? "Markup: **bold** *italic* __underline__ [text](url) - list > quote" : "Plain text";
        }
        // Any property change refreshes all three texts, which keeps the handler simple at the
        // cost of extra updates.
        _vm.PropertyChanged += (_, _) => Update();
        Update();

        return new Border
        {
            Height = 24,
            Background = Palette.ToolbarBg,
            BorderBrush = Palette.Border,
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Padding = new Avalonia.Thickness(10, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    status,
                    Ui.Col(error, 1),
                    Ui.Col(hint, 2),
                },
            },
        };
    }

    /// <summary>
    /// Does nothing in plain text. MarkupEditor returns the new text and selection, and Apply
    /// writes them back.
    /// </summary>
    private void Wrap(string prefix, string suffix)
    {
        if (!_vm.IsRichText) return;
        // A null editor text is treated as empty, so the helper always gets a string.
        var (text, start, end) = MarkupEditor.Wrap(_editor.Text ?? string.Empty,
            _editor.SelectionStart, _editor.SelectionEnd, prefix, suffix);
        Apply(text, start, end);
    }

    private void Prefix(Func<int, string> prefix)
    {
        if (!_vm.IsRichText) return;
        var (text, start, end) = MarkupEditor.PrefixLines(
            _editor.Text ?? string.Empty, _editor.SelectionStart, _editor.SelectionEnd, prefix);
        Apply(text, start, end);
    }

    /// <summary>
    /// Wraps the selection as the visible part of a markdown link with an empty https target. "link
    /// text" is passed as an extra argument to the same helper.
    /// </summary>
    private void InsertLink()
    {
        if (!_vm.IsRichText) return;
        var (text, start, end) = MarkupEditor.Wrap(_editor.Text ?? string.Empty,
            _editor.SelectionStart, _editor.SelectionEnd, "[", "](https://)", "link text");
        Apply(text, start, end);
    }

    /// <summary>
    /// Has no IsRichText check of its own; its button is disabled in plain text.
    /// </summary>
    private async Task InsertImageAsync()
    {
        // Only the first picked file is used, and nothing happens when none is picked.
        var file = (await _dialogs.PickFilesAsync("Insert image")).FirstOrDefault();
        if (file is null) return;
        var marker = _vm.AddInlineImage(file);
        // A null marker from the view model means the image was not added, so the text is left
        // alone.
        if (marker is null) return;
        var text = _editor.Text ?? string.Empty;
        // Clamped because the caret may lie outside the current text length.
        var caret = Math.Clamp(_editor.CaretIndex, 0, text.Length);
        text = text.Insert(caret, marker);
        // The caret lands after the marker. For example, caret 4 and marker length 12 give a
        // selection of 16 to 16.
        Apply(text, caret + marker.Length, caret + marker.Length);
    }

    private void Apply(string text, int selectionStart, int selectionEnd)
    {
        // Text is set before the selection, so the indices refer to the new text.
        _editor.Text = text;
        _editor.SelectionStart = selectionStart;
        _editor.SelectionEnd = selectionEnd;
        // Returns focus to the editor after a toolbar click.
        _editor.Focus();
    }

    private async Task DiscardAsync()
    {
        // Declining the confirmation leaves the draft and the window untouched.
        if (!await _dialogs.ConfirmAsync("Discard draft", "Delete this message and its saved draft?", "Discard", true)) return;
        await _vm.DiscardAsync();
        // Set only after the view model has discarded the draft, so the following Close skips the
        // unsaved-changes prompt.
        _closeConfirmed = true;
        Close();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // HasFlag also matches combinations such as Ctrl+Shift.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        switch (e.Key)
        {
            case Key.Enter:
                // Not awaited; the handler must return synchronously.
                _ = _vm.SendAsync(); e.Handled = true; break;
            case Key.S:
                _ = _vm.SaveDraftAsync(); e.Handled = true; break;
            case Key.B when _vm.IsRichText:
                Wrap("**", "**"); e.Handled = true; break;
            case Key.I when _vm.IsRichText:
                Wrap("*", "*"); e.Handled = true; break;
            case Key.U when _vm.IsRichText:
                Wrap("__", "__"); e.Handled = true; break;
        }
    }

    // Closing is async (confirmation dialog), so cancel first and re-close on the
    // continuation; _closeConfirmed stops it looping once we let the close through.
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // No prompt when a close was already approved or when nothing is unsaved.
        if (_closeConfirmed || !_vm.IsDirty) return;
        // Cancelled before the await, because the window reads Cancel as soon as this handler
        // returns at its first await.
        e.Cancel = true;
        // If the user declines, the window simply stays open with the draft intact.
        if (await _vm.ConfirmCloseAsync())
        {
            _closeConfirmed = true;
            // Posted: run straight from the question's own closing, the close was ignored and
            // the window stayed open.
            Dispatcher.UIThread.Post(Close);
        }
    }
}
