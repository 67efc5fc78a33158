/*
 * Code-behind for the add-to-movie-list view; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

/// <summary>
///     TheaterAddToMovieListView.xaml 的交互逻辑
/// </summary>
public partial class TheaterAddToMovieListView : UserControl
{
    public TheaterAddToMovieListView()
    {
        InitializeComponent();
    }
}
