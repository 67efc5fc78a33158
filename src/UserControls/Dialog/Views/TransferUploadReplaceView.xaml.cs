/*
 * Code-behind for a dialog view. The constructor requires an IEventAggregator argument and loads
 * the XAML-defined layout through InitializeComponent.
 */
using Prism.Events;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// TransferUploadReplaceView.xaml 的交互逻辑
    /// </summary>
    public partial class TransferUploadReplaceView : UserControl
    {
        public TransferUploadReplaceView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
        }
    }
}
