using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Welvarex.Desktop.Controls;

/// <summary>
/// One line-art glyph per <see cref="IconKind"/>, drawn from path data on a 24×24 grid and scaled
/// to <see cref="Size"/>. Without a <see cref="Brush"/> it takes the inherited text foreground, so
/// a button's state styles recolour it; <see cref="Filled"/> fills the outline (a solid star or
/// flag).
/// </summary>
public sealed class Icon : Control
{
    public static readonly StyledProperty<IconKind> KindProperty = AvaloniaProperty.Register<Icon, IconKind>(nameof(Kind));
    public static readonly StyledProperty<double> SizeProperty = AvaloniaProperty.Register<Icon, double>(nameof(Size), 16);
    public static readonly StyledProperty<IBrush?> BrushProperty = AvaloniaProperty.Register<Icon, IBrush?>(nameof(Brush));
    public static readonly StyledProperty<bool> FilledProperty = AvaloniaProperty.Register<Icon, bool>(nameof(Filled));

    private static readonly Dictionary<IconKind, Geometry> Cache = new();

    static Icon()
    {
        AffectsRender<Icon>(KindProperty, BrushProperty, FilledProperty, SizeProperty, TextElement.ForegroundProperty);
        AffectsMeasure<Icon>(SizeProperty);
    }

    public Icon()
    {
    }

    public Icon(IconKind kind, double size)
    {
        Kind = kind;
        Size = size;
    }

    public IconKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public IBrush? Brush { get => GetValue(BrushProperty); set => SetValue(BrushProperty, value); }
    public bool Filled { get => GetValue(FilledProperty); set => SetValue(FilledProperty, value); }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        if (Kind == IconKind.None || Size <= 0) return;
        var brush = Brush ?? GetValue(TextElement.ForegroundProperty) ?? Brushes.Gray;
        var geometry = GeometryOf(Kind);
        var scale = Size / 24;
        // The stroke is 1.75 grid units, but never thinner than one device pixel at small sizes.
        var pen = new Pen(brush, Math.Max(1.75, 1 / scale), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
        {
            context.DrawGeometry(Filled || Kind == IconKind.Dot ? brush : null, pen, geometry);
        }
    }

    private static Geometry GeometryOf(IconKind kind)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue(kind, out var geometry))
            {
                geometry = StreamGeometry.Parse(PathOf(kind));
                Cache[kind] = geometry;
            }

            return geometry;
        }
    }

    /// <summary>A full circle as two arcs.</summary>
    private static string Circle(double x, double y, double r) => string.Create(CultureInfo.InvariantCulture,
        $"M{x - r} {y}A{r} {r} 0 1 0 {x + r} {y}A{r} {r} 0 1 0 {x - r} {y}Z ");

    private const string Envelope = "M3 5h18v14H3z M3 6l9 7 9-7";
    private const string Box = "M3 4h18v16H3z ";
    private const string CalendarFrame = "M3 5h18v16H3z M3 10h18 M8 3v4 M16 3v4 ";
    private const string TrashCan = "M3 6h18 M8 6V3h8v3 M5 6l1 15h12l1-15 M10 10v7 M14 10v7";
    private const string PaperclipPath = "M20 11l-8.5 8.5a5 5 0 0 1-7-7L13 4a3.5 3.5 0 0 1 5 5l-8.5 8.5a2 2 0 0 1-3-3L14 7";

    /// <summary>Path data on a 24×24 grid for every kind; synonyms share one drawing.</summary>
    private static string PathOf(IconKind kind) => kind switch
    {
        IconKind.Mail => Envelope,
        IconKind.Inbox => "M3 13h5l1.5 3h5l1.5-3h5 M3 13v7h18v-7 M3 13l3-8h12l3 8",
        IconKind.Sent => "M22 2L11 13 M22 2l-7 20-4-9-9-4z",
        IconKind.Drafts => "M13 3H5v18h14v-8 M17 3l4 4-9 9H8v-4z",
        IconKind.Archive => "M3 4h18v4H3z M5 8v12h14V8 M10 12h4",
        IconKind.Spam => "M8 2h8l6 6v8l-6 6H8l-6-6V8z M12 7v6 M12 16.5v.5",
        IconKind.Trash or IconKind.Delete => TrashCan,
        IconKind.Folder => "M3 5h6l2 2h10v12H3z",
        IconKind.Contacts => "M5 3h14v18H5z " + Circle(12, 10, 3) + "M8 17a4 4 0 0 1 8 0",
        IconKind.Calendar => CalendarFrame,
        IconKind.Tasks => "M4 4h16v16H4z M8 12l3 3 5-6",
        IconKind.Search => Circle(11, 11, 7) + "M16 16l5 5",
        IconKind.Settings => Circle(12, 12, 3) + Circle(12, 12, 7) + "M12 2v3 M12 19v3 M2 12h3 M19 12h3 M4.9 4.9L7 7 M17 17l2.1 2.1 M4.9 19.1L7 17 M17 7l2.1-2.1",
        IconKind.Help => Circle(12, 12, 9) + "M9.5 9.5a2.5 2.5 0 1 1 3.5 2.3c-.7.3-1 .9-1 1.7v.5 M12 17v.5",
        IconKind.Account => Circle(12, 8, 4) + "M4 21a8 8 0 0 1 16 0",
        IconKind.Profile => Circle(12, 12, 9) + Circle(12, 10, 3) + "M6.5 18.5a6 6 0 0 1 11 0",
        IconKind.Sync => "M20 12a8 8 0 0 1-14 5.3 M4 12a8 8 0 0 1 14-5.3 M18 3v4h-4 M6 21v-4h4",
        IconKind.Compose => "M12 4H4v16h16v-8 M18 2l4 4-10 10H8v-4z",
        IconKind.Undo => "M9 14L4 9l5-5 M4 9h11a5 5 0 0 1 0 10h-3",
        IconKind.Redo => "M15 14l5-5-5-5 M20 9H9a5 5 0 0 0 0 10h3",
        IconKind.Reply => "M9 17l-5-5 5-5 M4 12h11a5 5 0 0 1 5 5v2",
        IconKind.ReplyAll => "M7 17l-5-5 5-5 M12 17l-5-5 5-5 M7 12h8a5 5 0 0 1 5 5v2",
        IconKind.Forward => "M15 17l5-5-5-5 M20 12H9a5 5 0 0 0-5 5v2",
        IconKind.MarkRead => "M3 9l9-6 9 6v11H3z M3 9l9 6 9-6",
        IconKind.Star => "M12 2l3.1 6.3 6.9 1-5 4.9 1.2 6.8-6.2-3.2-6.2 3.2 1.2-6.8-5-4.9 6.9-1z",
        IconKind.Move => "M3 5h6l2 2h10v12H3z M9 13h7 M13 10l3 3-3 3",
        IconKind.More => Circle(5, 12, 1) + Circle(12, 12, 1) + Circle(19, 12, 1),
        IconKind.Filter => "M3 4h18l-7 8v6l-4 2v-8z",
        IconKind.Sort => "M3 6h18 M6 12h12 M10 18h4",
        IconKind.Attach or IconKind.Paperclip or IconKind.Attachment => PaperclipPath,
        IconKind.ChevronRight => "M9 6l6 6-6 6",
        IconKind.ChevronDown => "M6 9l6 6 6-6",
        IconKind.ChevronUp => "M6 15l6-6 6 6",
        IconKind.Close => "M6 6l12 12 M18 6L6 18",
        IconKind.Plus => "M12 5v14 M5 12h14",
        IconKind.Check => "M5 12l5 5L20 7",
        IconKind.Terminal => Box + "M7 9l3 3-3 3 M12 15h5",
        IconKind.Sparkles => "M10 3l1.8 5.2L17 10l-5.2 1.8L10 17l-1.8-5.2L3 10l5.2-1.8z M18 14l.9 2.1 2.1.9-2.1.9-.9 2.1-.9-2.1-2.1-.9 2.1-.9z",
        IconKind.Sun => Circle(12, 12, 4) + "M12 1v3 M12 20v3 M1 12h3 M20 12h3 M4.2 4.2l2.1 2.1 M17.7 17.7l2.1 2.1 M4.2 19.8l2.1-2.1 M17.7 6.3l2.1-2.1",
        IconKind.Moon => "M21 12.8A9 9 0 1 1 11.2 3a7 7 0 0 0 9.8 9.8z",
        IconKind.Image => Box + Circle(8.5, 9.5, 1.5) + "M21 15l-5-5L5 20",
        IconKind.Link => "M10 14a5 5 0 0 0 7 0l3-3a5 5 0 0 0-7-7l-1 1 M14 10a5 5 0 0 0-7 0l-3 3a5 5 0 0 0 7 7l1-1",
        IconKind.Bold => "M6 4h7a4 4 0 0 1 0 8H6z M6 12h8a4 4 0 0 1 0 8H6z",
        IconKind.Italic => "M19 4h-9 M14 20H5 M15 4L9 20",
        IconKind.Underline => "M6 3v7a6 6 0 0 0 12 0V3 M4 21h16",
        IconKind.List => "M9 6h12 M9 12h12 M9 18h12 " + Circle(4, 6, .8) + Circle(4, 12, .8) + Circle(4, 18, .8),
        IconKind.Quote => "M3 11h6v7H3z M3 11c0-4 2-6 5-7 M14 11h6v7h-6z M14 11c0-4 2-6 5-7",
        IconKind.Bell => "M6 9a6 6 0 0 1 12 0v5l2 3H4l2-3z M10 21h4",
        IconKind.Download => "M12 3v12 M7 10l5 5 5-5 M4 21h16",
        IconKind.Open => "M14 3h7v7 M21 3l-9 9 M18 14v7H3V6h7",
        IconKind.Eye => "M2 12Q12 0 22 12Q12 24 2 12z " + Circle(12, 12, 3),
        IconKind.EyeOff => "M2 12Q12 0 22 12Q12 24 2 12z " + Circle(12, 12, 3) + "M3 3l18 18",
        IconKind.Warning => "M12 3l10 18H2z M12 10v5 M12 18v.5",
        IconKind.ErrorCircle => Circle(12, 12, 9) + "M9 9l6 6 M15 9l-6 6",
        IconKind.Info => Circle(12, 12, 9) + "M12 11v6 M12 7.5v.5",
        IconKind.SuccessCircle => Circle(12, 12, 9) + "M8 12l3 3 5-6",
        IconKind.Lock => "M5 11h14v10H5z M8 11V7a4 4 0 0 1 8 0v4",
        IconKind.SidebarLeft => Box + "M9 4v16",
        IconKind.SidebarRight => Box + "M15 4v16",
        IconKind.PanelBottom => Box + "M3 15h18",
        IconKind.Layout => Box + "M3 9h18 M9 9v11",
        IconKind.Wifi => "M2 8.5a15 15 0 0 1 20 0 M5 12a10 10 0 0 1 14 0 M8.5 15.5a5 5 0 0 1 7 0 " + Circle(12, 19, .8),
        IconKind.Dot => Circle(12, 12, 4),
        IconKind.File => "M14 3H5v18h14V8z M14 3v5h5",
        IconKind.Command => "M9 9V6a3 3 0 1 0-3 3h12a3 3 0 1 0-3-3v12a3 3 0 1 0 3-3H6a3 3 0 1 0 3 3z",
        IconKind.Send => "M3 20l18-8L3 4l3 8z M6 12h15",
        IconKind.Save => "M5 3h11l4 4v14H5z M8 3v5h7V3 M8 21v-7h8v7",
        IconKind.Edit => "M16 3l5 5L8 21H3v-5z M14 5l5 5",
        IconKind.Bolt => "M13 2L4 14h7l-1 8 9-12h-7z",
        IconKind.Minimize => "M5 12h14",
        IconKind.Maximize => "M5 5h14v14H5z",
        IconKind.Restore => "M8 8h11v11H8z M5 16V5h11",
        IconKind.ArrowLeft => "M19 12H5 M11 6l-6 6 6 6",
        IconKind.ArrowRight => "M5 12h14 M13 6l6 6-6 6",
        IconKind.Server => "M3 4h18v7H3z M3 13h18v7H3z " + Circle(7, 7.5, .8) + Circle(7, 16.5, .8),
        IconKind.Clock => Circle(12, 12, 9) + "M12 7v5l3 2",
        IconKind.Flag => "M5 4h13l-3 4.5 3 4.5H5z M5 21V4",
        IconKind.Board => Box + "M9 4v16 M15 4v16",
        IconKind.Code => "M8 7l-5 5 5 5 M16 7l5 5-5 5",
        IconKind.Heading => "M6 4v16 M18 4v16 M6 12h12",
        IconKind.ListNumbers => "M10 6h11 M10 12h11 M10 18h11 M4 4h1v5 M3 9h3 M3 14.5a1.5 1.5 0 0 1 3 0c0 1.5-3 2.5-3 4.5h3",
        IconKind.Checklist => "M11 6h10 M11 12h10 M11 18h10 M3 6l2 2 3-4 M3 12l2 2 3-4 M3 18l2 2 3-4",
        IconKind.AlignLeft => "M3 6h18 M3 10h12 M3 14h18 M3 18h12",
        IconKind.AlignCenter => "M3 6h18 M6 10h12 M3 14h18 M6 18h12",
        IconKind.AlignRight => "M3 6h18 M9 10h12 M3 14h18 M9 18h12",
        IconKind.Phone => "M7 2h10v20H7z M11 18h2",
        IconKind.Globe => Circle(12, 12, 9) + "M3 12h18 M12 3a14 14 0 0 1 0 18 M12 3a14 14 0 0 0 0 18",
        IconKind.Gift => "M3 8h18v4H3z M5 12v9h14v-9 M12 8v13 M12 8L8.5 4.5 M12 8l3.5-3.5",
        IconKind.Building => "M4 21V3h11v18 M15 9h5v12 M2 21h20 M8 7h3 M8 11h3 M8 15h3",
        IconKind.MapPin => "M12 22C8 17 5 13.5 5 10a7 7 0 0 1 14 0c0 3.5-3 7-7 12z " + Circle(12, 10, 2.5),
        IconKind.Copy => "M8 8h13v13H8z M16 8V3H3v13h5",
        IconKind.Repeat => "M17 2l4 4-4 4 M3 11V9a3 3 0 0 1 3-3h15 M7 22l-4-4 4-4 M21 13v2a3 3 0 0 1-3 3H3",
        IconKind.Tag => "M3 3h8l10 10-8 8L3 11z " + Circle(7.5, 7.5, 1.2),
        IconKind.Inbox2 => "M3 13h5l1.5 3h5l1.5-3h5v7H3z M12 3v9 M8 8l4 4 4-4",
        IconKind.Today => CalendarFrame + "M10 13h4v4h-4z",
        IconKind.Stack => "M12 3l9 5-9 5-9-5z M3 12l9 5 9-5 M3 16l9 5 9-5",
        _ => string.Empty,
    };
}
