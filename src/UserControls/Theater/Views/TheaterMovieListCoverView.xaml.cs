/*
 * Movie list cover view code-behind, whose constructor just loads the XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMovieListCoverView : UserControl
{
    public TheaterMovieListCoverView()
    {
        InitializeComponent();
    }
}
