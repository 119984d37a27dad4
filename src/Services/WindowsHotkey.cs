/*
 * Hotkey modifier flags and the screen positions where the window can be placed.
 */
using System;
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
