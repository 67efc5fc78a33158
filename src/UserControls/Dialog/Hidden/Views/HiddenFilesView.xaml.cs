/*
 * Code-behind for the hidden files page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Hidden.Views;

/// <summary>
/// HiddenFilesView.xaml 的交互逻辑
/// </summary>
public partial class HiddenFilesView : UserControl
{
    public HiddenFilesView()
    {
        InitializeComponent();
    }
}
