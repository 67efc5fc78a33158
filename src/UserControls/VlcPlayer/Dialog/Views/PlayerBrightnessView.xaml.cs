using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.Views;

/// <summary>
///     Interaction logic for PlayerBrightnessView.xaml
/// </summary>
public partial class PlayerBrightnessView : UserControl
{
    /// <summary>
    /// Builds the brightness dialog view from its XAML.
    /// </summary>
    public PlayerBrightnessView()
    {
        InitializeComponent();
    }
}
