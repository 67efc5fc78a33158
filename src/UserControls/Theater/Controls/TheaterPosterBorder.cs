/*
 * Clips a border's content to a rounded rectangle matching its current size. The clip is rebuilt
 * whenever the size or CornerRadius changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterPosterBorder : Border
    {
        public TheaterPosterBorder()
        {
            // Device-pixel snapping and layout rounding keep the border and clip edges on whole
            // pixels.
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            SizeChanged += (_, _) => UpdateClip();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Size changes reach UpdateClip both from here and from the SizeChanged handler set in
            // the constructor.
            if (e.Property == CornerRadiusProperty ||
                e.Property == ActualWidthProperty ||
                e.Property == ActualHeightProperty)
            {
                UpdateClip();
            }
        }

        private void UpdateClip()
        {
            // Before the first layout, or at zero size, there is nothing to clip.
            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                Clip = null;
                return;
            }

            // Only the top-left radius is read, and it is applied to all four corners:
            // CornerRadius 12,0,0,0 rounds every corner by 12.
            double radius = CornerRadius.TopLeft;
            if (radius <= 0)
            {
                // With no positive radius the clip is removed, so content may draw past the edges.
                Clip = null;
                return;
            }

            Clip = new RectangleGeometry(
                new Rect(0, 0, ActualWidth, ActualHeight),
                radius,
                radius);
        }
    }
}
