/*
 * Code-behind for the content tiles view that only loads the layout defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoContent.Views
{
    /// <summary>
    /// FileContentTilesView.xaml 的交互逻辑
    /// </summary>
    public partial class FileContentTilesView : UserControl
    {
        public FileContentTilesView()
        {
            InitializeComponent();
        }
    }
}
