/*
 * Code-behind that only loads its XAML layout; unlike the home and select views it subscribes to
 * no messages.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.CloudDownload.Views
{
    /// <summary>
    /// CloudDownloadTaskActiveView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudDownloadTaskActiveView : UserControl
    {
        public CloudDownloadTaskActiveView()
        {
            InitializeComponent();
        }
    }
}
