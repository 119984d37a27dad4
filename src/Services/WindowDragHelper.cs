/*
 * Moves a borderless window when the user drags a part of it that stands in for a title bar.
 */
using System.Windows;
using System.Windows.Input;

namespace ScreenAssist.Services;

internal sealed class WindowDragHelper
{
    private readonly Window _window;

    public WindowDragHelper(Window window)
    {
        _window = window;
    }

    /// <summary>
    /// Drags the window for as long as the left button that went down stays pressed; other
    /// buttons are ignored.
    /// </summary>
    public void OnMouseDown(MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            _window.DragMove();
        }
    }
}
