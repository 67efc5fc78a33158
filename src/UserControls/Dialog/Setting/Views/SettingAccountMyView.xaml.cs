/*
 * Code-behind that only loads the XAML layout of the SettingAccountMyView user control and adds no
 * other logic of its own.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Setting.Views;

/// <summary>
/// SettingAccountMyView.xaml 的交互逻辑
/// </summary>
public partial class SettingAccountMyView : UserControl
{
	public SettingAccountMyView()
	{
		InitializeComponent();
	}

}
