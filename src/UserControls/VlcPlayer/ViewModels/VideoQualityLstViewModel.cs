/*
 * Backs the player's quality picker list. It receives a quality list through MessageSentEvent
 * messages keyed to itself and normalizes that list for display. A clicked item closes the popup,
 * passes playability and VIP checks, becomes the only selected item, has its quality saved and is
 * published to the player view model. On construction it broadcasts an Unsubscribe message to its
 * own key before subscribing, so an earlier instance still listening drops its handler while this
 * one is not yet subscribed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    internal class VideoQualityLstViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        private QualityLstModel _qualityLst = new() { list = [] };

        public QualityLstModel QualityLst
        {
            get => _qualityLst;
            set
            {
                // A null model becomes an empty one and a null list becomes empty, so QualityItems
                // never returns null from these paths.
                var model = value ?? new QualityLstModel();
                model.list ??= [];
                VideoQualityHelper.PrepareQualityListForDisplay(model);
                if (SetProperty(ref _qualityLst, model))
                {
                    // QualityItems reads the current model's list, so it must be re-announced
                    // whenever the model instance is replaced.
                    RaisePropertyChanged(nameof(QualityItems));
                }
            }
        }

        public IList<QualityItemModel> QualityItems => _qualityLst.list;

        public VideoQualityLstViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoQualityLstViewModel, new Dictionary<string, object>() { { "Unsubscribe", null } }));
            // The handler runs on the publisher's thread and is held by a weak reference. The
            // filter passes only messages keyed to this view model.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, message => message.Key.Equals(PrismManager.VideoQualityLstViewModel));

            ListViewItemMouseDownCommand = new DelegateCommand<object>(p =>
            {
                if (p is QualityItemModel item)
                {
                    // The popup is closed before any check, so clicking an already selected or
                    // unplayable item still dismisses it.
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new Dictionary<string, object>() { { "PopVideoQuality", false } }));

                    if (!item.IsSelected)
                    {
                        if (!VideoQualityHelper.HasPlayableSource(item))
                        {
                            VideoQualityHelper.ShowHighQualityUnavailable(_dialog);
                            return;
                        }

                        // A VIP-only quality opens the plan page for a user whose is_vip is 0,
                        // unless a local playback file exists. When UserInfo is null, the
                        // comparison is false and the item proceeds.
                        if (item.vip_only != 0 && App.GlobalVariable.UserInfo?.is_vip == 0)
                        {
                            if (!VideoQualityHelper.HasLocalPlaybackFile(item))
                            {
                                Process.Start(new ProcessStartInfo("https://www.vendor.example/plan") { UseShellExecute = true });
                                return;
                            }
                        }

                        foreach (var i in QualityItems)
                        {
                            // Selection is matched by reference, so exactly the clicked item ends
                            // up selected.
                            i.IsSelected = ReferenceEquals(i, item);
                        }

                        var playbackUrl = VideoQualityHelper.ResolvePlaybackUrl(item);
                        item.download_url = playbackUrl;
                        // The quality is persisted as the integer value of qly.
                        UserInfoDatabase.SetItem("Quality", $"{(int)item.qly}");
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "VideoInfo", item } }));
                    }
                }
            });
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            var dict = message.Value;
            if (dict is not null)
            {
                if (dict.ContainsKey("Unsubscribe"))
                {
                    // A fresh instance sends this message to the same key, so an older instance
                    // unsubscribes here and stops handling list updates.
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                    return;
                }

                if (dict.GetValueOrDefault("QualityLst") is QualityLstModel qualityLst)
                {
                    qualityLst.list ??= [];
                    VideoQualityHelper.PrepareQualityListForDisplay(qualityLst);
                    // The setter raises notifications only when this is a different model
                    // instance.
                    QualityLst = qualityLst;
                }
            }
        }

        public DelegateCommand<object> UnloadedCommand { get; set; }

        public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }
    }
}
