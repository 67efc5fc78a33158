/*
 * Code-behind for a WPF user control whose layout and behaviour come entirely from markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleControlView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleControlView : UserControl
    {
        public SubtitleControlView()
        {
            // Builds the XAML-defined tree; named elements exist only afterwards.
            InitializeComponent();
        }
    }
}
