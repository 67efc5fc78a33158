using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Files.Views;

/// <summary>
/// Interaction logic for SyncFolderSelectView.xaml
/// </summary>
public partial class SyncFolderSelectView : UserControl
{
    /// <summary>
    /// Plain view; its behaviour lives in the view model bound to it.
    /// </summary>
    public SyncFolderSelectView()
    {
        InitializeComponent();
    }
}
