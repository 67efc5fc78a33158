/*
 * Code-behind that only loads the view's XAML, with no added behaviour.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Properties.Views
{
    public partial class SyncLogView : UserControl
    {
        public SyncLogView()
        {
            InitializeComponent();
        }
    }
}
