using System;
using System.IO;
using System.Text;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ObroLio.Resources.Converter
{
    public class BitmapFrameToBitmapImageConverter : IValueConverter
    {
        /// <summary>
        /// This is the metadata query name for the orientation value, which is read below as a
        /// ushort.
        /// </summary>
        static string _orientationQuery = "System.Photo.Orientation";
        public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (null == value)
                return value;

            BitmapFrame bitmap_frame = (BitmapFrame)value;
            string filePath = bitmap_frame.Decoder.ToString()!.Replace("file:///", string.Empty);

            if (!File.Exists(filePath))
                return bitmap_frame;

            Rotation rotation = 0;

            using (FileStream fileStream = new(filePath, FileMode.Open, FileAccess.Read))
            {
                // DelayCreation with no caching reads only what the metadata needs, and the stream
                // is closed at the end of the using block.
                BitmapMetadata? btmmeta = BitmapFrame.Create(fileStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Metadata as BitmapMetadata;
                if (btmmeta != null && btmmeta.ContainsQuery(_orientationQuery))
                {
                    object? imgOrientation = btmmeta.GetQuery(_orientationQuery);
                    if (imgOrientation != null)
                    {
                        ushort imgOrientationInt = (ushort)imgOrientation;
                        // Only the values 6, 3 and 8 set a rotation, of 90, 180 and 270 degrees.
                        // Any other value leaves the image unrotated.
                        switch (imgOrientationInt)
                        {
                            case 6:
                                rotation = Rotation.Rotate90;
                                break;
                            case 3:
                                rotation = Rotation.Rotate180;
                                break;
                            case 8:
                                rotation = Rotation.Rotate270;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            BitmapImage bitmapImage = new();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri(filePath);
            bitmapImage.Rotation = rotation;
            bitmapImage.EndInit();
            // Freezing makes the image read-only, so other threads and bindings can use it without
            // change tracking.
            bitmapImage.Freeze();

            return bitmapImage;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
