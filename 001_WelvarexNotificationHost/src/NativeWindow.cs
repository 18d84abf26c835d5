/*
 * Adjusts Win32 extended window styles and z-order so toast windows stay above other windows
 * without taking keyboard focus. Both methods do nothing off Windows or for a zero handle, and
 * they swallow a missing user32 library or entry point.
 */
using System.Runtime.InteropServices;

using Avalonia;

namespace Welvarex.NotificationHost;

/// <summary>Win32 window plumbing Avalonia does not expose: a topmost window that never steals focus.</summary>
internal static class NativeWindow
{
    /// <summary>
    /// -1 is the Win32 HWND_TOPMOST insert-after value.
    /// </summary>
    private static readonly nint HwndTopmost = new(-1);

    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint hWnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    public static void MakeNonActivating(nint handle)
    {
        if (!OperatingSystem.IsWindows() || handle == nint.Zero) return;
        try
        {
            // Existing extended styles are kept by OR-ing the new bits in: the tool-window bit
            // keeps the window off the taskbar, and the no-activate bit stops clicks from focusing
            // it.
            SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExToolWindow | WsExNoActivate);
            KeepTopmost(handle);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    public static void KeepTopmost(nint handle)
    {
        if (!OperatingSystem.IsWindows() || handle == nint.Zero) return;
        try
        {
            // The zero position and size are ignored because of the no-move and no-size flags, so
            // only the z-order changes.
            SetWindowPos(handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
