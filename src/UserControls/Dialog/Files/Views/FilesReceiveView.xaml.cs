using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Files.Views;

/// <summary>
/// Interaction logic for FilesReceiveView.xaml
/// </summary>
public partial class FilesReceiveView : UserControl
{
    /// <summary>
    /// Plain view; its behaviour lives in the view model bound to it.
    /// </summary>
    public FilesReceiveView()
    {
        InitializeComponent();
    }
}
