/*
 * Computes where toast windows go on a monitor: window size from card size, the target screen,
 * each stack slot's position, how many toasts fit, and the slide-in offset. Logical card sizes are
 * multiplied by the monitor scale and rounded to physical pixels.
 */
using Welvarex.Notifications.Contracts;

namespace Welvarex.NotificationHost;

/// <summary>A rectangle in physical pixels.</summary>
internal readonly record struct PixelBox(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
}

/// <summary>A monitor's work area and scale, in physical pixels.</summary>
internal sealed record ScreenArea(PixelBox WorkArea, double Scale, bool IsPrimary);

/// <summary>Slot and monitor arithmetic, kept separate from Avalonia so it is unit-testable.
/// All coordinates are physical pixels; card geometry is logical and converted with the scale.</summary>
internal static class ToastLayout
{
    public const double CardWidth = 380;
    public const double ShadowMargin = 14;
    public const double CompactCardHeight = 76;
    public const double ExpandedCardHeight = 156;
    public const double CardGap = 8;

    /// <summary>Visible card height for a mode, in logical pixels.</summary>
    public static double CardHeight(ToastMode mode) =>
        mode is ToastMode.Compact ? CompactCardHeight : ExpandedCardHeight;

    /// <summary>Window bounds in logical pixels: the card plus room for its drop shadow.</summary>
    public static (double Width, double Height) WindowSize(ToastMode mode) =>
        ((CardWidth + 2 * ShadowMargin), CardHeight(mode) + 2 * ShadowMargin);

    /// <summary>Window bounds in physical pixels for a monitor scale.</summary>
    public static (int Width, int Height) WindowPixels(ToastMode mode, double scale)
    {
        (double width, double height) = WindowSize(mode);
        // Example: compact mode is 408 by 104 logical pixels, which at scale 1.5 becomes 612 by
        // 156.
        return ((int)Math.Round(width * scale), (int)Math.Round(height * scale));
    }

    /// <summary>The monitor a toast opens on. Monitor "-1" is the primary display; an index that no
    /// longer exists (a display was unplugged) falls back to the primary rather than vanishing.</summary>
    public static ScreenArea PickScreen(IReadOnlyList<ScreenArea> screens, int monitorIndex)
    {
        // With no screens reported, a fixed primary area at scale 1 is used so layout still has a
        // target.
        if (screens.Count == 0) return new ScreenArea(new PixelBox(0, 0, 1920, 1040), 1, true);
        if (monitorIndex >= 0 && monitorIndex < screens.Count) return screens[monitorIndex];
        // Negative or out-of-range indexes go to the first screen marked primary, or to the first
        // screen if none is marked.
        return screens.FirstOrDefault(s => s.IsPrimary) ?? screens[0];
    }

    /// <summary>Top-left corner of the slot'th toast on a screen. Slot 0 sits at the chosen corner's
    /// outer edge; higher slots step toward the opposite edge so the stack never overlaps.</summary>
    public static (int X, int Y) SlotPosition(ToastCorner corner, ToastMode mode, ScreenArea screen, int slot)
    {
        (int windowWidth, int windowHeight) = WindowPixels(mode, screen.Scale);
        // Example: bottom-right, compact, scale 1.5, work area at 0,0 sized 1920x1040: stride is
        // round(84*1.5)=126 and x is 1920-612=1308. Slot 0 gets y 1040-156=884, and slot 1 gets y
        // 758.
        int stride = (int)Math.Round((CardHeight(mode) + CardGap) * screen.Scale);
        PixelBox area = screen.WorkArea;

        int x = IsRight(corner) ? area.Right - windowWidth : area.X;
        // Bottom corners stack upward by subtracting strides; top corners stack downward by adding
        // them.
        int y = IsBottom(corner) ? area.Bottom - windowHeight - slot * stride : area.Y + slot * stride;
        return (x, y);
    }

    /// <summary>How many toasts of this mode fit on a screen before they would run off the opposite edge.</summary>
    public static int FitCount(ToastMode mode, ScreenArea screen)
    {
        int windowHeight = WindowPixels(mode, screen.Scale).Height;
        // Stride is at least 1, so a zero or tiny scale cannot cause a division by zero.
        int stride = Math.Max(1, (int)Math.Round((CardHeight(mode) + CardGap) * screen.Scale));
        // In the same example, (1040-156)/126 is 7 by integer division, and adding slot 0 gives 8.
        // At least one toast is always allowed, even when the window is taller than the area.
        return Math.Max(1, (screen.WorkArea.Height - windowHeight) / stride + 1);
    }

    /// <summary>Which slot the index'th toast (oldest first) occupies in a stack of count toasts.
    /// When the stack grows away from the chosen corner, the newest toast keeps slot 0 at the corner
    /// and older toasts shift along, so a new message never appears far from where the user expects.</summary>
    public static int SlotOf(int index, int count, bool newestNearCorner) => newestNearCorner ? count - 1 - index : index;

    /// <summary>Horizontal distance a toast slides from, signed toward the screen edge it nudges in from.</summary>
    public static int SlideDistance(ToastCorner corner, ToastMode mode, double scale)
    {
        int direction = IsRight(corner) ? 1 : -1;
        // Example: a compact window width of 408 at scale 1.5 gives round(428.4)=428, positive for
        // right corners and negative for left ones.
        return direction * (int)Math.Round(WindowSize(mode).Width * 0.7 * scale);
    }

    public static bool IsRight(ToastCorner corner) => corner is ToastCorner.TopRight or ToastCorner.BottomRight;
    public static bool IsBottom(ToastCorner corner) => corner is ToastCorner.BottomLeft or ToastCorner.BottomRight;
}
