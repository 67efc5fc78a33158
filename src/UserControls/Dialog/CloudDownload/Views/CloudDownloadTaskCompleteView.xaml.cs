/*
 * Code-behind with no logic beyond loading its XAML layout; it holds no state and handles no
 * messages.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.CloudDownload.Views
{
    /// <summary>
    /// CloudDownloadTaskCompleteView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudDownloadTaskCompleteView : UserControl
    {
        public CloudDownloadTaskCompleteView()
        {
            InitializeComponent();
        }
    }
}
