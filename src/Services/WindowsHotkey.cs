/*
 * Hotkey modifier flags, the manager that registers system-wide hotkeys on a window, and the
 * screen positions where the window can be placed.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace ScreenAssist.Services;

/// <summary>
/// Values combine bitwise: Control | Shift is 0x0006.
/// </summary>
[Flags]
internal enum GlobalHotkeyModifiers : uint
{
    None    = 0,
    Alt     = 0x0001,
    Control = 0x0002,
    Shift   = 0x0004,
    Win     = 0x0008,
}

/// <summary>
/// Registers hotkeys on a window's handle, so it is created once the window's source is
/// initialized, and runs each hotkey's action on the window's thread when Windows posts WM_HOTKEY.
/// Dispose gives every registered hotkey back to the system.
/// </summary>
internal sealed class GlobalHotkeyManager : IDisposable
{
    private const int WmHotkey = 0x0312;
    private readonly IntPtr _handle;
    private readonly Dictionary<int, Action> _actions = new();
    private int _nextId = 1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public GlobalHotkeyManager(Window window)
    {
        _handle = new WindowInteropHelper(window).Handle;
        HwndSource.FromHwnd(_handle).AddHook(WndProc);
    }

    /// <summary>
    /// Throws a Win32Exception when Windows refuses the combination, for example because another
    /// program already holds it.
    /// </summary>
    public void Register(Key key, GlobalHotkeyModifiers modifiers, Action action)
    {
        var id = _nextId++;
        if (!RegisterHotKey(_handle, id, (uint)modifiers, (uint)KeyInterop.VirtualKeyFromKey(key)))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        _actions[id] = action;
    }

    /// <summary>WM_HOTKEY carries the id given at registration in wParam.</summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            action();
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// The hook stays on the window, but with no actions left it handles nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var id in _actions.Keys)
        {
            UnregisterHotKey(_handle, id);
        }
        _actions.Clear();
    }
}

internal enum WindowCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    TopCenter,
    BottomCenter,
    LeftCenter,
    RightCenter,
    Center
}
