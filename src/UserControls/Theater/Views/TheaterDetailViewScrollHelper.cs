/*
 * Resets a scroll viewer to its top-left corner whenever its host becomes visible or its detail
 * view model reports a change of NavigationToken. Attach wires both triggers. The view model
 * subscription is moved on every DataContext change, so only the current model is listened to.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views
{
    internal static class TheaterDetailViewScrollHelper
    {
        public static void Attach(UserControl host, ScrollViewer scrollViewer)
        {
            // These locals are shared by the closures below, so the previous model's handler can
            // be detached when the DataContext changes.
            TheaterDetailViewModelBase? viewModel = null;
            PropertyChangedEventHandler? handler = null;

            host.DataContextChanged += (_, e) =>
            {
                if (viewModel is not null && handler is not null)
                {
                    viewModel.PropertyChanged -= handler;
                }

                // A null DataContext, or one of another type, leaves nothing subscribed.
                viewModel = e.NewValue as TheaterDetailViewModelBase;
                if (viewModel is null)
                {
                    handler = null;
                    return;
                }

                handler = (_, args) =>
                {
                    if (args.PropertyName == nameof(TheaterDetailViewModelBase.NavigationToken))
                    {
                        ResetScroll(host, scrollViewer);
                    }
                };
                viewModel.PropertyChanged += handler;
            };

            host.IsVisibleChanged += (_, _) =>
            {
                if (host.IsVisible)
                {
                    ResetScroll(host, scrollViewer);
                }
            };
        }

        private static void ResetScroll(UserControl host, ScrollViewer scrollViewer)
        {
            // Queued at Loaded priority so the reset runs after pending layout work, once the new
            // content's extent is known.
            host.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                scrollViewer.ScrollToVerticalOffset(0);
                scrollViewer.ScrollToHorizontalOffset(0);
            }));
        }
    }
}
