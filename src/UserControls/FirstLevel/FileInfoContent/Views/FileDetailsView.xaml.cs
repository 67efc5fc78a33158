/*
 * Code-behind for the details list view. It sizes the grid columns to fill the list and keeps a
 * select-all checkbox in step with the list. The checkbox state is recomputed both when the
 * selection changes and when items are added or removed.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoContent.Views
{
    /// <summary>
    /// FileDetailsView.xaml 的交互逻辑
    /// </summary>
    public partial class FileDetailsView : UserControl
    {
        public FileDetailsView()
        {
            // Item changes alter Items.Count without any selection event, so the checkbox state
            // must also be recomputed here.
            InitializeComponent();
            ((INotifyCollectionChanged)LstFiles.Items).CollectionChanged += LstFiles_CollectionChanged;
        }

        private void LstFiles_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The 360 subtracted is the sum of the three fixed columns (100 + 100 + 160). The
            // first column takes the rest: an ActualWidth of 1000 gives it 640. At 360 or
            // narrower, no column width changes.
            double width = LstFiles.ActualWidth - 360;
            if (width > 0)
            {
                GView.Columns[0].Width = width;
                GView.Columns[1].Width = 100;
                GView.Columns[2].Width = 100;
                GView.Columns[3].Width = 160;
            }
        }

        private void Chk_Checked(object sender, RoutedEventArgs e)
        {
            LstFiles.SelectAll();
        }

        private void Chk_Unchecked(object sender, RoutedEventArgs e)
        {
            LstFiles.UnselectAll();
        }

        private void LstFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 统一选择状态
            if (LstFiles.SelectedItems.Count == LstFiles.Items.Count)
            {
                Chk.IsChecked = true;
            }
            else if (LstFiles.SelectedItems.Count == 0)
            {
                Chk.IsChecked = false;
            }
            else
            {
                Chk.IsChecked = null;
            }
        }

        private void LstFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // 统一选择状态
            if (LstFiles.SelectedItems.Count == LstFiles.Items.Count)
            {
                Chk.IsChecked = true;
            }
            else if (LstFiles.SelectedItems.Count == 0)
            {
                Chk.IsChecked = false;
            }
            else
            {
                Chk.IsChecked = null;
            }
        }
    }
}
