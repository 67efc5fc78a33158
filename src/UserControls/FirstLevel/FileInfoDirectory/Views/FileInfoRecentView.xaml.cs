/*
 * Code-behind for the recent-files directory view, whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.Views
{
    /// <summary>
    /// FileInfoRecentView.xaml 的交互逻辑
    /// </summary>
    public partial class FileInfoRecentView : UserControl
    {
        public FileInfoRecentView()
        {
            InitializeComponent();
        }
    }
}
