/*
 * Code-behind for the HighQualityUnavailable dialog view; its constructor only loads the XAML
 * markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.Views;

/// <summary>
///     Interaction logic for HighQualityUnavailableView.xaml
/// </summary>
public partial class HighQualityUnavailableView : UserControl
{
    public HighQualityUnavailableView()
    {
        InitializeComponent();
    }
}
