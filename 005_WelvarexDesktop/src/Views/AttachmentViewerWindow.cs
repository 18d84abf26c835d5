/*
 * Shows one downloaded attachment inside a modal window: a header bar with the file name and
 * actions sits above the `_content` border, and every later stage replaces that border's `Child`.
 * The constructor builds the bar and shows an "Opening…" placeholder. When the window has opened,
 * `LoadAsync` either decodes an image into `_bitmap` and draws it with `ShowImage`, or asks
 * `DocumentReader` for the parsed content and turns it into a scrollable page with `Build` and
 * `BlockControl`. The image zoom button flips `_fit` and redraws from the same bitmap, which is
 * disposed when the window closes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Documents;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Desktop.Views;

/// <summary>
/// An in-app viewer for a downloaded attachment: images, text, Word documents and PDFs are rendered
/// locally; other files show a short notice instead. "Save as" and "Open in app" are always available.
/// </summary>
public sealed class AttachmentViewerWindow : BaseModalWindow
{
    private readonly string _path;
    private readonly string _fileName;
    private readonly string _contentType;
    private readonly Action _saveAs;
    private readonly Action _openExternal;
    /// <summary>
    /// The single slot for the body: placeholder, image well, error notice or built document, each
    /// replacing the one before.
    /// </summary>
    private readonly Border _content = new();
    /// <summary>
    /// Null until a decode succeeds, so `ShowImage` does nothing before then.
    /// </summary>
    private Bitmap? _bitmap;
    /// <summary>
    /// True scales the image into the window; false shows it at pixel size with scrollbars.
    /// </summary>
    private bool _fit = true;

    public AttachmentViewerWindow(string path, string fileName, string contentType, Action saveAs, Action openExternal)
    {
        _path = path;
        _fileName = fileName;
        _contentType = contentType;
        _saveAs = saveAs;
        _openExternal = openExternal;

        Title = fileName;
        Width = 920;
        Height = 720;
        MinWidth = 520;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Decides the header icon and whether a zoom button exists; `LoadAsync` recomputes it from
        // the same inputs.
        var kind = DocumentReader.KindOf(fileName, contentType);

        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(16, 10)
        };
        bar.Children.Add(new Icon(kind == DocumentKind.Image ? IconKind.Image : IconKind.File, 18)
        {
            Brush = Pd.Accent, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
        });
        var name = Kit.Label(fileName, 14, Palette.TextPrimary, FontWeight.SemiBold);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        bar.Children.Add(Ui.Col(name, 1, 1));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (kind == DocumentKind.Image)
        {
            // The factory gets a no-op handler; the real one is attached below because it needs
            // `zoom` itself to relabel the button.
            var zoom = Kit.Secondary("Actual size", IconKind.Image, static () => { });
            zoom.Click += (_, _) =>
            {
                _fit = !_fit;
                // The label names the mode the next click switches to: after the first click
                // `_fit` is false, so it reads "Fit to window".
                zoom.Content = new TextBlock { Text = _fit ? "Actual size" : "Fit to window", VerticalAlignment = VerticalAlignment.Center };
                ShowImage();
            };
            actions.Children.Add(zoom);
        }
        actions.Children.Add(Kit.Secondary("Save as…", IconKind.Save, saveAs));
        actions.Children.Add(Kit.Secondary("Open in app", IconKind.Open, openExternal));
        bar.Children.Add(Ui.Col(actions, 2));

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        root.Children.Add(new Border
        {
            BorderBrush = Palette.Border, BorderThickness = new Thickness(0, 0, 0, 1), Background = Palette.PanelBg, Child = bar
        });
        // The body goes in the star row, so it takes all the height left under the bar.
        root.Children.Add(Ui.Row(_content, 2));
        Content = root;

        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) { Close(); e.Handled = true; }
        };
        // Toggling zoom reuses the same bitmap, so it is released only here.
        Closed += (_, _) => _bitmap?.Dispose();

        // Stays visible until `LoadAsync` finishes, which matters for slow document parsing.
        _content.Child = Kit.Empty(IconKind.File, "Opening…", fileName);
        // Loading waits for `Opened`, so the window and placeholder appear before any file work
        // starts.
        Opened += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Images skip `DocumentReader` and are decoded straight from the file path.
        if (DocumentReader.KindOf(_fileName, _contentType) == DocumentKind.Image)
        {
            try
            {
                _bitmap = new Bitmap(_path);
                ShowImage();
            }
            catch (Exception exception) when (exception is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
            {
                _content.Child = Kit.Empty(IconKind.ErrorCircle, "The picture could not be shown", "It may be damaged or in an unsupported format. Use Open in app.");
            }
            return;
        }

        // The returned content's `Kind`, `Notice`, `Text`, `Blocks` and `Pages` drive everything
        // `Build` produces.
        var document = await DocumentReader.ReadAsync(_path, _fileName, _contentType);
        _content.Child = Build(document);
    }

    private void ShowImage()
    {
        // Covers a failed decode, so the zoom button then has nothing to redraw.
        if (_bitmap is null)
        {
            return;
        }
        var image = new Image
        {
            Source = _bitmap, Stretch = _fit ? Stretch.Uniform : Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // Reports true pixel dimensions, e.g. "1920 × 1080 px", whichever zoom mode is active.
        var size = Kit.Label($"{_bitmap.PixelSize.Width} × {_bitmap.PixelSize.Height} px", 11, Palette.TextMuted);
        size.HorizontalAlignment = HorizontalAlignment.Center;
        size.Margin = new Thickness(0, 6, 0, 8);

        // Row 0 holds the picture and takes the spare height; row 1 holds the size caption
        // underneath.
        var well = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Background = Palette.InputBg };
        // `Uniform` keeps the aspect ratio while filling the well; `None` needs the `ScrollViewer`
        // below so a large image can be panned.
        if (_fit)
        {
            image.Margin = new Thickness(16, 16, 16, 0);
            well.Children.Add(image);
        }
        else
        {
            well.Children.Add(new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = image
            });
        }
        well.Children.Add(Ui.Row(size, 1));
        _content.Child = well;
    }

    private Control Build(DocumentContent document)
    {
        var body = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 24) };

        // A reader notice appears as a warning banner above whatever content follows, and also
        // suppresses the generic message in the default case.
        if (document.Notice is { } problem)
        {
            body.Children.Add(new Border
            {
                Background = Palette.WarningSoft, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8),
                Child = new TextBlock { Text = problem, Foreground = Palette.Warning, FontSize = 12.5, TextWrapping = TextWrapping.Wrap }
            });
        }

        switch (document.Kind)
        {
            case DocumentKind.Text:
            {
                // Monospace reading area, selectable so it can be copied.
                body.Children.Add(new SelectableTextBlock
                {
                    Text = document.Text, FontFamily = Typography.Mono, FontSize = 12.5,
                    Foreground = Palette.TextPrimary, TextWrapping = TextWrapping.Wrap
                });
                break;
            }
            case DocumentKind.Word:
            {
                foreach (var block in document.Blocks)
                {
                    body.Children.Add(BlockControl(block));
                }
                break;
            }
            case DocumentKind.Pdf:
            {
                // Each page becomes its own card headed by its 1-based number, e.g. index 0 of 3
                // pages shows "Page 1 of 3".
                for (var index = 0; index < document.Pages.Count; index++)
                {
                    var page = document.Pages[index];
                    var sheet = new StackPanel { Spacing = 6 };
                    sheet.Children.Add(Kit.Label($"Page {index + 1} of {document.Pages.Count}", 11, Palette.TextMuted, FontWeight.SemiBold));
                    // An empty page still gets a card, with muted placeholder text, so page
                    // numbering stays continuous.
                    sheet.Children.Add(new SelectableTextBlock
                    {
                        Text = page.Length == 0 ? "(no text on this page)" : page, FontSize = 13.5,
                        LineHeight = 21, Foreground = page.Length == 0 ? Palette.TextMuted : Palette.TextPrimary,
                        TextWrapping = TextWrapping.Wrap
                    });
                    body.Children.Add(Kit.Card(sheet));
                }
                break;
            }
            default:
            {
                // Files that are not previewed: be plain about it rather than showing nothing.
                if (document.Notice is null)
                {
                    body.Children.Add(Kit.Label("This file type cannot be shown here.", 13, Palette.TextSecondary));
                }
                break;
            }
        }

        // Cap the line length; a full-bleed line is unreadable on a wide window.
        var page2 = new Border { Padding = new Thickness(24, 18), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Center, Child = body };
        // The whole body scrolls, so long documents are never clipped.
        return new ScrollViewer { Content = page2, Background = Palette.PanelBg };
    }

    private static Control BlockControl(DocumentBlock block)
    {
        // An empty block becomes a 6-pixel spacer, which keeps the document's blank-line gaps.
        if (block.Text.Length == 0)
        {
            return new Border { Height = 6 };
        }
        // Levels 1–3 are headings and anything else is body text, e.g. level 2 gives size 19 and a
        // line height of 28.5.
        var size = block.Level switch { 1 => 24, 2 => 19, 3 => 16, _ => 14 };
        var text = new SelectableTextBlock
        {
            Text = block.Text, FontSize = size, FontWeight = block.Level > 0 || block.Bold ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = Palette.TextPrimary, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.5,
            Margin = new Thickness(0, block.Level > 0 ? 8 : 0, 0, 0)
        };
        if (!block.Bullet)
        {
            return text;
        }
        // A bullet block gets a small dot in an Auto column beside the text; the dot's top margin
        // lowers it to sit beside the first line instead of at the grid's top edge.
        var item = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(8, 0, 0, 0) };
        item.Children.Add(new Border
        {
            Width = 5, Height = 5, CornerRadius = new CornerRadius(3), Background = Palette.TextSecondary,
            Margin = new Thickness(0, 9, 10, 0), VerticalAlignment = VerticalAlignment.Top
        });
        item.Children.Add(Ui.Col(text, 1));
        return item;
    }
}
