/*
 * Wraps episode items in equal-width columns whose count comes from TheaterMacEpisodeLayout.
 * ItemWidth is reset on every measure and arrange pass, so the cells track the panel's current
 * width.
 */
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterEpisodeWrapPanel : WrapPanel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double width = availableSize.Width;
            if (width <= 0 || double.IsNaN(width) || double.IsPositiveInfinity(width))
            {
                // Unbounded, NaN or non-positive offers fall back to the last rendered width, or
                // to 1080 before the first render.
                width = ActualWidth > 0 ? ActualWidth : 1080;
            }

            int columns = TheaterMacEpisodeLayout.CalculateColumnCount(width);
            ItemWidth = width / columns;
            // NaN lets each row take the height of its tallest item instead of a fixed height.
            ItemHeight = double.NaN;

            double height = availableSize.Height;
            if (double.IsNaN(height))
            {
                height = double.PositiveInfinity;
            }

            return base.MeasureOverride(new Size(width, height));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double width = finalSize.Width;
            if (width <= 0 || double.IsNaN(width) || double.IsPositiveInfinity(width))
            {
                width = ActualWidth > 0 ? ActualWidth : 1080;
            }

            int columns = TheaterMacEpisodeLayout.CalculateColumnCount(width);
            // Recomputed from the final width: with 1080 and 4 columns, each item gets 270.
            ItemWidth = width / columns;

            return base.ArrangeOverride(finalSize);
        }
    }
}
