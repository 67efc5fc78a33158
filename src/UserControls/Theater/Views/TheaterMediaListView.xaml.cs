/*
 * Media list code-behind that forwards each scroll change, with its event args, to the view
 * model's ScrollChangedCommand; nothing happens when DataContext is null or another type.
 */
using System.Windows;
using System.Windows.Controls;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterMediaListView : UserControl
{
    public TheaterMediaListView()
    {
        InitializeComponent();
    }

    private void MediaListScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is TheaterMediaListViewModel viewModel)
            viewModel.ScrollChangedCommand.Execute(e);
    }
}
