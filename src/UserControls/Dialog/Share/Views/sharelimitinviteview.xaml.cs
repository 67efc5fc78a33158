/*
 * Code-behind for ShareLimitInviteView, whose constructor does nothing beyond loading the
 * XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Share.Views
{
    /// <summary>
    /// ShareLimitInviteView.xaml 的交互逻辑
    /// </summary>
    public partial class ShareLimitInviteView : UserControl
    {
        public ShareLimitInviteView()
        {
            InitializeComponent();
        }
    }
}
