/*
 * Code-behind for ShareLinkInviteView, whose constructor does nothing beyond loading the
 * XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Share.Views
{
    /// <summary>
    /// ShareLinkInviteView.xaml 的交互逻辑
    /// </summary>
    public partial class ShareLinkInviteView : UserControl
    {
        public ShareLinkInviteView()
        {
            InitializeComponent();
        }
    }
}
