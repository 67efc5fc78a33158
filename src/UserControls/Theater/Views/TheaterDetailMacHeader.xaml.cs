/*
 * Header control that takes mouse-wheel input away from its children and scrolls the enclosing
 * section scroll viewer instead.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ObroLio.Resources.UserControls.Theater.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

/// <summary>
///     TheaterDetailMacHeader.xaml 的交互逻辑
/// </summary>
public partial class TheaterDetailMacHeader : UserControl
{
    public TheaterDetailMacHeader()
    {
        InitializeComponent();
        PreviewMouseWheel += OnPreviewMouseWheel;
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        TheaterSectionScrollViewer.ScrollParentVertically(this, e);
        // Marking the tunnelling event handled keeps inner scrollable parts from also scrolling on
        // the same wheel turn.
        e.Handled = true;
    }
}
