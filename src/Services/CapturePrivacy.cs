/*
 * Keeps a window out of screenshots, recordings and screen sharing, or lets it back in, by setting
 * the window's display affinity. Windows needs the window's handle for that, so a call made before
 * the handle exists does nothing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ScreenAssist.Services;

internal static class CapturePrivacy
{
    private const uint WdaNone = 0x00;
    private const uint WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

    public static void SetExcluded(Window window, bool excluded)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        SetWindowDisplayAffinity(hwnd, excluded ? WdaExcludeFromCapture : WdaNone);
    }
}
