/*
 * Forwards the actor list scroll viewer's scroll changes to its view model's command.
 */
using System.Windows.Controls;

using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

/// <summary>
///     TheaterActorListView.xaml 的交互逻辑
/// </summary>
public partial class TheaterActorListView : UserControl
{
    public TheaterActorListView()
    {
        InitializeComponent();
    }

    private TheaterActorListViewModel? ViewModel => DataContext as TheaterActorListViewModel;

    private void ActorListScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The full event args go to the command, and nothing happens while the DataContext is not
        // a TheaterActorListViewModel.
        ViewModel?.ScrollChangedCommand.Execute(e);
    }
}
