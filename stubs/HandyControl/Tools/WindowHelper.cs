// Stand-in for HandyControl.Tools.WindowHelper (not the real library): brings a window to the front.
using System.Windows;

namespace HandyControl.Tools;

public static class WindowHelper
{
    public static void SetWindowToForeground(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        if (window.Visibility != Visibility.Visible) window.Show();
        window.Activate();
        // Toggling Topmost lifts the window above the others without leaving it pinned there.
        bool topmost = window.Topmost;
        window.Topmost = true;
        window.Topmost = topmost;
        window.Focus();
    }
}
