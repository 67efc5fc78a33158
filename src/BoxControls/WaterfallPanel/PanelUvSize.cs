/*
 * Stores a size as a scroll-direction length U and a cross length V. Width and Height map to one
 * or the other according to the orientation fixed at construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObroLio.Resources.BoxControls.WaterfallPanel;

internal struct PanelUvSize
{
    private readonly Orientation _orientation;

    /// <summary>
    /// Builds a Size from U and V directly, not from Width and Height, so for Vertical orientation
    /// it is (Height, Width).
    /// </summary>
    public Size ScreenSize => new(U, V);

    /// <summary>
    /// 在滚动方向上的长度
    /// </summary>
    public double U { get; set; }

    /// <summary>
    /// 在非滚动方向上的长度
    /// </summary>
    public double V { get; set; }

    /// <summary>
    /// 横向长度
    /// </summary>
    public double Width
    {
        // Example: Vertical with width 100 and height 50 stores U = 50 and V = 100.
        get => _orientation == Orientation.Horizontal ? U : V;
        private set
        {
            if (_orientation == Orientation.Horizontal)
                U = value;
            else
                V = value;
        }
    }

    /// <summary>
    /// 竖向长度
    /// </summary>
    public double Height
    {
        get => _orientation == Orientation.Horizontal ? V : U;
        private set
        {
            if (_orientation == Orientation.Horizontal)
                V = value;
            else
                U = value;
        }
    }

    public PanelUvSize(Orientation orientation, double width, double height)
    {
        // Both are set before the setters run, since a struct constructor must assign its fields
        // before calling instance members.
        U = V = 0;
        _orientation = orientation;
        Width = width;
        Height = height;
    }

    public PanelUvSize(Orientation orientation, Size size)
    {
        U = V = 0;
        _orientation = orientation;
        Width = size.Width;
        Height = size.Height;
    }

    public PanelUvSize(Orientation orientation)
    {
        U = V = 0;
        _orientation = orientation;
    }
}
