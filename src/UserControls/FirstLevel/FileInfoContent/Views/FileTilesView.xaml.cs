/*
 * Code-behind for the tiles file view. It only closes the sort popup once a sort type has been
 * chosen.
 */
using ObroLio.Resources.UserControls.FirstLevel.FileInfoContent.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoContent.Views
{
    /// <summary>
    /// FileTilesView.xaml 的交互逻辑
    /// </summary>
    public partial class FileTilesView : UserControl
    {
        public FileTilesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Choosing an entry in the sort-type list closes the popup it lives in.
        /// </summary>
        private void LstType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PopSort.IsOpen = false;
        }
    }
}
