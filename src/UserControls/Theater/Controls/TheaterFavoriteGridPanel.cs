/*
 * Places favorite items in a fixed grid with SidePadding on each side, 8-pixel gaps between cells
 * and rows, 8 above the first row and 24 below the last. Column count, cell width and cell height
 * all come from TheaterMacFavoriteLayout. MeasureOverride and ArrangeOverride derive them the same
 * way from the resolved width, so both passes agree. When the offered width is unusable,
 * ResolveAvailableWidth borrows one from the visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.Theater.Controls
{
    public class TheaterFavoriteGridPanel : Panel
    {
        /// <summary>
        /// Horizontal inset in pixels, 40 by default; a change triggers new measure and arrange
        /// passes.
        /// </summary>
        public static readonly DependencyProperty SidePaddingProperty =
            DependencyProperty.Register(
                nameof(SidePadding),
                typeof(double),
                typeof(TheaterFavoriteGridPanel),
                new FrameworkPropertyMetadata(
                    40.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public double SidePadding
        {
            get => (double)GetValue(SidePaddingProperty);
            set => SetValue(SidePaddingProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double availableWidth = ResolveAvailableWidth(availableSize.Width);
            double sidePadding = SidePadding;

            // With no children the panel asks for no height, but still for the full resolved
            // width.
            if (InternalChildren.Count == 0)
            {
                return new Size(availableWidth, 0);
            }

            int columns = TheaterMacFavoriteLayout.CalculateColumnCount(availableWidth, sidePadding);
            double itemWidth = TheaterMacFavoriteLayout.CalculateItemWidth(availableWidth, sidePadding);
            double itemHeight = TheaterMacFavoriteLayout.CalculateItemHeight(itemWidth);
            double gap = 8;
            double lineSpacing = 8;
            double topPadding = 8;
            double bottomPadding = 24;

            double totalHeight = topPadding;

            // Steps one row at a time: with 5 children and 2 columns, the rows start at indexes 0,
            // 2 and 4, and the last row holds one item.
            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    // Every child gets exactly the cell size, so its own desired size does not
                    // change the grid.
                    InternalChildren[index + column].Measure(
                        new Size(itemWidth, itemHeight));
                }

                totalHeight += itemHeight;

                // Row spacing goes only between rows, so 5 children in 2 columns give 8 + 3 ×
                // itemHeight + 2 × 8 + 24.
                if (index + itemsInRow < InternalChildren.Count)
                {
                    totalHeight += lineSpacing;
                }
            }

            totalHeight += bottomPadding;

            // Reports the grid's own width, not the offer: 2 columns of 200 with padding 40 give
            // 400 + 8 + 80 = 488.
            double resolvedWidth = columns * itemWidth + (columns - 1) * gap + sidePadding * 2;
            return new Size(resolvedWidth, totalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double availableWidth = ResolveAvailableWidth(finalSize.Width);
            double sidePadding = SidePadding;

            if (InternalChildren.Count == 0)
            {
                return finalSize;
            }

            int columns = TheaterMacFavoriteLayout.CalculateColumnCount(availableWidth, sidePadding);
            double itemWidth = TheaterMacFavoriteLayout.CalculateItemWidth(availableWidth, sidePadding);
            double itemHeight = TheaterMacFavoriteLayout.CalculateItemHeight(itemWidth);
            double gap = 8;
            double lineSpacing = 8;

            double x = sidePadding;
            // Starts at the same 8-pixel top offset that MeasureOverride adds, so the arranged
            // rows fit inside the measured height.
            double y = 8;

            for (int index = 0; index < InternalChildren.Count; index += columns)
            {
                int itemsInRow = Math.Min(columns, InternalChildren.Count - index);

                for (int column = 0; column < itemsInRow; column++)
                {
                    var child = InternalChildren[index + column];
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

        private double ResolveAvailableWidth(double width)
        {
            if (!double.IsNaN(width) && !double.IsPositiveInfinity(width) && width > 0)
            {
                return width;
            }

            // Walks up from the panel, and the nearest element with a positive width wins; for a
            // ScrollViewer, its viewport width is checked before its ActualWidth.
            DependencyObject? parent = this;
            while (parent != null)
            {
                if (parent is ScrollViewer scrollViewer && scrollViewer.ViewportWidth > 0)
                {
                    return scrollViewer.ViewportWidth;
                }

                // The panel itself is skipped here, so its own ActualWidth is used only as the
                // last fallback.
                if (parent is FrameworkElement frameworkElement &&
                    !ReferenceEquals(frameworkElement, this) &&
                    frameworkElement.ActualWidth > 0)
                {
                    return frameworkElement.ActualWidth;
                }

                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }

            return ActualWidth > 0 ? ActualWidth : 1100;
        }
    }
}
