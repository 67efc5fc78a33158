/*
 * Lays out media cards in a grid whose geometry depends on LayoutMode. RecentPlay and Genre use
 * their own layout helpers, and every other mode uses TheaterMacFavoriteLayout with a 40-pixel
 * side inset. Both layout passes resolve the width and pick columns, cell width and cell height
 * through the same three dispatch methods. They then walk the children row by row, using fixed
 * paddings and spacing from the Get methods. The measured width is the resolved available width,
 * so the panel asks for all of the width it is offered.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterMediaListGridPanel : Panel
    {
        /// <summary>
        /// Selects the layout helper; the CoverOnly default goes through the Favorite branch, and a
        /// change re-runs measure and arrange.
        /// </summary>
        public static readonly DependencyProperty LayoutModeProperty =
            DependencyProperty.Register(
                nameof(LayoutMode),
                typeof(TheaterMediaListGridLayoutMode),
                typeof(TheaterMediaListGridPanel),
                new FrameworkPropertyMetadata(
                    TheaterMediaListGridLayoutMode.CoverOnly,
                    FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public TheaterMediaListGridLayoutMode LayoutMode
        {
            get => (TheaterMediaListGridLayoutMode)GetValue(LayoutModeProperty);
            set => SetValue(LayoutModeProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double availableWidth = ResolveAvailableWidth(availableSize.Width);

            if (InternalChildren.Count == 0)
            {
                return new Size(availableWidth, 0);
            }

            int columns = CalculateColumnCount(availableWidth);
            double itemWidth = CalculateItemWidth(availableWidth);
            double itemHeight = CalculateItemHeight(itemWidth);
            double sidePadding = GetSidePadding();
            double topPadding = GetTopPadding();
            double bottomPadding = GetBottomPadding();
            double lineSpacing = GetLineSpacing();

            double totalHeight = topPadding;

            // Rows advance by the column count: with 5 children and 3 columns, the rows hold 3 and
            // 2 items.
            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    // Each child is measured to the cell size, whatever it would otherwise want.
                    InternalChildren[index + column].Measure(
                        new Size(itemWidth, itemHeight));
                }

                totalHeight += itemHeight;

                // Spacing goes only between rows, so those 5 children give 8 + 2 × itemHeight + 8
                // + 24 in total.
                if (index + itemsInRow < InternalChildren.Count)
                {
                    totalHeight += lineSpacing;
                }
            }

            totalHeight += bottomPadding;

            return new Size(availableWidth, totalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double availableWidth = ResolveAvailableWidth(finalSize.Width);

            if (InternalChildren.Count == 0)
            {
                return finalSize;
            }

            int columns = CalculateColumnCount(availableWidth);
            double itemWidth = CalculateItemWidth(availableWidth);
            double itemHeight = CalculateItemHeight(itemWidth);
            double sidePadding = GetSidePadding();
            double topPadding = GetTopPadding();
            double gap = GetGap();
            double lineSpacing = GetLineSpacing();

            double x = sidePadding;
            // Rows start below the top padding that MeasureOverride counts, and the first column
            // is inset by the side padding.
            double y = topPadding;

            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    var child = InternalChildren[index + column];
                    // Cell left edges: with a cell width of 200, the columns start at 40, 248 and
                    // 456.
                    double left = x + column * (itemWidth + gap);

                    child.Arrange(new Rect(
                        left,
                        y,
                        itemWidth,
                        itemHeight));
                }

                y += itemHeight;

                if (index + itemsInRow < InternalChildren.Count)
                {
                    y += lineSpacing;
                }
            }

            return finalSize;
        }

        /// <summary>
        /// The three Calculate methods route each mode to the same helper; if they diverged, column
        /// count and cell width would come from different layouts and the rows would not fit.
        /// </summary>
        private int CalculateColumnCount(double availableWidth)
        {
            return LayoutMode switch
            {
                TheaterMediaListGridLayoutMode.RecentPlay =>
                    TheaterMacRecentListLayout.CalculateColumnCount(availableWidth),
                TheaterMediaListGridLayoutMode.Genre =>
                    TheaterMacGenreGridLayout.CalculateColumnCount(availableWidth),
                _ => TheaterMacFavoriteLayout.CalculateColumnCount(
                    availableWidth,
                    40)
            };
        }

        private double CalculateItemWidth(double availableWidth)
        {
            return LayoutMode switch
            {
                TheaterMediaListGridLayoutMode.RecentPlay =>
                    TheaterMacRecentListLayout.CalculateItemWidth(availableWidth),
                TheaterMediaListGridLayoutMode.Genre =>
                    TheaterMacGenreGridLayout.CalculateItemWidth(availableWidth),
                _ => TheaterMacFavoriteLayout.CalculateItemWidth(
                    availableWidth,
                    40)
            };
        }

        /// <summary>
        /// Takes the width already chosen by CalculateItemWidth, so the height is derived from that
        /// same mode's cell width.
        /// </summary>
        private double CalculateItemHeight(double itemWidth)
        {
            return LayoutMode switch
            {
                TheaterMediaListGridLayoutMode.RecentPlay =>
                    TheaterMacRecentListLayout.CalculateItemHeight(itemWidth),
                TheaterMediaListGridLayoutMode.Genre =>
                    TheaterMacGenreGridLayout.CalculateItemHeight(itemWidth),
                _ => TheaterMacFavoriteLayout.CalculateItemHeight(itemWidth)
            };
        }

        /// <summary>
        /// These fixed spacing values are shared by both layout passes, so changing one moves the
        /// measured height and the arranged positions together.
        /// </summary>
        private static double GetSidePadding()
        {
            return 40;
        }

        private static double GetTopPadding()
        {
            return 8;
        }

        private static double GetBottomPadding()
        {
            return 24;
        }

        private static double GetGap()
        {
            return 8;
        }

        private static double GetLineSpacing()
        {
            return 8;
        }

        /// <summary>
        /// There is no tree walk here: an unusable offer falls back to the last rendered width, or
        /// to 1100 before the first render.
        /// </summary>
        private double ResolveAvailableWidth(double width)
        {
            if (!double.IsNaN(width) && !double.IsPositiveInfinity(width) && width > 0)
            {
                return width;
            }

            return ActualWidth > 0 ? ActualWidth : 1100;
        }
    }
}
