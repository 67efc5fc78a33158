/*
 * A plain WPF user control; the constructor only loads the layout declared in markup.
 */
using System.Windows.Controls;


namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleTranscodeView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleTranscodeView : UserControl
    {
        public SubtitleTranscodeView()
        {
            // Builds the XAML-defined content.
            InitializeComponent();
        }
    }
}
