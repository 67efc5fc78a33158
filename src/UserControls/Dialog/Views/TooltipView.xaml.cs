/*
 * Code-behind for a dialog view with no logic beyond InitializeComponent, which builds its XAML
 * layout.
 */
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// TooltipView.xaml 的交互逻辑
    /// </summary>
    public partial class TooltipView : UserControl
    {
        public TooltipView()
        {
            InitializeComponent();
        }
    }
}
