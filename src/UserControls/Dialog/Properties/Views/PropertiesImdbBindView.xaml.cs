/*
 * Code-behind that only loads the view's XAML, adding no behaviour.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Properties.Views
{
    public partial class PropertiesImdbBindView : UserControl
    {
        public PropertiesImdbBindView()
        {
            InitializeComponent();
        }
    }
}
