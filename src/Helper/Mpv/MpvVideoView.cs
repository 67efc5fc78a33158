using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ObroLio.Resources.Helper.Mpv;

/// <summary>
/// Native child window hosted in WPF; its handle is handed to mpv as <c>wid</c>, so mpv renders into it.
/// </summary>
public class MpvVideoView : HwndHost
{
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int WsClipChildren = 0x02000000;
    private const int WsClipSiblings = 0x04000000;
    private const int SwHide = 0;

    public IntPtr Hwnd { get; private set; }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        Hwnd = CreateWindowEx(0, "static", string.Empty, WsChild | WsVisible | WsClipChildren | WsClipSiblings,
            0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        return new HandleRef(this, Hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        DestroyWindow(hwnd.Handle);
        Hwnd = IntPtr.Zero;
    }

    /// <summary>
    /// Hides the child window before the player is torn down; the window itself goes with its host.
    /// </summary>
    public void Shutdown()
    {
        if (Hwnd != IntPtr.Zero)
            ShowWindow(Hwnd, SwHide);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hwnd, int cmdShow);
}
