using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Files.Views;

/// <summary>
/// Interaction logic for FilesPreviewView.xaml
/// </summary>
public partial class FilesPreviewView : UserControl
{
    /// <summary>
    /// Plain view; its behaviour lives in the view model bound to it.
    /// </summary>
    public FilesPreviewView()
    {
        InitializeComponent();
    }
}
