/*
 * Lays out offline items in a grid inset 40 pixels on the left and right, 16 above and 24 below,
 * with 8-pixel gaps between cells and rows. Cell geometry comes from TheaterMacOfflineLayout.
 * Before each child is measured or arranged, the panel writes its cell width and a poster height
 * onto it through two attached properties, so item templates can size their parts from them. Both
 * passes compute these values from the resolved width, which keeps the attached values current
 * when the arranged width differs from the measured one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterOfflineGridPanel : Panel
    {
        /// <summary>
        /// Set on each child by the panel; it stays 0 until the panel has laid the child out.
        /// </summary>
        public static readonly DependencyProperty ItemCellWidthProperty =
            DependencyProperty.RegisterAttached(
                "ItemCellWidth",
                typeof(double),
                typeof(TheaterOfflineGridPanel),
                new PropertyMetadata(0d));

        /// <summary>
        /// Poster height for the child, from TheaterMacOfflineLayout.CalculatePosterHeight for its
        /// cell width; it is also 0 before the first layout.
        /// </summary>
        public static readonly DependencyProperty ItemPosterHeightProperty =
            DependencyProperty.RegisterAttached(
                "ItemPosterHeight",
                typeof(double),
                typeof(TheaterOfflineGridPanel),
                new PropertyMetadata(0d));

        public static double GetItemCellWidth(DependencyObject element)
        {
            return (double)element.GetValue(ItemCellWidthProperty);
        }

        public static void SetItemCellWidth(DependencyObject element, double value)
        {
            element.SetValue(ItemCellWidthProperty, value);
        }

        public static double GetItemPosterHeight(DependencyObject element)
        {
            return (double)element.GetValue(ItemPosterHeightProperty);
        }

        public static void SetItemPosterHeight(DependencyObject element, double value)
        {
            element.SetValue(ItemPosterHeightProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double availableWidth = ResolveAvailableWidth(availableSize.Width);

            if (InternalChildren.Count == 0)
            {
                return new Size(availableWidth, 0);
            }

            int columns = TheaterMacOfflineLayout.CalculateColumnCount(availableWidth);
            double itemWidth = TheaterMacOfflineLayout.CalculateItemWidth(availableWidth);
            double itemHeight = TheaterMacOfflineLayout.CalculateItemHeight(itemWidth);
            double gap = 8;
            double lineSpacing = 8;
            double topPadding = 16;
            double bottomPadding = 24;
            double totalHeight = topPadding;

            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    var child = InternalChildren[index + column];
                    // Set before Measure, so the child's own measure already sees the new cell
                    // width and poster height.
                    ApplyCellDimensions(child, itemWidth);
                    child.Measure(new Size(itemWidth, itemHeight));
                }

                totalHeight += itemHeight;

                // Row spacing goes only between rows: 5 children in 2 columns give 16 + 3 ×
                // itemHeight + 2 × 8 + 24.
                if (index + itemsInRow < InternalChildren.Count)
                {
                    totalHeight += lineSpacing;
                }
            }

            totalHeight += bottomPadding;

            // The 80 is the 40-pixel inset on each side: 2 columns of 200 give 400 + 8 + 80 = 488.
            return new Size(
                columns * itemWidth + (columns - 1) * gap + 80,
                totalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double availableWidth = ResolveAvailableWidth(finalSize.Width);

            if (InternalChildren.Count == 0)
            {
                return finalSize;
            }

            int columns = TheaterMacOfflineLayout.CalculateColumnCount(availableWidth);
            double itemWidth = TheaterMacOfflineLayout.CalculateItemWidth(availableWidth);
            double itemHeight = TheaterMacOfflineLayout.CalculateItemHeight(itemWidth);
            double gap = 8;
            double lineSpacing = 8;

            // These are the left inset and top padding that MeasureOverride counts as 80 across
            // and 16 on top; changing one without the other moves items out of the measured area.
            double x = 40;
            double y = 16;

            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    var child = InternalChildren[index + column];
                    // Written again, because the final width can give a different cell width than
                    // the measure pass did.
                    ApplyCellDimensions(child, itemWidth);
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
        /// Both values are set together, so the poster height on a child always matches the cell
        /// width beside it.
        /// </summary>
        private static void ApplyCellDimensions(UIElement child, double itemWidth)
        {
            SetItemCellWidth(child, itemWidth);
            SetItemPosterHeight(child, TheaterMacOfflineLayout.CalculatePosterHeight(itemWidth));
        }

        private double ResolveAvailableWidth(double width)
        {
            if (!double.IsNaN(width) && !double.IsPositiveInfinity(width) && width > 0)
            {
                return width;
            }

            // Unusable offers fall back to the last rendered width, or to 1100 before the first
            // render.
            return ActualWidth > 0 ? ActualWidth : 1100;
        }
    }
}
