/*
 * Forwards each scroll change of the favorites scroll viewer, with its event args, to the view
 * model's ScrollChangedCommand. Nothing is sent when the DataContext is not a
 * TheaterFavoriteViewModel.
 */
using System.Windows.Controls;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views
{
    public partial class TheaterFavoriteView : UserControl
    {
        public TheaterFavoriteView()
        {
            InitializeComponent();
        }

        private TheaterFavoriteViewModel? ViewModel => DataContext as TheaterFavoriteViewModel;

        private void FavoriteScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ViewModel?.ScrollChangedCommand.Execute(e);
        }
    }
}
