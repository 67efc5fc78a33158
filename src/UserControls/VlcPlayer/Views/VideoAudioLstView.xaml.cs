/*
 * Code-behind for a WPF user control; everything it displays and does is declared in markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// VideoAudioLstView.xaml 的交互逻辑
    /// </summary>
    public partial class VideoAudioLstView : UserControl
    {
        public VideoAudioLstView()
        {
            // Loads the companion XAML into this control.
            InitializeComponent();
        }
    }
}
