/*
 * Code-behind for the password setting page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Hidden.Views;

/// <summary>
/// HiddenPasswordSetView.xaml 的交互逻辑
/// </summary>
public partial class HiddenPasswordSetView : UserControl
{
    public HiddenPasswordSetView()
    {
        InitializeComponent();
    }
}
