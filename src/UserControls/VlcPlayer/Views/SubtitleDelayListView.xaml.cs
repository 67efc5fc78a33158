/*
 * A WPF user control with no code-behind logic; its content and bindings live in markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleDelayListView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleDelayListView : UserControl
    {
        public SubtitleDelayListView()
        {
            // Loads the companion XAML into this control.
            InitializeComponent();
        }
    }
}
