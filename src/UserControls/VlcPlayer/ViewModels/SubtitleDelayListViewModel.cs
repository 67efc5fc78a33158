/*
 * Shows a subtitle's entries as a list and lets the user pick one as the sync point for the
 * subtitle delay. A SubtitlePropertyModel arrives through a MessageSentEvent addressed to this
 * view model's key, and its Content list becomes the bound list. The switch command sends messages
 * to the subtitle content view model: either a request to show the recommend view, or a request to
 * show the control view followed by the selected entry's start time as the new delay.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    class SubtitleDelayListViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        public SubtitlePropertyModel SubtitleProperty { get; set; }


        private List<SrtModel> _content;
        public DelegateCommand<object> UnloadedCommand { get; set; }

        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }

        public List<SrtModel> Content
        {
            get { return _content; }
            set { SetProperty(ref _content, value); }
        }

        public SubtitleDelayListViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // Only messages whose key matches this view model are delivered. They run on the
            // publishing thread, and the subscription is held weakly, so it does not keep this
            // instance alive.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, option: ThreadOption.PublisherThread, keepSubscriberReferenceAlive: false,
                filter: (KeyDictionary msg) =>
                {
                    return msg.Key.Equals(PrismManager.SubtitleDelayListViewModel);
                });

            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                // Runs when the view unloads; after this, property messages no longer reach this
                // instance.
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });

            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // Any parameter other than "Return" counts as confirming a choice. The parameter
                // must be non-null because Equals is called on it.
                if (p.Equals("Return"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch",PrismManager.SubtitleDelayRecommendView}
                        }));
                }
                else
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch", PrismManager.SubtitleControlView}
                        }));

                    // The view switch is sent first, whether or not anything is selected. The
                    // delay message follows only when Content is non-null and an entry is
                    // selected; if several are selected, the first one is used.
                    if (Content?.FirstOrDefault(x => x.IsSelected) is SrtModel srt)
                    {
                        // The entry's BeginTime is sent as is; no offset is worked out here.
                        var delay = srt.BeginTime;
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                            new Dictionary<string, object>
                            {
                                { "Delay", delay}
                            }));
                    }
                }
            });
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> keyValuePairs)
            {
                if (keyValuePairs.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleProperty)
                {
                    SubtitleProperty = subtitleProperty;

                    // Content is taken by reference from the incoming model. A message without a
                    // SubtitlePropertyModel under that key leaves both properties unchanged.
                    Content = SubtitleProperty.Content;
                }
            }
        }
    }
}
