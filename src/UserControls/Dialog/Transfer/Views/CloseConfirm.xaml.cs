/*
 * Code-behind that only loads the CloseConfirm XAML markup in its constructor.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Transfer.Views;
/// <summary>
/// CloseConfirm.xaml 的交互逻辑
/// </summary>
public partial class CloseConfirm : UserControl
{
    public CloseConfirm()
    {
        InitializeComponent();
    }
}
