/*
 * Dialog listing the files of one media item that can be downloaded, built from the "Media" and
 * "Files" dialog parameters. Each file becomes a TheaterDownloadFileItemModel. Its download state
 * is refreshed when the dialog opens, after a download is started from the dialog, and whenever a
 * MessageSentEvent carrying "DownloadStatusChanged" arrives. Closing the dialog detaches download
 * tracking from every item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    internal sealed class TheaterFileDownloadViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        private TheaterMediaModel _media;

        public ObservableCollection<TheaterDownloadFileItemModel> Files { get; } = new ObservableCollection<TheaterDownloadFileItemModel>();

        public TheaterFileDownloadViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // Closing reports ButtonResult.No and returns no parameters.
            CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
            DownloadFileCommand = new DelegateCommand<TheaterDownloadFileItemModel>(async item =>
            {
                // Nothing happens before OnDialogOpened has set _media, or when no item is given.
                if (_media == null || item == null)
                {
                    return;
                }
                await TheaterDownloadHelper.StartDownloadAsync(_media, item.File, _dialog, null, -1);
                // Refreshes right after the helper returns instead of waiting for a status
                // message.
                item.RefreshDownloadState();
            });
            DownloadProgressCommand = new DelegateCommand<TheaterDownloadFileItemModel>(item =>
            {
                if (item == null)
                {
                    return;
                }
                TheaterDownloadHelper.ShowDownloadProgressActions(item, _dialog);
            });

            // Subscribes once, in the constructor, on the UI thread with
            // keepSubscriberReferenceAlive false. The filter checks only for the
            // "DownloadStatusChanged" entry, so that message from any sender refreshes every item.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnDownloadStatusChanged, ThreadOption.UIThread, false,
                msg => msg.Value.ContainsKey("DownloadStatusChanged"));
        }

        public DelegateCommand CloseCommand { get; }
        public DelegateCommand<TheaterDownloadFileItemModel> DownloadFileCommand { get; }
        public DelegateCommand<TheaterDownloadFileItemModel> DownloadProgressCommand { get; }
        /// <summary>
        /// Shows generic download text until a media item is set. OnDialogOpened raises this
        /// property after setting it.
        /// </summary>
        public string Title => _media?.title ?? Lang.TheaterDetailDownload;
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
            foreach (TheaterDownloadFileItemModel item in Files)
            {
                item.DetachDownloadTracking();
            }
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            _media = parameters.GetValue<TheaterMediaModel>("Media");
            // Clears any previous items before the new list is built.
            Files.Clear();
            // A missing "Files" parameter gives an empty list, so the dialog opens with no rows.
            List<FileInfoModel> files = parameters.GetValue<List<FileInfoModel>>("Files") ?? new List<FileInfoModel>();
            foreach (FileInfoModel file in files)
            {
                var item = new TheaterDownloadFileItemModel { File = file };
                item.RefreshDownloadState();
                Files.Add(item);
            }
            RaisePropertyChanged(nameof(Title));
        }

        private void OnDownloadStatusChanged(KeyDictionary message)
        {
            foreach (TheaterDownloadFileItemModel item in Files)
            {
                item.RefreshDownloadState();
            }
        }
    }
}
