/*
 * Keeps a TV detail view's episode list laid out while its bound view model changes. It follows
 * the DataContext, moving its CollectionChanged and PropertyChanged handlers from the old view
 * model to the new one. It forces a measure, arrange and layout pass on the episode ItemsControl
 * when the view loads, becomes visible or its content panel resizes, and when episodes or
 * loading-related properties change. Scrolling and the More menu are passed to shared helpers.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObroLio.Resources.UserControls.Theater.ViewModels;

namespace ObroLio.Resources.UserControls.Theater.Views;

public partial class TheaterTvDetailView : UserControl
{
    private TheaterTvDetailViewModel? _viewModel;

    public TheaterTvDetailView()
    {
        InitializeComponent();
        TheaterDetailViewScrollHelper.Attach(this, DetailScrollViewer);
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        DetailContentPanel.SizeChanged += OnDetailContentSizeChanged;
        IsVisibleChanged += OnIsVisibleChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model first stops a replaced view model from calling into this
        // view; any DataContext of another type leaves no view model hooked.
        UnhookViewModel(_viewModel);
        _viewModel = e.NewValue as TheaterTvDetailViewModel;
        HookViewModel(_viewModel);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RefreshEpisodesLayout();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            RefreshEpisodesLayout();
        }
    }

    private void HookViewModel(TheaterTvDetailViewModel? viewModel)
    {
        if (viewModel == null)
        {
            return;
        }

        viewModel.Episodes.CollectionChanged += OnEpisodesCollectionChanged;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void UnhookViewModel(TheaterTvDetailViewModel? viewModel)
    {
        if (viewModel == null)
        {
            return;
        }

        viewModel.Episodes.CollectionChanged -= OnEpisodesCollectionChanged;
        viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TheaterTvDetailViewModel.HasEpisodeItems)
            || e.PropertyName == nameof(TheaterTvDetailViewModel.IsLoadingEpisodes)
            || e.PropertyName == nameof(TheaterTvDetailViewModel.ShowEpisodesLoading)
            || e.PropertyName == nameof(TheaterTvDetailViewModel.IsLoadingMoreEpisodes))
        {
            // Queued at Loaded priority so the refresh runs after pending data binding and
            // rendering work, not in the middle of the change notification.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RefreshEpisodesLayout));
        }
    }

    private void OnEpisodesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RefreshEpisodesLayout));
    }

    private void OnDetailContentSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Sizes with no width are skipped.
        if (e.NewSize.Width <= 0)
        {
            return;
        }

        RefreshEpisodesLayout();
    }

    private void RefreshEpisodesLayout()
    {
        // Nothing happens while the episode list is hidden or collapsed; otherwise UpdateLayout
        // runs the invalidated measure and arrange at once.
        if (EpisodesItemsControl.Visibility != Visibility.Visible)
        {
            return;
        }

        EpisodesItemsControl.InvalidateMeasure();
        EpisodesItemsControl.InvalidateArrange();
        EpisodesItemsControl.UpdateLayout();
    }

    private void MoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        TheaterDetailMoreMenuHelper.OpenMoreMenu(sender);
        e.Handled = true;
    }
}
