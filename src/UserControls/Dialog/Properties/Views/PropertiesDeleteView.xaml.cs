/*
 * Code-behind whose only work is loading the view's XAML markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Properties.Views
{
    public partial class PropertiesDeleteView : UserControl
    {
        public PropertiesDeleteView()
        {
            InitializeComponent();
        }
    }
}
