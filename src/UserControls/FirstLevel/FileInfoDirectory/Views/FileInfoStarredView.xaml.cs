/*
 * WPF code-behind for a user control whose elements and bindings are defined in XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.Views
{
    /// <summary>
    /// FileInfoStarredView.xaml 的交互逻辑
    /// </summary>
    public partial class FileInfoStarredView : UserControl
    {
        public FileInfoStarredView()
        {
            // Instantiates the XAML tree; named elements stay null until this call returns.
            InitializeComponent();
        }
    }
}
