using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMovieListCompilationDetailView : UserControl
{
    public TheaterMovieListCompilationDetailView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passes the event args, as the list view does; ignored without the matching view model.
    /// </summary>
    private void DetailScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is TheaterMovieListCompilationDetailViewModel viewModel)
            viewModel.ScrollChangedCommand.Execute(e);
    }
}
