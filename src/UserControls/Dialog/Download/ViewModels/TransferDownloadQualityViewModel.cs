/*
 * Dialog view model that shows a list of quality options and returns the one the user picks. The
 * caller passes the list under "value". Picking an item closes with Yes and returns the item under
 * the same key. An HLS item picked while no audio-language priority is set is parked in
 * _pendingQuality, and the audio priority settings dialog is shown. This dialog closes with that
 * item only if the settings dialog answers OK; any other answer leaves it open with nothing
 * chosen. The settings dialog can also be opened from the footer command with no item parked.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using HandyControl.Controls;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using MessageBox = HandyControl.Controls.MessageBox;

namespace ObroLio.Resources.UserControls.Dialog.Download.ViewModels
{
    internal class TransferDownloadQualityViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private List<QualityItemModel> _quality_list = new();
        /// <summary>
        /// Item waiting on the audio-priority dialog; null when that dialog was opened from the
        /// footer command.
        /// </summary>
        private QualityItemModel _pendingQuality;

        public string Title { get; set; } = "Download";

        public TransferDownloadQualityViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            ActionCommand = new DelegateCommand<object>(p =>
            {
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
                else if (p.Equals("OpenAudioPriority"))
                {
                    OpenAudioPriorityDialog(null);
                }
                else if (p is QualityItemModel item)
                {
                    // Streamed (HLS) items need an audio-language priority first; when none is
                    // set, the choice is parked until that dialog answers OK.
                    if (HlsDownloadHelper.IsHlsQualityItem(item) && !AudioLanguagePriorityHelper.IsSet)
                    {
                        _pendingQuality = item;
                        OpenAudioPriorityDialog(item);
                    }
                    else
                    {
                        FinishWithQuality(item);
                    }
                }
            });
        }

        public List<QualityItemModel> Quality_list
        {
            get { return _quality_list; }
            set
            {
                // ShowAudioPriorityFooter is computed from this list, so a new list must also
                // announce that property. SetProperty returns false for the same reference, and
                // then neither notice fires.
                if (SetProperty(ref _quality_list, value))
                    RaisePropertyChanged("ShowAudioPriorityFooter");
            }
        }

        public bool ShowAudioPriorityFooter
        {
            get
            {
                var list = Quality_list;
                // A null list, or one with no HLS items, hides the footer.
                return list != null && list.Any(HlsDownloadHelper.IsHlsQualityItem);
            }
        }

        public DelegateCommand<object> ActionCommand { get; }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            var value = parameters.GetValue<List<QualityItemModel>>("value");
            // A missing parameter keeps the empty list created with the field.
            if (value != null)
                Quality_list = value;
        }

        private void OpenAudioPriorityDialog(QualityItemModel pendingQuality)
        {
            // Passing null clears any earlier parked item, so opening from the footer can never
            // finish a stale choice.
            _pendingQuality = pendingQuality;
            _dialog.ShowDialog(PrismManager.SettingAudioLanguagePriorityView, null, args =>
            {
                // Only an OK answer with a parked item closes this dialog; a cancel leaves the
                // list open for another pick.
                if (args.Result == ButtonResult.OK)
                {
                    if (_pendingQuality != null)
                    {
                        FinishWithQuality(_pendingQuality);
                        // Cleared after use so that a later callback cannot close with the same
                        // item again.
                        _pendingQuality = null;
                    }
                }
            });
        }

        private void FinishWithQuality(QualityItemModel quality)
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes,
                new DialogParameters { { "value", quality } }));
        }
    }
}
