/*
 * Dialog view model for choosing subtitles of one download item and saving them to disk. On
 * opening it fetches the item's subtitle languages in the background, keeps those with at least
 * one subtitle and selects the first. Each language change rebuilds CurrentItems and marks entries
 * whose target file already exists as downloaded, so they cannot be selected. Saving and remote
 * previews run through the loading dialog, which is handed the task. After a save the list is
 * rebuilt, the download model is notified and the transfer view is told to refresh.
 * RefreshCommands must follow every change to items or selection to keep button text and enabled
 * states current.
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
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObroLio.Resources.Interface;
using System.Windows;
using ButtonResult = Prism.Services.Dialogs.ButtonResult;

namespace ObroLio.Resources.UserControls.Dialog.Download.ViewModels
{
    internal sealed class TransferSubtitlesDownloadViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Download item passed in by the opener; while it is null, loading, saving and preview do
        /// nothing.
        /// </summary>
        private DownloadModel _download;
        private SubtitleLangItemModel _selectedLanguage;
        private bool _isLoading;
        private string _errorMessage;

        public ObservableCollection<SubtitleLangItemModel> Languages { get; } = new();

        public ObservableCollection<DownloadSubtitleItemModel> CurrentItems { get; } = new();

        public DelegateCommand CloseCommand { get; }

        public DelegateCommand SelectAllCommand { get; }

        public DelegateCommand DownloadCommand { get; }

        public DelegateCommand<DownloadSubtitleItemModel> PreviewCommand { get; }

        public DelegateCommand<SubtitleLangItemModel> SelectLanguageCommand { get; }

        public DelegateCommand<DownloadSubtitleItemModel> ToggleItemCommand { get; }

        public SubtitleLangItemModel SelectedLanguage
        {
            get { return _selectedLanguage; }
            set
            {
                // The item list is rebuilt only when the language actually changes.
                if (SetProperty(ref _selectedLanguage, value))
                    ReloadCurrentItems();
            }
        }

        public string Title => "Subtitles";

        public bool IsLoading
        {
            get { return _isLoading; }
            private set { SetProperty(ref _isLoading, value); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            private set { SetProperty(ref _errorMessage, value); }
        }

        /// <summary>
        /// The label reads "Deselect All" only when at least one pending item exists and all
        /// pending items are selected.
        /// </summary>
        public string SelectAllText => IsAllPendingSelected ? "Deselect All" : "Select All";

        public string DownloadButtonText =>
            SelectedPendingCount <= 0 ? "Download" : $"Download({SelectedPendingCount})";

        /// <summary>
        /// Counts selected items that are not yet on disk; an already downloaded item never counts,
        /// even when flagged as selected.
        /// </summary>
        public int SelectedPendingCount => CurrentItems.Count(x => x.IsSelected && !x.IsAlreadyDownloaded);

        /// <summary>
        /// An empty pending list counts as not all selected, so with nothing pending the label
        /// stays "Select All".
        /// </summary>
        private bool IsAllPendingSelected =>
            CurrentItems.Where(x => !x.IsAlreadyDownloaded).ToList() is { Count: > 0 } pending &&
            pending.All(x => x.IsSelected);

        public TransferSubtitlesDownloadViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
            // Select All is enabled only while some item is not yet downloaded; Download is
            // enabled only while at least one such item is selected.
            SelectAllCommand = new DelegateCommand(ToggleSelectAll, () => CurrentItems.Any(x => !x.IsAlreadyDownloaded));
            DownloadCommand = new DelegateCommand(DownloadSelected, () => SelectedPendingCount > 0);
            PreviewCommand = new DelegateCommand<DownloadSubtitleItemModel>(PreviewSubtitle);
            SelectLanguageCommand = new DelegateCommand<SubtitleLangItemModel>(SelectLanguage);
            ToggleItemCommand = new DelegateCommand<DownloadSubtitleItemModel>(ToggleItem);
        }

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
            _download = parameters.GetValue<DownloadModel>("Download");
            // Not awaited, so the dialog opens at once and LoadAsync reports its progress through
            // IsLoading and ErrorMessage.
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            // With no item there is nothing to fetch, and IsLoading never turns on.
            if (_download == null)
            {
                ErrorMessage = "Invalid download item";
                return;
            }

            IsLoading = true;
            ErrorMessage = null;

            try
            {
                // The collection and property updates that follow are run through the application
                // dispatcher.
                var list = await DownloadSubtitleHelper.FetchSubtitleListAsync(_download).ConfigureAwait(true);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Languages.Clear();
                    if (list?.srt_list != null)
                    {
                        // Languages with a null or empty subtitle list are dropped. For example, a
                        // fetch of three languages where one has no subtitles shows two.
                        foreach (var lang in list.srt_list.Where(x => x.subtitles?.Count > 0))
                            Languages.Add(lang);
                    }

                    // Selecting the first language rebuilds CurrentItems through the
                    // SelectedLanguage setter.
                    if (Languages.Count == 0)
                        ErrorMessage = "No subtitles";
                    else
                        SelectedLanguage = Languages[0];

                    IsLoading = false;
                });
            }
            catch (Exception ex)
            {
                // A failed fetch shows the exception message and leaves Languages as it was,
                // because the clear step never ran.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ErrorMessage = ex.Message;
                    IsLoading = false;
                });
            }
        }

        private void SelectLanguage(SubtitleLangItemModel language)
        {
            // A null argument is ignored and the current language stays selected.
            if (language == null)
                return;

            SelectedLanguage = language;
        }

        private void ReloadCurrentItems()
        {
            // The list is cleared first, so a missing item or language leaves it empty, and any
            // earlier selection is dropped on every rebuild.
            CurrentItems.Clear();
            if (_download == null || SelectedLanguage?.subtitles == null)
            {
                RefreshCommands();
                return;
            }

            foreach (var sub in SelectedLanguage.subtitles)
            {
                // IsAlreadyDownloaded is set by whether a file exists at the path this download
                // writes to. The check runs only during a rebuild, so files written later appear
                // only after the next reload.
                var path = DownloadSubtitleHelper.BuildSubtitleFilePath(_download, sub);
                CurrentItems.Add(new DownloadSubtitleItemModel
                {
                    Source = sub,
                    IsAlreadyDownloaded = File.Exists(path)
                });
            }

            RefreshCommands();
        }

        private void ToggleItem(DownloadSubtitleItemModel item)
        {
            // Already downloaded items cannot be toggled.
            if (item == null || item.IsAlreadyDownloaded)
                return;

            item.IsSelected = !item.IsSelected;
            RefreshCommands();
        }

        private void ToggleSelectAll()
        {
            // If all pending items are selected, this clears them. Otherwise, even when only some
            // are selected, it selects every pending item.
            var selectAll = !IsAllPendingSelected;
            foreach (var item in CurrentItems.Where(x => !x.IsAlreadyDownloaded))
                item.IsSelected = selectAll;

            RefreshCommands();
        }

        private void DownloadSelected()
        {
            if (_download == null)
                return;

            var selected = CurrentItems
                .Where(x => x.IsSelected && !x.IsAlreadyDownloaded)
                .Select(x => x.Source)
                .ToList();
            if (selected.Count == 0)
                return;

            // The save task is created here and handed to the loading dialog under "task". The
            // callback runs whatever result the dialog returns.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                {
                    "task", DownloadSubtitleHelper.SaveSubtitlesAsync(_download, selected)
                }
            }, _ =>
            {
                // The rebuild re-checks the disk, so newly saved subtitles become downloaded
                // entries and every selection is reset.
                ReloadCurrentItems();
                _download.NotifySubtitleStateChanged();
                // Tells the transfer view to refresh, using the "CollectionViewSourceDownload" key
                // with a null value.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.TransferUseView,
                    new Dictionary<string, object> { { "CollectionViewSourceDownload", null } }));
                RefreshCommands();
            });
        }

        private void PreviewSubtitle(DownloadSubtitleItemModel item)
        {
            if (item == null || _download == null)
                return;

            // A local file takes priority. When it exists, the preview reads it directly;
            // otherwise the remote url is fetched.
            var localPath = DownloadSubtitleHelper.BuildSubtitleFilePath(_download, item.Source);
            var previewItem = new SubtitleItemModel
            {
                Type = File.Exists(localPath) ? SubtitleType.LocalSubtitle : SubtitleType.Subtitle,
                sid = item.Source.sid,
                name = item.DisplayName,
                lang = item.Source.lang,
                language = item.Source.language,
                url = File.Exists(localPath) ? localPath : item.Source.url
            };

            if (File.Exists(localPath))
            {
                ShowPreviewDialog(previewItem, File.ReadAllText(localPath));
                return;
            }

            // With no local file and no url there is nothing to preview.
            if (string.IsNullOrWhiteSpace(previewItem.url))
                return;

            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                {
                    "task", IFHandle.ApiGetRequestAsync(previewItem.url)
                }
            }, result =>
            {
                // Only a Yes result carries the fetched text under "request"; any other result, or
                // blank text, skips the preview.
                if (result.Result != ButtonResult.Yes)
                    return;

                var content = result.Parameters.GetValue<string>("request") ?? string.Empty;
                if (string.IsNullOrWhiteSpace(content))
                    return;

                ShowPreviewDialog(previewItem, content);
            });
        }

        private void ShowPreviewDialog(SubtitleItemModel previewItem, string contentText)
        {
            // The raw text is parsed into SRT entries here, so the preview dialog receives only
            // parsed lines.
            _dialog.ShowDialog(PrismManager.TransferSubtitlePreviewView, new DialogParameters
            {
                { "Title", previewItem.name },
                { "Content", SubtitleOperation.ParseSrtLine(contentText) }
            }, _ => { });
        }

        private void RefreshCommands()
        {
            // These three properties are computed and have no backing fields, so their notices and
            // both commands' CanExecute must be raised by hand.
            RaisePropertyChanged(nameof(SelectAllText));
            RaisePropertyChanged(nameof(DownloadButtonText));
            RaisePropertyChanged(nameof(SelectedPendingCount));
            SelectAllCommand.RaiseCanExecuteChanged();
            DownloadCommand.RaiseCanExecuteChanged();
        }
    }
}
