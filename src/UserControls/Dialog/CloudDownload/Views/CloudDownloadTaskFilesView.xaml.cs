/*
 * Only loads the XAML layout; this view's code-behind keeps no state and subscribes to no
 * messages.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.CloudDownload.Views
{
    /// <summary>
    /// CloudDownloadTaskFilesView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudDownloadTaskFilesView : UserControl
    {
        public CloudDownloadTaskFilesView()
        {
            InitializeComponent();
        }
    }
}
