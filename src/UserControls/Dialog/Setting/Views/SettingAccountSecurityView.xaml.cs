/*
 * Code-behind for the account security settings user control; its constructor loads the XAML
 * layout and nothing else is done here.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Helper;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Setting.Views;

/// <summary>
/// SettingAccountSecurityView.xaml 的交互逻辑
/// </summary>
public partial class SettingAccountSecurityView : UserControl
{
	public SettingAccountSecurityView()
	{
		InitializeComponent();
	}

}
