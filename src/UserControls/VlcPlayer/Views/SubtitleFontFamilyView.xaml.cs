/*
 * A plain WPF user control; its code-behind only loads the layout defined in its markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Views
{
    /// <summary>
    /// SubtitleFontFamilyView.xaml 的交互逻辑
    /// </summary>
    public partial class SubtitleFontFamilyView : UserControl
    {
        public SubtitleFontFamilyView()
        {
            // Builds the XAML tree before first use.
            InitializeComponent();
        }
    }
}
