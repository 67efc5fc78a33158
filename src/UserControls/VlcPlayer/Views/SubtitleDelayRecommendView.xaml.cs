/*
 * Code-behind for a WPF user control; everything it shows and does is declared in its markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleDelayRecommendView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleDelayRecommendView : UserControl
    {
        public SubtitleDelayRecommendView()
        {
            // Creates the markup-defined content.
            InitializeComponent();
        }
    }
}
