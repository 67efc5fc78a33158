/*
 * Builds the control's XAML-declared content when it is constructed and adds no behavior of its
 * own.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// ActivityLstShareView.xaml 的交互逻辑
    /// </summary>
    public partial class ActivityLstShareView : UserControl
    {
        public ActivityLstShareView()
        {
            InitializeComponent();
        }
    }
}
