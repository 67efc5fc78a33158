using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// A grid with an overlay rectangle on top of its content, collapsed until a view shows it.
    /// UIHelper.IsPressedMouseMove starts a file drag only over a GridRect whose rect is collapsed.
    /// </summary>
    public class GridRect : Grid
    {
        public readonly Rectangle rect = new Rectangle { Visibility = Visibility.Collapsed };

        public GridRect()
        {
            SetZIndex(rect, 1);
            Children.Add(rect);
        }
    }
}
