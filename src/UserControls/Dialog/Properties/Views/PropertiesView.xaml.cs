/*
 * Code-behind that loads the view and, when the remarks toggle is checked, focuses the remark text
 * box.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Properties.Views
{
    public partial class PropertiesView : UserControl
    {

        public PropertiesView()
        {
            InitializeComponent();
        }
        private async void TbnRemarks_Checked(object sender, RoutedEventArgs e)
        {
            // Awaiting resumes on the UI thread.
            await Task.Delay(300);
            TxtRemark.Focus();
        }

    }
}
