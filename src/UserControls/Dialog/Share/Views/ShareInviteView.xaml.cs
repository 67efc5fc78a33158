/*
 * Code-behind for ShareInviteView, whose constructor does nothing beyond loading the XAML-defined
 * layout.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Share.Views
{
    /// <summary>
    /// ShareInviteView.xaml 的交互逻辑
    /// </summary>
    public partial class ShareInviteView : UserControl
    {
        public ShareInviteView()
        {
            InitializeComponent();
        }
    }
}
