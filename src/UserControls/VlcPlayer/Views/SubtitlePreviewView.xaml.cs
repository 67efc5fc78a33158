/*
 * Code-behind for a WPF user control; what it shows and how it behaves come from markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitlePreviewView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitlePreviewView : UserControl
    {
        public SubtitlePreviewView()
        {
            // Loads the companion XAML into the control.
            InitializeComponent();
        }
    }
}
