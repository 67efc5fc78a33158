/*
 * Sizes a movie cover to the width it is given and to a height from
 * TheaterMacMovieListLayout.CalculateCoverHeight. Its single child is stretched over exactly that
 * box, while the rounded clip of TheaterPosterBorder still applies.
 */
using System.Windows;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterMovieListCoverHost : TheaterPosterBorder
    {
        protected override Size MeasureOverride(Size constraint)
        {
            double width = ResolveWidth(constraint.Width);
            double height = TheaterMacMovieListLayout.CalculateCoverHeight(width);
            var desiredSize = new Size(width, height);

            // The child is forced to the cover size; the height offered by the parent is ignored.
            if (Child is UIElement child)
            {
                child.Measure(desiredSize);
            }

            return desiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double width = ResolveWidth(finalSize.Width);
            double height = TheaterMacMovieListLayout.CalculateCoverHeight(width);
            var arrangedSize = new Size(width, height);

            if (Child is UIElement child)
            {
                // The child is placed at the origin at full cover size, so Padding and
                // BorderThickness do not inset it.
                child.Arrange(new Rect(0, 0, width, height));
            }

            return arrangedSize;
        }

        private static double ResolveWidth(double width)
        {
            if (!double.IsNaN(width) && !double.IsPositiveInfinity(width) && width > 0)
            {
                return width;
            }

            // Width used when the offer is unbounded, NaN or not positive.
            return 280;
        }
    }
}
