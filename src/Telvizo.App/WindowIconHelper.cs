/*
 * Strips the icon from a WPF window's title bar by changing its native window once the handle
 * exists. RemoveIcon only subscribes to SourceInitialized, so it must be called before the window
 * is shown, as the constructors do right after InitializeComponent. The handler adds the
 * dialog-modal-frame extended style, clears the small and big icons, and forces the frame to be
 * redrawn.
 */
namespace Telvizo.App;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

/// <summary>
///     Removes the icon from a child window's title bar and taskbar entry.
///     Uses WS_EX_DLGMODALFRAME to strip the icon while preserving the close button.
/// </summary>
internal static class WindowIconHelper
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_DLGMODALFRAME = 1;
    private const int SWP_NOSIZE = 1;
    private const int SWP_NOMOVE = 2;
    private const int SWP_NOZORDER = 4;
    private const int SWP_FRAMECHANGED = 32;
    private const uint WM_SETICON = 128u;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    public static void RemoveIcon(Window window)
    {
        // SourceInitialized is raised after the native handle is created and before the window is
        // displayed, so the handle here is valid.
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            var windowStyles = GetWindowLong(hwnd, GWL_EXSTYLE);
            _ = SetWindowLong(hwnd, GWL_EXSTYLE, windowStyles | WS_EX_DLGMODALFRAME);
            // WM_SETICON with wParam 0 sets the small icon and 1 the big icon; a zero lParam
            // removes each one rather than replacing it.
            _ = SendMessage(hwnd, WM_SETICON, IntPtr.Zero, IntPtr.Zero);
            _ = SendMessage(hwnd, WM_SETICON, (IntPtr)1, IntPtr.Zero);
            // Style changes take effect only after the frame is recalculated. SWP_FRAMECHANGED
            // forces that, while the other flags keep size, position and Z-order, so the zero
            // coordinates are ignored.
            _ = SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED);
        };
    }
}
