/*
 * Code-behind for a media picker control that passes scroll-changed event args to its view model's
 * ScrollChangedCommand, and does nothing when the DataContext is another type.
 */
using System.Windows.Controls;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMovieListMediaPickerView : UserControl
{
    public TheaterMovieListMediaPickerView()
    {
        InitializeComponent();
    }

    private void MediaPickerScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is TheaterMovieListMediaPickerViewModel vm)
        {
            vm.ScrollChangedCommand.Execute(e);
        }
    }
}
