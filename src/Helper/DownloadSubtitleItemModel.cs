/*
 * Wraps a subtitle model as a bindable list entry that tracks whether it is already downloaded or
 * selected, and derives check-mark visibility from both.
 */
using ObroLio.Resources.Models;
using Prism.Mvvm;
using System.Linq;

namespace ObroLio.Resources.Helper;

/// <summary>
/// 字幕列表项（包装 <see cref="SubtitleItemModel"/> 并维护选中状态）。
/// </summary>
public class DownloadSubtitleItemModel : BindableBase
{
    private bool _isAlreadyDownloaded;
    private bool _isSelected;

    public SubtitleItemModel Source { get; init; } = new();

    public bool IsAlreadyDownloaded
    {
        get => _isAlreadyDownloaded;
        // Both derived check flags depend on this value, so both are notified, but only when the
        // value actually changes.
        set
        {
            if (SetProperty(ref _isAlreadyDownloaded, value))
            {
                RaisePropertyChanged(nameof(ShowUnselectedCheck));
                RaisePropertyChanged(nameof(ShowSelectedCheck));
            }
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                RaisePropertyChanged(nameof(ShowUnselectedCheck));
                RaisePropertyChanged(nameof(ShowSelectedCheck));
            }
        }
    }

    /// <summary>
    /// An already-downloaded item shows neither check, whatever IsSelected holds.
    /// </summary>
    public bool ShowUnselectedCheck => !IsAlreadyDownloaded && !IsSelected;

    public bool ShowSelectedCheck => !IsAlreadyDownloaded && IsSelected;

    /// <summary>
    /// Falls back to the last URL segment, e.g. ".../subs/en.srt" gives "en.srt"; a null URL gives
    /// an empty string.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Source.name)
            ? Source.url?.Split('/').LastOrDefault() ?? string.Empty
            : Source.name;
}
