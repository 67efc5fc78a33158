/*
 * Adds an attached ScrollChangedCommand property that runs an ICommand whenever a ListView's inner
 * ScrollViewer scrolls. Setting a non-null command hooks the first ScrollViewer found under the
 * ListView: at once if the list is loaded, on Loaded otherwise, or when the list becomes visible
 * if it is loaded but no ScrollViewer is found yet. The shared ScrollChanged handler walks back up
 * to the ListView and reads the command at that moment, so replacing the command needs no
 * rehooking.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace ObroLio.Resources.Helper
{
    class ListViewExtensions
    {
        public static readonly DependencyProperty ScrollChangedCommandProperty =
            DependencyProperty.RegisterAttached("ScrollChangedCommand", typeof(ICommand), typeof(ListViewExtensions),
            new PropertyMetadata(null, OnScrollChangedCommandChanged));

        public static ICommand GetScrollChangedCommand(DependencyObject element)
        {
            return (ICommand)element.GetValue(ScrollChangedCommandProperty);
        }

        public static void SetScrollChangedCommand(DependencyObject element, ICommand value)
        {
            element.SetValue(ScrollChangedCommandProperty, value);
        }

        private static void OnScrollChangedCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ListView lst)
            {
                if (e.NewValue != null)
                {
                    if (lst.IsLoaded)
                    {
                        var scrollViewer = UIHelper.FindChildren<ScrollViewer>(lst).FirstOrDefault();
                        if (scrollViewer != null)
                        {
                            // Removing before adding keeps exactly one subscription when the
                            // command is set again or several hook paths run for the same
                            // ScrollViewer.
                            scrollViewer.ScrollChanged -= ScrollViewerOnScrollChanged;
                            scrollViewer.ScrollChanged += ScrollViewerOnScrollChanged;
                        }
                        else
                        {
                            lst.IsVisibleChanged += Lst_IsVisibleChanged;
                        }
                    }
                    else
                    {
                        lst.Loaded += ListViewOnLoaded;
                    }
                }
                else
                {
                    // Clearing the command unhooks only Loaded; an attached ScrollChanged handler
                    // stays, but it then finds a null command and does nothing.
                    if(e.OldValue != null) 
                    {
                        lst.Loaded -= ListViewOnLoaded;
                    }


                }
            }
        }

        private async static void Lst_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is ListView lst && lst.IsVisible)
            {
                // The search runs 200 ms after the list becomes visible rather than at once. This
                // handler stays subscribed, so each later visibility change searches again, and
                // remove-then-add still leaves one subscription.
                await Task.Delay(200);
                var scrollViewer = UIHelper.FindChildren<ScrollViewer>(lst).FirstOrDefault();
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollChanged -= ScrollViewerOnScrollChanged;
                    scrollViewer.ScrollChanged += ScrollViewerOnScrollChanged;
                }
            }
        }

        private static void ListViewOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (sender is ListView lst)
            {
                var scrollViewer = UIHelper.FindChildren<ScrollViewer>(lst).FirstOrDefault();
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollChanged -= ScrollViewerOnScrollChanged;
                    scrollViewer.ScrollChanged += ScrollViewerOnScrollChanged;
                }
            }
        }

        private static void ScrollViewerOnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                var lst = UIHelper.FindParent<ListView>(scrollViewer);
                if (lst != null)
                {
                    var cmd = GetScrollChangedCommand(lst);
                    // The ScrollChangedEventArgs becomes the command parameter; CanExecute is not
                    // consulted.
                    cmd?.Execute(e);
                }
            }
        }
    }
}
