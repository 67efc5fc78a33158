/*
 * Code-behind for a WPF user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Hidden.Views;

public partial class HiddenEmailView : UserControl
{
    public HiddenEmailView()
    {
        InitializeComponent();
    }
}
