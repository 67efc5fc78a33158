/*
 * Code-behind for a dialog view whose constructor only builds its XAML layout, with no further
 * behaviour here.
 */
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// FilesDeleteView.xaml 的交互逻辑
    /// </summary>
    public partial class FilesDeleteView : UserControl
    {
        public FilesDeleteView()
        {
            InitializeComponent();
        }
    }
}
