/*
 * Code-behind that only loads the view's XAML; it adds no behaviour.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Properties.Views
{
    public partial class PropertiesScreenshotView : UserControl
    {
        public PropertiesScreenshotView()
        {
            InitializeComponent();
        }
    }
}
