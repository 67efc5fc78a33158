/*
 * View model for the mini player view, matching the full one. It binds to the shared global audio
 * player, and Prism never keeps or reuses an instance.
 */
using Prism.Mvvm;
using Prism.Regions;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.UserControls.SecondLevel.ViewModels;

/// <inheritdoc />
/// <summary>
/// 播放器迷你版的VM
/// </summary>
internal class AudioPlayerMiniViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    /// <summary>
    /// 音频播放器
    /// </summary>
    private PlayerAudioModel _audioPlayer;

    /// <summary>
    /// 全局音频播放器
    /// </summary>
    public PlayerAudioModel AudioPlayer
    {
        // The null check runs once. After that the cached reference is returned, even if the
        // global player is later replaced.
        get => _audioPlayer ??= App.GlobalVariable.AudioPlayer;
        set => SetProperty(ref _audioPlayer, value);
    }

    /// <inheritdoc />
    public bool KeepAlive 
    {
        // False here, together with a false IsNavigationTarget, means Prism creates a fresh view
        // model on each navigation and discards the old one.
        get => false;
    }

    /// <inheritdoc />
    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    /// <inheritdoc />
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    /// <inheritdoc />
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
    }
}
