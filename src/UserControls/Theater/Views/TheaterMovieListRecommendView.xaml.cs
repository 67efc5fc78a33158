/*
 * Code-behind with no logic beyond loading the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMovieListRecommendView : UserControl
{
    public TheaterMovieListRecommendView()
    {
        InitializeComponent();
    }
}
