/*
 * WPF code-behind for a search user control; its visual content comes from the paired XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.Views
{
    /// <summary>
    /// FileInfoSearchView.xaml 的交互逻辑
    /// </summary>
    public partial class FileInfoSearchView : UserControl
    {
        public FileInfoSearchView()
        {
            // Loads the markup and creates named elements; anything touching them must follow
            // this.
            InitializeComponent();
        }
    }
}
