/*
 * Code-behind for the music list cover view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.AudioPlayer.Views
{
    /// <summary>
    /// MuscilistCoverView.xaml 的交互逻辑
    /// </summary>
    public partial class MuscilistCoverView : UserControl
    {
        public MuscilistCoverView()
        {
            InitializeComponent();
        }
    }
}
