// Stand-in for the WindowsAPICodePack Shell package (ShellFile thumbnails). Each thumbnail bitmap is
// asked of the shell (IShellItemImageFactory) at its size; where the shell has none, the getter throws.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsAPICodePack.Shell;

/// <summary>
/// Only Default and ThumbnailOnly exist here; the library's enum also has IconOnly.
/// </summary>
public enum ShellThumbnailFormatOption
{
    Default,
    ThumbnailOnly
}

public class ShellFile
{
    private ShellFile(string path) => Thumbnail = new ShellThumbnail(path);

    public ShellThumbnail Thumbnail { get; }

    public static ShellFile FromFilePath(string path) => new(path);
}

public class ShellThumbnail
{
    private const int SiigbfResizeToFit = 0x00, SiigbfThumbnailOnly = 0x08;

    private readonly string _path;

    internal ShellThumbnail(string path) => _path = path;

    public ShellThumbnailFormatOption FormatOption { get; set; }

    public Bitmap MediumBitmap => GetBitmap(96);
    public Bitmap LargeBitmap => GetBitmap(256);
    public Bitmap ExtraLargeBitmap => GetBitmap(1024);

    private Bitmap GetBitmap(int size)
    {
        SHCreateItemFromParsingName(_path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var factory);
        factory.GetImage(new Size(size, size),
            FormatOption == ShellThumbnailFormatOption.ThumbnailOnly ? SiigbfThumbnailOnly : SiigbfResizeToFit, out var hbitmap);
        try
        {
            return Image.FromHbitmap(hbitmap);
        }
        finally
        {
            DeleteObject(hbitmap);
        }
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        void GetImage(Size size, int flags, out IntPtr phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr handle);
}
