/*
 * Code-behind for a WPF user control; constructing it only loads the layout defined in its XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Download.Views;

/// <summary>
/// TransferDownloadFolderView.xaml 的交互逻辑
/// </summary>
public partial class TransferDownloadFolderView : UserControl
{
    public TransferDownloadFolderView()
    {
        InitializeComponent();
    }
}
