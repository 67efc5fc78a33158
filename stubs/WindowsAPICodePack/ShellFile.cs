// Stand-in for the WindowsAPICodePack Shell package (ShellFile thumbnails). It asks the shell for
// nothing: every thumbnail bitmap throws, as the shell does for a file that has no thumbnail.
using System;
using System.Drawing;

namespace Microsoft.WindowsAPICodePack.Shell;

public enum ShellThumbnailFormatOption
{
    Default,
    ThumbnailOnly
}

public class ShellFile
{
    public ShellThumbnail Thumbnail { get; } = new();

    public static ShellFile FromFilePath(string path) => new();
}

public class ShellThumbnail
{
    public ShellThumbnailFormatOption FormatOption { get; set; }

    public Bitmap MediumBitmap => throw NoThumbnail();
    public Bitmap LargeBitmap => throw NoThumbnail();
    public Bitmap ExtraLargeBitmap => throw NoThumbnail();

    private static InvalidOperationException NoThumbnail() => new("The shell stand-in gives no thumbnail.");
}
