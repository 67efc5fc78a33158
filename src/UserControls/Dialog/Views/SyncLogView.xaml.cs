/*
 * Code-behind for a dialog view that only initializes its XAML-declared components in the
 * constructor.
 */
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// SyncLogView.xaml 的交互逻辑
    /// </summary>
    public partial class SyncLogView : UserControl
    {
        public SyncLogView()
        {
            InitializeComponent();
        }
    }
}
