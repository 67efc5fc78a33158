/*
 * WPF code-behind for a user control whose visual layout is declared in its paired XAML.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.Views
{
    /// <summary>
    /// FileInfoRecycleBinView.xaml 的交互逻辑
    /// </summary>
    public partial class FileInfoRecycleBinView : UserControl
    {
        public FileInfoRecycleBinView()
        {
            // Builds the XAML-declared elements, so they are unavailable before this call.
            InitializeComponent();
        }
    }
}
