using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.Views;

/// <summary>
///     Interaction logic for PlayerAudioDelayView.xaml
/// </summary>
public partial class PlayerAudioDelayView : UserControl
{
    /// <summary>
    /// Builds the audio delay dialog view from its XAML.
    /// </summary>
    public PlayerAudioDelayView()
    {
        InitializeComponent();
    }
}
