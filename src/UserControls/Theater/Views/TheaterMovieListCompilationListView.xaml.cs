/*
 * Code-behind for the movie list compilation list view; it only initializes its markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMovieListCompilationListView : UserControl
{
    public TheaterMovieListCompilationListView()
    {
        InitializeComponent();
    }
}
