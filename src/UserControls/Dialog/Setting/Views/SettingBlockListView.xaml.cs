/*
 * Code-behind whose constructor only builds the XAML-defined content; all layout and bindings live
 * in the markup.
 */
using ObroLio.Resources.Models;
using HandyControl.Controls;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Setting.Views
{
    /// <summary>
    /// SettingBlockListView.xaml 的交互逻辑
    /// </summary>
    public partial class SettingBlockListView : UserControl
    {
        public SettingBlockListView()
        {
            InitializeComponent();
        }
    }
}
