/*
 * A WPF user control with no logic here; its layout and bindings come from markup.
 */
using System.Windows.Controls;


namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleFontSizeView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleFontSizeView : UserControl
    {
        public SubtitleFontSizeView()
        {
            // Builds the markup-defined element tree.
            InitializeComponent();
        }
    }
}
