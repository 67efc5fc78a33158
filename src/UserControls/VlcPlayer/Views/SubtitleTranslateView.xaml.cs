/*
 * Code-behind for a WPF user control whose content and bindings are all declared in markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleTranslateView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleTranslateView : UserControl
    {
        public SubtitleTranslateView()
        {
            // Loads the companion XAML for this view.
            InitializeComponent();
        }
    }
}
