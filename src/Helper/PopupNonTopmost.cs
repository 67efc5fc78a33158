/*
 * Attached property that, once set on a WPF Popup, strips the topmost flag from the popup's native
 * window after it opens. It keeps that flag off by rewriting WM_WINDOWPOSCHANGING requests that
 * would reinsert the window at HWND_TOPMOST. Apply runs deferred from Opened, installs one hook
 * per popup and stores it so that Closed or disabling can remove it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ObroLio.Resources.Helper;

/// <summary>
/// 将 <see cref="System.Windows.Controls.Primitives.Popup"/> 降出 HWND_TOPMOST 层级，
/// 避免弹窗压过其它窗口；弹窗所属窗口自身为 Topmost 时跳过降层。
/// </summary>
public static class PopupNonTopmost
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(PopupNonTopmost),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    /// <summary>
    /// Holds the hook installed on the popup's HwndSource; its presence marks the popup as hooked,
    /// so Apply adds at most one and Unhook knows what to remove.
    /// </summary>
    private static readonly DependencyProperty HookProperty =
        DependencyProperty.RegisterAttached(
            "Hook",
            typeof(HwndSourceHook),
            typeof(PopupNonTopmost),
            new PropertyMetadata(null));

    // User32.HWND_TOPMOST = -1, HWND_TOP = 0（与 WPF 强制 WS_EX_TOPMOST 的插入顺序对抗）
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private static readonly IntPtr HWND_TOP = new(0);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only Popup instances react; setting the property on other elements has no effect.
        if (d is not Popup popup) return;

        if ((bool)e.NewValue)
        {
            popup.Opened += Popup_Opened;
            popup.Closed += Popup_Closed;
        }
        else
        {
            popup.Opened -= Popup_Opened;
            popup.Closed -= Popup_Closed;
            Unhook(popup);
        }
    }

    private static void Popup_Opened(object? sender, EventArgs e)
    {
        if (sender is not Popup popup) return;

        // 延后执行：WPF 在弹窗打开阶段会反复 SetWindowPos(HWND_TOPMOST)，同步降层会被覆盖
        popup.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => Apply(popup)));
    }

    private static void Popup_Closed(object? sender, EventArgs e)
    {
        if (sender is Popup popup)
            Unhook(popup);
    }

    private static void Apply(Popup popup)
    {
        // The deferred call can run after the popup has closed again, so a closed popup or one
        // without content is skipped.
        if (!popup.IsOpen || popup.Child == null)
            return;

        var source = System.Windows.PresentationSource.FromVisual(popup.Child) as HwndSource;
        if (source == null)
            return;

        // 所属窗口若自身 Topmost，不降层
        var owner = Window.GetWindow(popup.PlacementTarget ?? popup)
            ?? FindOwnerWindow(popup);
        // A topmost owner keeps the popup topmost too, and a hook from an earlier opening is
        // removed so it stops rewriting positions.
        if (owner?.Topmost == true)
        {
            Unhook(popup);
            return;
        }

        User32Class.ClearWindowTopMost(source.Handle);
        User32Class.BringWindowToTopOfZOrder(source.Handle);

        // Reopening keeps the existing hook rather than stacking a second one.
        if (popup.GetValue(HookProperty) is HwndSourceHook)
            return;

        HwndSourceHook hook = (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (msg != 0x0046 /* WM_WINDOWPOSCHANGING */)
                return IntPtr.Zero;

            var o = Window.GetWindow(popup.PlacementTarget ?? popup)
                ?? FindOwnerWindow(popup);
            if (o?.Topmost == true)
                return IntPtr.Zero;

            var wp = Marshal.PtrToStructure<WINDOWPOS>(lParam);
            // Only a move to the topmost band is rewritten to HWND_TOP, which keeps the popup
            // above normal windows without making it topmost; other positions pass through
            // unchanged.
            if (wp.hwndInsertAfter == HWND_TOPMOST)
            {
                wp.hwndInsertAfter = HWND_TOP;
                Marshal.StructureToPtr(wp, lParam, false);
            }

            return IntPtr.Zero;
        };

        source.AddHook(hook);
        popup.SetValue(HookProperty, hook);
    }

    private static void Unhook(Popup popup)
    {
        if (popup.GetValue(HookProperty) is not HwndSourceHook hook)
            return;

        if (popup.Child != null)
        {
            var source = System.Windows.PresentationSource.FromVisual(popup.Child) as HwndSource;
            source?.RemoveHook(hook);
        }

        popup.ClearValue(HookProperty);
    }

    /// <summary>
    /// Walks logical parents, falls back to the visual parent when a node has none, and returns the
    /// application's main window if no Window is found.
    /// </summary>
    private static Window? FindOwnerWindow(DependencyObject start)
    {
        var node = start;
        while (node != null)
        {
            if (node is Window w)
                return w;

            var parent = LogicalTreeHelper.GetParent(node);
            if (parent == null && node is System.Windows.Media.Visual v)
                parent = System.Windows.Media.VisualTreeHelper.GetParent(v);

            node = parent;
        }

        return System.Windows.Application.Current?.MainWindow;
    }

    /// <summary>
    /// Field order mirrors the Win32 WINDOWPOS layout so the structure can be read from and written
    /// back to lParam.
    /// </summary>
    private struct WINDOWPOS
    {
        public IntPtr hwnd;
        public IntPtr hwndInsertAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public int flags;
    }
}
