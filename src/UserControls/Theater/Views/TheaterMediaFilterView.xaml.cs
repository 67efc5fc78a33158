/*
 * Media filter view code-behind; the constructor only loads its markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMediaFilterView : UserControl
{
    public TheaterMediaFilterView()
    {
        InitializeComponent();
    }
}
