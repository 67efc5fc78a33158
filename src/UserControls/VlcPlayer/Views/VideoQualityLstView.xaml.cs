using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// VideoQualityLstView.xaml 的交互逻辑
    /// </summary>
    public partial class VideoQualityLstView : UserControl
    {
        public VideoQualityLstView()
        {
            // PlayerView sets the view model and swaps its list; this view has no code-behind logic.
            InitializeComponent();
        }
    }
}
