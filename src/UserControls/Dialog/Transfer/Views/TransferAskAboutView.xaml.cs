/*
 * Code-behind that only loads the TransferAskAboutView XAML markup in its constructor.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Transfer.Views;
/// <summary>
/// 其他的传输询问框
/// </summary>
public partial class TransferAskAboutView : UserControl
{
    public TransferAskAboutView()
    {
        InitializeComponent();
    }
}
