using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.Dialog.Views;

/// <summary>
///     Interaction logic for ColorPickerView.xaml
/// </summary>
public partial class ColorPickerView : UserControl
{
    /// <summary>
    /// Builds the colour picker dialog view from its XAML.
    /// </summary>
    public ColorPickerView()
    {
        InitializeComponent();
    }
}
