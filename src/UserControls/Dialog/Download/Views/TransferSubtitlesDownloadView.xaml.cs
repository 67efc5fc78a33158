/*
 * Code-behind for a WPF user control whose constructor does nothing but load its XAML layout.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Download.Views;

/// <summary>
/// TransferSubtitlesDownloadView.xaml 的交互逻辑
/// </summary>
public partial class TransferSubtitlesDownloadView : UserControl
{
    public TransferSubtitlesDownloadView()
    {
        InitializeComponent();
    }
}
