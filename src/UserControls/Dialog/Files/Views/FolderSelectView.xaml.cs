using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Files.Views;

/// <summary>
/// Interaction logic for FolderSelectView.xaml
/// </summary>
public partial class FolderSelectView : UserControl
{
    /// <summary>
    /// Plain view; its behaviour lives in the view model bound to it.
    /// </summary>
    public FolderSelectView()
    {
        InitializeComponent();
    }
}
