/*
 * Code-behind that only loads the control's XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views
{
    public partial class TheaterDownloadedFilesView : UserControl
    {
        public TheaterDownloadedFilesView()
        {
            InitializeComponent();
        }
    }
}
