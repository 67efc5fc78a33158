/*
 * Code-behind for the account switch settings control; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Setting.Views;

/// <summary>
/// SettingAccountSwitchView.xaml 的交互逻辑
/// </summary>
public partial class SettingAccountSwitchView : UserControl
{
	public SettingAccountSwitchView()
	{
		InitializeComponent();
	}
}
