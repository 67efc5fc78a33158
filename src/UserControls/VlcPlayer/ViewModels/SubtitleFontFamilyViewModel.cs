/*
 * Offers the installed font families as a list and applies the one the user picks to the shared
 * subtitle property model. The list is read once from the system's installed fonts when the
 * instance is built. A SubtitlePropertyModel arrives through a message addressed to this view
 * model. Choosing a font sends the content view model back to the font settings view and writes
 * the font's name into that model.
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
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    class SubtitleFontFamilyViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        /// <summary>
        /// Plain auto-property: replacing it raises no change notification, unlike the model
        /// property in the font settings view model.
        /// </summary>
        public SubtitlePropertyModel SubtitleProperty { get; set; }

        public DelegateCommand<object> UnloadedCommand { get; set; }

        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }

        public DelegateCommand<object> SubtitleFontSelectionChangedCommand { get; set; }

        private List<FontFamily> _font;
        public List<FontFamily> Font
        {
            get { return _font; }
            set { SetProperty(ref _font, value); }
        }


        public SubtitleFontFamilyViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // Holds System.Drawing FontFamily objects, filled once. Fonts installed later appear
            // only in a new instance.
            Font = new List<FontFamily>(new InstalledFontCollection().Families);

            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, option: ThreadOption.PublisherThread, keepSubscriberReferenceAlive: false,
                filter: (KeyDictionary msg) =>
                {
                    return msg.Key.Equals(PrismManager.SubtitleFontFamilyViewModel);
                });

            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });

            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // Only "Return" is handled; any other parameter does nothing. The parameter must
                // be non-null because Equals is called on it.
                if (p.Equals("Return"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                        new Dictionary<string, object>
                        {
                            { "SubtitleSwitch",PrismManager.SubtitleFontSettingsView}
                        }));
                }
            });

            SubtitleFontSelectionChangedCommand = new DelegateCommand<object>((p) =>
            {
                // AddedItems is empty when a change only removes a selection, so such changes are
                // ignored.
                if (p is SelectionChangedEventArgs e
                    && e.AddedItems.Count > 0)
                {
                    if (e.AddedItems[0] is FontFamily font)
                    {
                        // The view switch is sent even if no property model has arrived yet; in
                        // that case the chosen font is not stored.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                            new Dictionary<string, object>
                            {
                                { "SubtitleSwitch", PrismManager.SubtitleFontSettingsView}
                            }));

                        if (SubtitleProperty != null)
                        {
                            // Only the family name is stored, as a string, on the model shared
                            // with the other subtitle view models.
                            SubtitleProperty.FontFamily = font.Name;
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
                    // The model is kept by reference, so edits made here are visible to every
                    // holder of the same instance.
                    SubtitleProperty = subtitleProperty;
                }
            }
        }
    }
}
