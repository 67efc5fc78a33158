/*
 * Code-behind for the content details view that re-applies the view's collection-view ordering and
 * filtering when a button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoContent.Views
{
    /// <summary>
    /// FileContentDetailsView.xaml 的交互逻辑
    /// </summary>
    public partial class FileContentDetailsView : UserControl
    {
        public FileContentDetailsView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Invoke is synchronous, and a Click handler already runs on the UI thread, so the
            // refresh completes before the handler returns.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // FindResource searches this control and its ancestors. The null check catches a
                // resource under that key that is not a CollectionViewSource.
                CollectionViewSource collectionView = FindResource("TradesRecent") as CollectionViewSource;
                if (collectionView != null)
                {
                    collectionView.View.Refresh();
                }
            }));
        }
    }
}
