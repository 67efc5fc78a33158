/*
 * Code-behind for the offline directory view. Its constructor takes an event aggregator, then
 * loads the XAML layout.
 */
using Prism.Events;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoDirectory.Views
{
    /// <summary>
    /// FileInfoOfflineView.xaml 的交互逻辑
    /// </summary>
    public partial class FileInfoOfflineView : UserControl
    {
        public FileInfoOfflineView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
        }
    }
}
