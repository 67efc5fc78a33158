/*
 * Tracks paging state for a list that loads page by page, with loading flags that views can bind
 * to.
 */
using Prism.Mvvm;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace ObroLio.Resources.Models;


public class LoadingMoreModel : BindableBase
{
    public int IndexPage { get; set; }
    /// <summary>
    /// Read from App.GlobalVariable.ItemCount when the instance is built.
    /// </summary>
    public int Pagelimit { get; set; } = App.GlobalVariable.ItemCount;

    public bool IsLastPage { get; set; }

    private bool _isLoading;

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private bool _isLoadingMore;

    public bool IsLoadingMore
    {
        get => _isLoadingMore;
        set => SetProperty(ref _isLoadingMore, value);
    }

    private bool _isLoadingCache;

    public bool IsLoadingCache
    {
        get => _isLoadingCache;
        set => SetProperty(ref _isLoadingCache, value);
    }

    /// <summary>
    /// True only when no load is running and the last page has not been reached; being computed, it
    /// raises no change notification of its own.
    /// </summary>
    public bool CanUpdateData => !IsLastPage && !IsLoading && !IsLoadingMore && !IsLoadingCache;
}
