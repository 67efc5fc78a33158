/*
 * An ItemsControl that, whenever its items change, invalidates measure and arrange on itself and
 * then on each logical ancestor up to the nearest TheaterSectionScrollViewer. It asks that scroll
 * viewer to lay out its content again and stops there.
 */
namespace ObroLio.Resources.UserControls.Theater.Controls
{
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;

public class TheaterActorItemsControl : ItemsControl
{
    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        InvalidateMeasure();
        InvalidateArrange();
        InvalidateContentLayout();
    }

    internal void InvalidateContentLayout()
    {
        InvalidateMeasure();
        InvalidateArrange();

        // Walks logical parents; the walk ends at the first parent that is not a FrameworkElement,
        // or at the root if no TheaterSectionScrollViewer is found.
        DependencyObject parent = Parent as FrameworkElement;
        while (parent is FrameworkElement element)
        {
            element.InvalidateMeasure();
            element.InvalidateArrange();
            if (element is TheaterSectionScrollViewer scrollViewer)
            {
                scrollViewer.InvalidateContentLayout();
                return;
            }

            parent = element.Parent;
        }
    }
}
}
