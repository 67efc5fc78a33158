/*
 * Code-behind for the password entry page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Hidden.Views;

/// <summary>
/// HiddenPasswordEnterView.xaml 的交互逻辑
/// </summary>
public partial class HiddenPasswordEnterView : UserControl
{
    public HiddenPasswordEnterView()
    {
        InitializeComponent();
    }
}
