/*
 * Turns an Avalonia control into a click-or-drag target by wiring pointer handlers that share the
 * captured locals. Press records the start point in the coordinates of space, move switches to
 * drag mode past the threshold, and release reports a drop or a click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Welvarex.Desktop.Views.Productivity;

internal static class Drag
{
    /// <summary>
    /// Checked per axis, so moving 5 right and 5 down stays a click, while 7 right alone starts a
    /// drag.
    /// </summary>
    private const double DragThreshold = 6;

    // 通用鼠标拖动手势：按下后移动超过阈值即进入拖动,松开时把起止坐标交给调用方;
    // 未发生拖动则视为单击。进入拖动时调低不透明度以示拖动中。
    public static void Attach(Control control, Visual space, Action onClick,
                              Action<Point, Point> onDrop, Action<Point>? onMove = null)
    {
        var start = default(Point);
        var pressed = false;
        var moved = false;

        control.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed) return;
            pressed = true;
            moved = false;
            start = e.GetPosition(space);
            // Capture keeps move and release events arriving here even after the pointer leaves
            // the control.
            e.Pointer.Capture(control);
            e.Handled = true;
        };

        control.PointerMoved += (_, e) =>
        {
            if (!pressed) return;
            var p = e.GetPosition(space);
            if (!moved && (Math.Abs(p.X - start.X) > DragThreshold || Math.Abs(p.Y - start.Y) > DragThreshold))
            {
                moved = true;
                control.Opacity = 0.55;
            }
            if (moved) onMove?.Invoke(p);
        };

        control.PointerReleased += (_, e) =>
        {
            if (!pressed) return;
            pressed = false;
            e.Pointer.Capture(null);
            control.Opacity = 1;
            if (moved) onDrop(start, e.GetPosition(space));
            else onClick();
        };

        // Resetting pressed means the next release returns early, so neither onClick nor onDrop
        // runs.
        control.PointerCaptureLost += (_, _) => { pressed = false; control.Opacity = 1; };
    }
}
