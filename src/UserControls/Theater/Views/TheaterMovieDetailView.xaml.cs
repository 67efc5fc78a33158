/*
 * Movie detail code-behind: the constructor attaches TheaterDetailViewScrollHelper to
 * DetailScrollViewer. The more button opens its menu through TheaterDetailMoreMenuHelper, and the
 * click is marked handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMovieDetailView : UserControl
{
    public TheaterMovieDetailView()
    {
        InitializeComponent();
        TheaterDetailViewScrollHelper.Attach(this, DetailScrollViewer);
    }

    private void MoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        TheaterDetailMoreMenuHelper.OpenMoreMenu(sender);
        e.Handled = true;
    }
}
