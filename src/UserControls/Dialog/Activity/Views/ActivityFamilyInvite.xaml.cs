/*
 * Code-behind for the activity family invite view; its constructor only loads the XAML-defined
 * content.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Activity.Views
{
    /// <summary>
    /// ActivityFamilyInvite.xaml 的交互逻辑
    /// </summary>
    public partial class ActivityFamilyInviteView : UserControl
    {
        public ActivityFamilyInviteView()
        {
            InitializeComponent();
        }
    }
}
