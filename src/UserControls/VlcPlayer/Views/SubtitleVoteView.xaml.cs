/*
 * A WPF user control with no code-behind logic; its layout comes wholly from markup.
 */
using System.Windows.Controls;


namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleVoteView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleVoteView : UserControl
    {
        public SubtitleVoteView()
        {
            // Creates the markup-defined element tree.
            InitializeComponent();
        }
    }
}
