/*
 * Previews a subtitle item's text beside the subtitle the player holds, and lets the user vote on
 * the item or apply it. Keyed messages either hand over the player's current SubtitlePropertyModel
 * or request a preview. Each request cancels the previous load by swapping its
 * CancellationTokenSource, then copies the current content or downloads and parses SRT text into
 * Property. IsLoading and the parsed result are set on the WPF dispatcher, and failures pass a
 * shared acquire/release guard before a tooltip dialog appears.
 */
#nullable disable

using System.Windows.Threading;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels;

internal class SubtitleVoteViewModel : BindableBase
{
    private readonly IEventAggregator _eventAggregator;
    private readonly IDialogService _dialog;

    public SubtitleVoteViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _eventAggregator = eventAggregator;
        _dialog = dialog;

        // Only messages carrying this view model's key arrive; the handler runs synchronously on
        // the publishing thread and the subscriber is held weakly, so UnloadedCommand unsubscribes
        // explicitly.
        _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg =>
        {
            return msg.Key.Equals(PrismManager.SubtitleVoteViewModel);
        });

        UnloadedCommand = new DelegateCommand<object>(p =>
        {
            CancelPreview();
            _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
        });

        // Does nothing until a "SubtitleProperty" message has arrived. "Return" asks the player
        // view to show its subtitle popup; any other parameter copies the preview's item, text and
        // lines into SubtitleProperty and tells the subtitle list which item is now used.
        SubtitleFunctionSwitchCommand = new DelegateCommand<object>(p =>
        {
            if (SubtitleProperty is not null)
            {
                if (p.Equals("Return"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>{
                        { "PopSubtitle", true },
                    }));

                    SubtitleProperty.Content = SubtitleProperty.Content;
                    return;
                }

                SubtitleProperty.Item = Property.Item;
                SubtitleProperty.ContentText = Property.ContentText;
                SubtitleProperty.Content = Property.Content;

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoSubtitleLstViewModel, new Dictionary<string, object>{
                    { "SubtitleItem", SubtitleProperty.Item },
                }));
            }
        });

        // The vote on the previewed item goes through the subtitle list's support/oppose commands,
        // which send it to the server and update the item's counts.
        SubtitleVoteCommand = new DelegateCommand<object>(p =>
        {
            // "Oppose" runs the oppose command; any other parameter, null included, runs support,
            // both on the previewed Property.Item.
            var subtitleList = VideoSubtitleLstViewModel.GetOrCreate(_eventAggregator, _dialog);
            (p?.Equals("Oppose") == true ? subtitleList.SubtitleOpposeCommand : subtitleList.SubtitleSupportCommand).Execute(Property.Item);
        });
    }

    public SubtitlePropertyModel SubtitleProperty { get; set; }

    public SubtitlePropertyModel Property
    {
        get => _property ??= new SubtitlePropertyModel();
        set => SetProperty(ref _property, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private SubtitlePropertyModel _property;
    private bool _isLoading;
    /// <summary>
    /// Starts live so the first CancelPreview has a source to cancel; after every cancel the field
    /// holds a fresh, uncancelled source.
    /// </summary>
    private CancellationTokenSource _previewCts = new();

    private void OnMessageReceived(KeyDictionary message)
    {
        var value = message.Value;
        if (value is not null)
        {
            // A "SubtitleProperty" entry wins over "SubtitleItem" in the same message; the
            // original-language text is previewed only when "IsTranslated" is a boxed true.
            if (value.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleProperty)
            {
                SubtitleProperty = subtitleProperty;
                return;
            }

            if (value.GetValueOrDefault("SubtitleItem") is SubtitleItemModel subtitleItem)
            {
                var previewOriginal = value.GetValueOrDefault("IsTranslated") is bool isTranslated && isTranslated;
                StartPreview(subtitleItem, previewOriginal);
            }
        }
    }

    public void StartPreview(SubtitleItemModel item, bool previewOriginal)
    {
        CancelPreview();
        // Read after CancelPreview so the load gets the freshly swapped-in token; the returned
        // task is discarded, not awaited.
        var cts = _previewCts;
        _ = LoadPreviewAsync(item, previewOriginal, cts.Token);
    }

    public void CancelPreview()
    {
        // The new source is in place before the old one is cancelled, so StartPreview never picks
        // up a cancelled source; the old token keeps reporting cancellation after Dispose, which
        // stops the older load at its next check.
        var oldCts = Interlocked.Exchange(ref _previewCts, new CancellationTokenSource());
        try
        {
            oldCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        oldCts.Dispose();
    }

    private async Task LoadPreviewAsync(SubtitleItemModel item, bool previewOriginal, CancellationToken token)
    {
        Property.Item = item;
        // Reuse needs SubtitleProperty to have at least one parsed line and non-blank text;
        // otherwise the rules are told nothing is reusable.
        var hasReusableContent = SubtitleProperty?.Content?.Count > 0 && !string.IsNullOrWhiteSpace(SubtitleProperty.ContentText);
        if (SubtitlePreviewContentRules.CanReusePlayingContent(SubtitleProperty?.Item?.sid, item.sid,
                previewOriginal, hasReusableContent))
        {
            Property.ContentText = SubtitleProperty.ContentText;
            Property.Content = SubtitleProperty.Content;
            return;
        }

        var url = SubtitlePreviewContentRules.ResolvePreviewUrl(item.url, item.org_subtitle?.url, previewOriginal);
        if (url is null)
        {
            ShowPreviewFailedOnce(Lang.SubtitleContentBlank, token);
            return;
        }

        await SetLoadingAsync(true);
        try
        {
            // The token is checked around each slow step so a superseded preview returns without
            // writing Property, while finally still clears IsLoading.
            if (token.IsCancellationRequested)
                return;
            var text = await IFHandle.ApiGetRequestAsync(url);
            if (token.IsCancellationRequested)
                return;
            if (!SubtitlePreviewContentRules.IsUsableSrtText(text))
            {
                ShowPreviewFailedOnce(Lang.SubtitlePreviewFailed, token);
                return;
            }

            var parsed = SubtitleOperation.ParseSrtLine(text);
            if (token.IsCancellationRequested)
                return;
            // Text and lines are set together on the UI thread so bindings see a matching pair.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Property.ContentText = text;
                Property.Content = parsed;
            });
            if (parsed.Count == 0)
            {
                ShowPreviewFailedOnce(Lang.SubtitleContentBlank, token);
            }
        }
        catch (Exception)
        {
            ShowPreviewFailedOnce(Lang.SubtitlePreviewFailed, token);
        }
        finally
        {
            await SetLoadingAsync(false);
        }
    }

    /// <summary>
    /// Callers await the UI-thread update; with no running Application the flag is set inline on
    /// the calling thread.
    /// </summary>
    private Task SetLoadingAsync(bool value)
    {
        if (System.Windows.Application.Current is null)
        {
            IsLoading = value;
            return Task.CompletedTask;
        }
        return System.Windows.Application.Current.Dispatcher.InvokeAsync(() => IsLoading = value).Task;
    }

    private void ShowPreviewFailedOnce(string message, CancellationToken token)
    {
        // ShouldReportPreviewFailure receives the cancellation flag, so a superseded preview can
        // be kept silent; once the shared slot is acquired, the dialog is shown now or queued to
        // the UI thread, or the slot is released at once when there is no Application.
        if (SubtitlePreviewContentRules.ShouldReportPreviewFailure(token.IsCancellationRequested))
        {
            if (!SubtitlePreviewContentRules.TryAcquirePreviewErrorDialog())
                return;
            if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
            {
                ShowErrorDialog();
            }
            else if (System.Windows.Application.Current is not null)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(ShowErrorDialog));
            }
            else
            {
                SubtitlePreviewContentRules.ReleasePreviewErrorDialog();
            }
        }

        void ShowErrorDialog()
        {
            try
            {
                // A queued dialog can run after a newer preview cancelled this one, so the slot is
                // released instead of showing a stale error.
                if (token.IsCancellationRequested)
                {
                    SubtitlePreviewContentRules.ReleasePreviewErrorDialog();
                    return;
                }

                // The close callback and the catch both release the slot, so a later failure can
                // acquire it again.
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                {
                    { "Msg", new CodeMsgModel { code = -1, msg = message } },
                    { "IsConfirm", true },
                }, _ => SubtitlePreviewContentRules.ReleasePreviewErrorDialog());
            }
            catch
            {
                SubtitlePreviewContentRules.ReleasePreviewErrorDialog();
            }
        }
    }

    public DelegateCommand<object> UnloadedCommand { get; set; }

    public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }

    public DelegateCommand<object> SubtitleVoteCommand { get; set; }
}
