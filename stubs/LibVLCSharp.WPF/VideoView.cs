// Stand-in for the LibVLCSharp.WPF package: hosts a native child window whose handle is handed to the
// MediaPlayer, so libvlc draws the video into the view. WPF can't draw over a native window, so the
// view's Content is shown in an owned, transparent, borderless window kept over the view.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public static readonly DependencyProperty MediaPlayerProperty =
        DependencyProperty.Register(nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView),
            new PropertyMetadata(null, (d, e) => ((VideoView)d).OnMediaPlayerChanged((MediaPlayer?)e.OldValue)));

    private readonly VideoHost _host;
    private Window? _overlay;

    public VideoView()
    {
        // The native window is the view's only visual child; the content goes to the overlay.
        Template = null;
        _host = new VideoHost(hwnd => { if (MediaPlayer != null) MediaPlayer.Hwnd = hwnd; });
        AddVisualChild(_host);
        Loaded += (_, _) => OpenOverlay();
        Unloaded += (_, _) => _overlay?.Close();
    }

    public MediaPlayer? MediaPlayer
    {
        get => (MediaPlayer?)GetValue(MediaPlayerProperty);
        set => SetValue(MediaPlayerProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _host;

    private void OnMediaPlayerChanged(MediaPlayer? old)
    {
        if (old != null) old.Hwnd = IntPtr.Zero;
        // Before the native window exists the handle is zero; the host hands it over once built.
        if (MediaPlayer != null) MediaPlayer.Hwnd = _host.Handle;
    }

    private void OpenOverlay()
    {
        var owner = Window.GetWindow(this);
        if (_overlay != null || owner == null) return;
        var presenter = new ContentPresenter();
        presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Content)) { Source = this });
        _overlay = new Window
        {
            Owner = owner, Content = presenter, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false
        };
        _overlay.SetBinding(DataContextProperty, new Binding(nameof(DataContext)) { Source = this });
        // The owner closes its owned windows with itself; either way the overlay stops following.
        _overlay.Closed += (_, _) =>
        {
            LayoutUpdated -= Follow;
            owner.LocationChanged -= Follow;
            _overlay = null;
        };
        LayoutUpdated += Follow;
        owner.LocationChanged += Follow;
        Follow(this, EventArgs.Empty);
        _overlay.Show();
    }

    // Puts the overlay exactly over the view, in device-independent units.
    private void Follow(object? sender, EventArgs e)
    {
        if (_overlay == null || PresentationSource.FromVisual(this) is not { CompositionTarget: { } target }) return;
        var topLeft = target.TransformFromDevice.Transform(PointToScreen(new Point()));
        _overlay.Left = topLeft.X;
        _overlay.Top = topLeft.Y;
        _overlay.Width = ActualWidth;
        _overlay.Height = ActualHeight;
    }

    private sealed class VideoHost(Action<IntPtr> built) : HwndHost
    {
        private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000, WsClipSiblings = 0x04000000;

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            var hwnd = CreateWindowEx(0, "static", string.Empty, WsChild | WsVisible | WsClipChildren | WsClipSiblings,
                0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            built(hwnd);
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
