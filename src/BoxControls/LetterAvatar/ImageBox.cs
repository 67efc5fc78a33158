using ObroLio.Resources.Helper;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ObroLio.Resources.BoxControls.LetterAvatar;

/// <summary>
/// Image that shows the picture at the address in BoxSource. The picture is kept in the image cache
/// (FileHelper.CacheImagePathFind), so it is downloaded once and the comment and cover views find it
/// there.
/// </summary>
public class ImageBox : Image
{
    public static readonly DependencyProperty BoxSourceProperty = DependencyProperty.Register("BoxSource", typeof(string), typeof(ImageBox), new PropertyMetadata(null, BoxSourcePropertyChanged));

    /// <summary>
    /// 图片地址
    /// </summary>
    public string? BoxSource
    {
        get => GetValue(BoxSourceProperty) as string;
        set => SetValue(BoxSourceProperty, value);
    }

    /// <summary>
    /// 图片地址改变
    /// </summary>
    private static async void BoxSourcePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is ImageBox control && e.NewValue is string url && !string.IsNullOrWhiteSpace(url))
        {
            var path = FileHelper.CacheImagePathFind(url);
            try
            {
                if (!File.Exists(path))
                    await FileHelper.FileDownload(url, path);
                // Only the address still set is shown, when it changed during the download.
                if (control.BoxSource != url)
                    return;
                // OnLoad reads the file at once, so the cache file is not held open.
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                image.EndInit();
                control.Source = image;
            }
            catch
            {
                // A failed download or a file that is no picture leaves the image empty.
            }
        }
    }
}
