/*
 * Code-behind that only loads the control's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views
{
    public partial class TheaterFilterCountrySelectView : UserControl
    {
        public TheaterFilterCountrySelectView()
        {
            InitializeComponent();
        }
    }
}
