using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.Views;

/// <summary>
///     Interaction logic for PlayerNetworkCachingView.xaml
/// </summary>
public partial class PlayerNetworkCachingView : UserControl
{
    /// <summary>
    /// Builds the network caching dialog view from its XAML.
    /// </summary>
    public PlayerNetworkCachingView()
    {
        InitializeComponent();
    }
}
