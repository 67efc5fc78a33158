/*
 * Home view code-behind that opens the folder options menu through TheaterFolderMenuHelper. It
 * forwards scroll changes from the movies grid and the TV shows grid to the same
 * GridScrollChangedCommand, passing the raw event args.
 */
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterHomeView : UserControl
{
    public TheaterHomeView()
    {
        InitializeComponent();
    }

    private void FolderOptionsButton_OnClick(object sender, RoutedEventArgs e)
    {
        TheaterFolderMenuHelper.OpenContextMenu(sender);
        e.Handled = true;
    }

    private void MoviesGridScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Does nothing when DataContext is null or is not a TheaterHomeViewModel.
        if (DataContext is TheaterHomeViewModel viewModel)
            viewModel.GridScrollChangedCommand.Execute(e);
    }

    private void TvShowsGridScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is TheaterHomeViewModel viewModel)
            viewModel.GridScrollChangedCommand.Execute(e);
    }
}
