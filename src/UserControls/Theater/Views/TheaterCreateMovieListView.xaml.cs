using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

/// <summary>
///     Interaction logic for TheaterCreateMovieListView.xaml
/// </summary>
public partial class TheaterCreateMovieListView : UserControl
{
    /// <summary>
    /// Builds the create-movie-list view from its XAML.
    /// </summary>
    public TheaterCreateMovieListView()
    {
        InitializeComponent();
    }
}
