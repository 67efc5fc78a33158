/*
 * Front panel for subtitle appearance: it routes the user to the sub-views, opens colour pickers
 * for text and background, and requests the on-screen position adjustment. The
 * SubtitlePropertyModel arrives through a message addressed to this view model and is exposed with
 * change notification. Colour strings sent in later messages are applied to it directly. Each
 * colour dialog saves the current value before opening and restores it unless the dialog closes
 * with Yes.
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
    class SubtitleFontSettingsViewModel : BindableBase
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


        public SubtitleFontSettingsViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, option: ThreadOption.PublisherThread, keepSubscriberReferenceAlive: false,
                filter: (KeyDictionary msg) =>
                {
                    return msg.Key.Equals(PrismManager.SubtitleFontSettingsViewModel);
                });

            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });

            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // "Return" goes back to the control view. The named cases below are actions, and
                // any other value is passed on as a view name.
                if (p.Equals("Return"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch", PrismManager.SubtitleControlView}
                        }));
                }
                else
                {
                    // Both colour cases do nothing until a model has been received.
                    if (p.Equals("Foreground"))
                    {
                        if (SubtitleProperty != null)
                        {
                            // Saved before the dialog opens; the dialog also receives the current
                            // colour as its starting value.
                            var strForeground = SubtitleProperty.Foreground;
                            _dialog.ShowDialog(PrismManager.ColorPickerView, new DialogParameters
                            {
                                { "Title", "Foreground" },
                                { "Color", SubtitleProperty.Foreground }
                            }, (args) =>
                            {
                                // Only a Yes result keeps the picked colour, read from the
                                // dialog's Foreground parameter. Any other result writes the saved
                                // value back, which undoes anything set while the dialog was open,
                                // such as a Foreground message handled in OnMessageReceived.
                                if (args.Result == ButtonResult.Yes)
                                {
                                    SubtitleProperty.Foreground = args.Parameters.GetValue<string>("Foreground");
                                }
                                else
                                {
                                    SubtitleProperty.Foreground = strForeground;
                                }
                            });
                        }
                    }
                    else if (p.Equals("Background"))
                    {
                        if (SubtitleProperty != null)
                        {
                            // Holds the Background value despite its name. This case works like
                            // the foreground case but uses the Background keys.
                            var strForeground = SubtitleProperty.Background;
                            _dialog.ShowDialog(PrismManager.ColorPickerView, new DialogParameters
                            {
                                { "Title", "Background" },
                                { "Color", SubtitleProperty.Background }
                            }, (args) =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    SubtitleProperty.Background = args.Parameters.GetValue<string>("Background");
                                }
                                else
                                {
                                    SubtitleProperty.Background = strForeground;
                                }
                            });
                        }
                    }
                    else if(p.Equals("Position"))
                    {
                        // Two messages are sent in order to the subtitle content view model: first
                        // the switch to the control view, then a Position flag.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch", PrismManager.SubtitleControlView}
                        }));
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "Position", true}
                        }));
                    }
                    else
                    {
                        // Fallback: the parameter itself is sent as the name of the view to show.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch", p}
                        }));
                    }
                }
            });

        }

        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> keyValuePairs)
            {
                // A message carrying a model replaces the current one. Otherwise, colour updates
                // apply only if a model is already held.
                if (keyValuePairs.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleProperty)
                {
                    SubtitleProperty = subtitleProperty;
                }
                else
                {
                    if (SubtitleProperty != null)
                    {
                        // Foreground is checked first, so a message with both keys changes only
                        // the foreground. Values that are not strings are ignored.
                        if (keyValuePairs.GetValueOrDefault("Foreground") is string strForeground)
                        {
                            SubtitleProperty.Foreground = strForeground;
                        }
                        else if (keyValuePairs.GetValueOrDefault("Background") is string strBackground)
                        {
                            SubtitleProperty.Background = strBackground;
                        }
                    }
                }
            }
        }
    }
}
