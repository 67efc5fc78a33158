// Stand-in for HandyControl's GifImage (not the real library): shows the first frame of the image at Uri.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace HandyControl.Controls;

public class GifImage : Image
{
    public static readonly DependencyProperty UriProperty = DependencyProperty.Register(
        nameof(Uri), typeof(Uri), typeof(GifImage), new PropertyMetadata(null, OnUriChanged));

    public Uri? Uri
    {
        get => (Uri?)GetValue(UriProperty);
        set => SetValue(UriProperty, value);
    }

    private static void OnUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var image = (GifImage)d;
        image.Source = null;
        if (e.NewValue is not Uri uri) return;
        try
        {
            // A relative address points into the application's resources.
            if (!uri.IsAbsoluteUri) uri = new Uri("pack://application:,,,/" + uri.OriginalString.TrimStart('/'));
            image.Source = new BitmapImage(uri);
        }
        catch (Exception ex) when (ex is IOException or FormatException or NotSupportedException or ArgumentException)
        {
        }
    }
}
