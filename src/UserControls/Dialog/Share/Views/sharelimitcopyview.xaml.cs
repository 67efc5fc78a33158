/*
 * Code-behind for ShareLimitCopyView, whose constructor does nothing beyond loading the
 * XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Share.Views
{
    /// <summary>
    /// ShareLimitCopyView.xaml 的交互逻辑
    /// </summary>
    public partial class ShareLimitCopyView : UserControl
    {
        public ShareLimitCopyView()
        {
            InitializeComponent();
        }
    }
}
