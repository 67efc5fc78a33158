using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// VideoSubtitleLstView.xaml 的交互逻辑
    /// </summary>
    public partial class VideoSubtitleLstView : UserControl
    {
        public VideoSubtitleLstView()
        {
            // PlayerView sets the shared subtitle list view model; this view has no code-behind logic.
            InitializeComponent();
        }
    }
}
