using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Files.Views;

/// <summary>
/// Interaction logic for FilesSelectView.xaml
/// </summary>
public partial class FilesSelectView : UserControl
{
    /// <summary>
    /// Plain view; its behaviour lives in the view model bound to it.
    /// </summary>
    public FilesSelectView()
    {
        InitializeComponent();
    }
}
