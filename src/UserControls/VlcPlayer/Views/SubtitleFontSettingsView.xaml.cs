/*
 * Code-behind for a WPF user control; all visible content and behaviour are declared in markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleFontSettingsView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleFontSettingsView : UserControl
    {
        public SubtitleFontSettingsView()
        {
            // Loads the companion XAML for this control.
            InitializeComponent();
        }
    }
}
