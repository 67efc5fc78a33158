using System.Windows.Controls;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMovieListListView : UserControl
{
    public TheaterMovieListListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Forwards the event args, which carry the ScrollViewer the paging check reads; nothing happens
    /// when the DataContext is another type.
    /// </summary>
    private void ListScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is TheaterMovieListListViewModel vm)
        {
            vm.ScrollChangedCommand.Execute(e);
        }
    }
}
