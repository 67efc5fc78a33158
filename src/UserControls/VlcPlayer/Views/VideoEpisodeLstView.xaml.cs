using System.Windows.Controls;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// VideoEpisodeLstView.xaml 的交互逻辑
    /// </summary>
    public partial class VideoEpisodeLstView : UserControl
    {
        public VideoEpisodeLstView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Caps the episode grid to the whole rows that fit in the height PlayerView measured above
        /// the episodes button; fewer episodes take fewer rows.
        /// </summary>
        public void UpdateEpisodeListAvailableHeight(double availableListHeight)
        {
            SvEpisodes.MaxHeight = PlayerEpisodePopupHeightRules.MaxRowsForAvailableHeight(availableListHeight)
                                   * PlayerEpisodePopupHeightRules.EpisodeRowHeight;
        }
    }
}
