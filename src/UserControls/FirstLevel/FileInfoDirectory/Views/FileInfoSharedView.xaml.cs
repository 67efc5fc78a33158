/*
 * WPF code-behind for a user control; this part only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.Views
{
    /// <summary>
    /// FileInfoSharedView.xaml 的交互逻辑
    /// </summary>
    public partial class FileInfoSharedView : UserControl
    {
        public FileInfoSharedView()
        {
            // Creates the elements from the XAML, so code using them must come after.
            InitializeComponent();
        }
    }
}
