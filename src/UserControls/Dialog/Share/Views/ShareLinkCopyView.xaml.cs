/*
 * Code-behind for ShareLinkCopyView, whose constructor does nothing beyond loading the
 * XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Share.Views
{
    /// <summary>
    /// ShareLinkCopyView.xaml 的交互逻辑
    /// </summary>
    public partial class ShareLinkCopyView : UserControl
    {
        public ShareLinkCopyView()
        {
            InitializeComponent();
        }
    }
}
