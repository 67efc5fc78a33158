/*
 * Defines the options and groupings shown in a media filter dialog. Each option carries its
 * section kind, a label, an arbitrary tag object, optional flag-icon data and a selection state.
 * Only the selection state raises change notifications. A section pairs a title with an observable
 * collection of its options, filled once from the sequence passed to the constructor.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObroLio.Resources.UserControls.Theater.Models;

namespace ObroLio.Resources.UserControls.Theater.ViewModels;

/// <summary>
/// 媒体筛选选项。
/// </summary>
internal sealed class TheaterMediaFilterOptionViewModel : BindableBase
{
    private bool _isSelected;

    public TheaterMediaFilterOptionViewModel(
        TheaterMediaFilterSectionKind sectionKind,
        string displayText,
        object tag,
        bool isSelected,
        bool showFlag = false,
        string flagUrl = null)
    {
        SectionKind = sectionKind;
        DisplayText = displayText;
        Tag = tag;
        _isSelected = isSelected;
        ShowFlag = showFlag;
        FlagUrl = flagUrl;
    }

    public TheaterMediaFilterSectionKind SectionKind { get; }

    public string DisplayText { get; }

    public object Tag { get; }

    /// <summary>是否显示旗帜图标。</summary>
    public bool ShowFlag { get; }

    /// <summary>旗帜图标 URL。</summary>
    public string FlagUrl { get; }

    /// <summary>
    /// SetProperty raises PropertyChanged only when the new value differs from the stored one. All
    /// other option properties are fixed at construction.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// 媒体筛选分区。
/// </summary>
internal sealed class TheaterMediaFilterSectionViewModel : BindableBase
{
    public TheaterMediaFilterSectionViewModel(
        string title,
        IEnumerable<TheaterMediaFilterOptionViewModel> options)
    {
        Title = title;
        // The given sequence is copied into a new collection, so later changes to the source are
        // not seen. Add or remove options through Options itself.
        Options = new ObservableCollection<TheaterMediaFilterOptionViewModel>(options);
    }

    public string Title { get; }

    public ObservableCollection<TheaterMediaFilterOptionViewModel> Options { get; }
}
