/*
 * Adjusts the subtitle font size one step at a time on the shared SubtitlePropertyModel. The model
 * arrives through a message addressed to this view model and is exposed with change notification.
 * The size command changes it in place, and the switch command returns to the font settings view.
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

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    class SubtitleFontSizeViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        private SubtitlePropertyModel _subtitleProperty;
        public SubtitlePropertyModel SubtitleProperty
        {
            get { return _subtitleProperty; }
            set { SetProperty(ref _subtitleProperty, value); }
        }

        public DelegateCommand<object> UnloadedCommand { get; set; }

        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }

        public DelegateCommand<object> SubtitleFontSizeCommand { get; set; }


        public SubtitleFontSizeViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, option: ThreadOption.PublisherThread, keepSubscriberReferenceAlive: false,
                filter: (KeyDictionary msg) =>
                {
                    return msg.Key.Equals(PrismManager.SubtitleFontSizeViewModel);
                });

            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });

            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // Only "Return" is handled. The parameter must be non-null because Equals is
                // called on it.
                if (p.Equals("Return"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch",PrismManager.SubtitleFontSettingsView}
                        }));
                }
            });

            // Each instance has its own lock, captured by the command, so size changes from this
            // view model run one after another.
            object monitor = new object();
            SubtitleFontSizeCommand = new DelegateCommand<object>((p) =>
            {
                lock (monitor)
                {
                    // Nothing changes until a model has been received.
                    if (SubtitleProperty != null)
                    {
                        // "Decrease" lowers the size but never below 1: a size of 2 becomes 1, and
                        // 1 stays 1. Any other parameter raises the size by one, with no upper
                        // limit.
                        if (p.Equals("Decrease"))
                        {
                            if (SubtitleProperty.FontSize > 1)
                            {
                                SubtitleProperty.FontSize--;
                            }
                        }
                        else
                        {
                            SubtitleProperty.FontSize++;
                        }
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
                    // Replaces the held model with the one in the message and raises the change
                    // notification, so bindings follow the new instance.
                    SubtitleProperty = subtitleProperty;
                }
            }
        }
    }
}
