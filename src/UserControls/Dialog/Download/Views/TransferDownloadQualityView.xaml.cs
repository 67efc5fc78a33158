/*
 * Code-behind for a WPF user control whose constructor only loads the layout declared in XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Download.Views;

/// <summary>
/// TransferDownloadQualityView.xaml 的交互逻辑
/// </summary>
public partial class TransferDownloadQualityView : UserControl
{
    public TransferDownloadQualityView()
    {
        InitializeComponent();
    }
}
