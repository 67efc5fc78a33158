using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Theater.Views;

/// <summary>
///     Interaction logic for TheaterActorDetailView.xaml
/// </summary>
public partial class TheaterActorDetailView : UserControl
{

    /// <summary>
    /// Builds the actor detail view from its XAML.
    /// </summary>
    public TheaterActorDetailView()
    {
        InitializeComponent();
    }
}
