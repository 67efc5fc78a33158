/*
 * Code-behind for the file history view; it only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// FileHistoryView.xaml 的交互逻辑
    /// </summary>
    public partial class FileHistoryView : UserControl
    {
        public FileHistoryView()
        {
            InitializeComponent();
        }
    }
}
