/*
 * Code-behind for the medium-icon file view. It closes the sort popup once a sort type is chosen
 * and scrolls back to the top when the item list is reset.
 */
using ObroLio.Resources.UserControls.FirstLevel.FileInfoContent.ViewModels;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoContent.Views
{
    /// <summary>
    /// FileMediumView.xaml 的交互逻辑
    /// </summary>
    public partial class FileMediumView : UserControl
    {
        public FileMediumView()
        {
            InitializeComponent();
            ((INotifyCollectionChanged)LstFiles.Items).CollectionChanged += LstFiles_CollectionChanged;
        }

        /// <summary>
        /// Picking an entry in the sort-type list closes its popup right away.
        /// </summary>
        private void LstType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PopSort.IsOpen = false;
        }

        private void LstFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset means the whole list was replaced or re-sorted, so scrolling to the first
            // item puts the view at the top. The count check avoids reading Items[0] from an empty
            // list.
            if (e.Action == NotifyCollectionChangedAction.Reset && LstFiles.Items.Count > 0)
            {
                LstFiles.ScrollIntoView(LstFiles.Items[0]);
            }
        }
    }
}
