/*
 * Code-behind whose constructor only builds the XAML-defined content, with no further logic of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Setting.Views
{
    /// <summary>
    /// SettingSpacePlanHistoryView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingSpacePlanHistoryView : UserControl
    {
        public SettingSpacePlanHistoryView()
        {
            InitializeComponent();
        }
    }
}
