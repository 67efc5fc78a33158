/*
 * Code-behind for ShareHomeView; its constructor only loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Share.Views
{
    /// <summary>
    /// ShareHomeView.xaml 的交互逻辑
    /// </summary>
    public partial class ShareHomeView : UserControl
    {
        public ShareHomeView()
        {
            InitializeComponent();
        }
    }
}
