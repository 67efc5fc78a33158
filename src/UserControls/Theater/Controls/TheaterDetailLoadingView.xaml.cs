/*
 * A loading overlay whose OverlayGrid background follows the UseSolidBackground dependency
 * property, which defaults to true. When true, it uses the brush found under the resource key
 * MainWindow.Dynamic.Content.Background, or Transparent if no such brush is found. Otherwise the
 * background stays transparent.
 */
namespace ObroLio.Resources.UserControls.Theater.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

public partial class TheaterDetailLoadingView : UserControl
{
    public static readonly DependencyProperty UseSolidBackgroundProperty =
        DependencyProperty.Register(nameof(UseSolidBackground), typeof(bool), typeof(TheaterDetailLoadingView),
            new PropertyMetadata(true, OnUseSolidBackgroundChanged));

    public bool UseSolidBackground
    {
        get => (bool)GetValue(UseSolidBackgroundProperty);
        set => SetValue(UseSolidBackgroundProperty, value);
    }

    public TheaterDetailLoadingView()
    {
        InitializeComponent();
        // The default is applied once here, because the change callback does not fire for a value
        // that never changes from its default.
        UpdateBackground(UseSolidBackground);
    }

    private static void OnUseSolidBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TheaterDetailLoadingView view && e.NewValue is bool useSolid)
        {
            view.UpdateBackground(useSolid);
        }
    }

    private void UpdateBackground(bool useSolid)
    {
        if (OverlayGrid == null)
        {
            return;
        }

        OverlayGrid.Background = useSolid
            ? TryFindResource("MainWindow.Dynamic.Content.Background") as Brush ?? Brushes.Transparent
            : Brushes.Transparent;
    }
}
}
