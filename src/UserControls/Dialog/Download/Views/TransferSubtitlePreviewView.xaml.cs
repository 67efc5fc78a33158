/*
 * Code-behind for a WPF user control; the constructor just loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Download.Views;

/// <summary>
/// TransferSubtitlePreviewView.xaml 的交互逻辑
/// </summary>
public partial class TransferSubtitlePreviewView : UserControl
{
    public TransferSubtitlePreviewView()
    {
        InitializeComponent();
    }
}
