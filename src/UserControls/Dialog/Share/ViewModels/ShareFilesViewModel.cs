/*
 * Shows the user's shared files in pages and lets the user pick a file to manage its links. Each
 * load calls FbInterface.My_share_file_listAsync, hands the returned task to the LoadingView
 * dialog and, when the dialog closes with Yes, parses the "file_list" entry of its "request"
 * string into FileInfoModel items. OnNavigatedTo makes one 100-item first load while Files is
 * null, and the scroll command then appends 20-item pages. Both paths advance the shared
 * Loading.IndexPage, and scrolling waits for Files, so paging always continues from the first
 * load.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels
{
    internal class ShareFilesViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {

        public ShareFilesViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            LstScrollChangedCommand = new DelegateCommand<object>(p => {
                // Loads more only when the list is scrolled to its bottom, Files holds the first
                // load and Loading.CanUpdateData allows it.
                if (Loading.CanUpdateData && Files != null && UIHelper.IsScrollToBottom(p))
                {
                    // The page index goes up before the request is made, so an index of 5 left by
                    // the first load makes this call ask for page 6 of 20 items.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() {
                        { "task", FbInterface.My_share_file_listAsync(++Loading.IndexPage, 20) }
                    }, args => {
                            if (args.Result == ButtonResult.Yes)
                            {
                                var data = IFHandle.Analyze<List<FileInfoModel>>(args.Parameters.GetValue<string>("request"),out _, "file_list");
                                if (data?.Count > 0)
                                {
                                    // Files is not null here: the scroll waits for the first
                                    // load.
                                    Files.AddRange(data);   //加载数据
                                }
                                else
                                {
                                    // A null or empty page marks Loading as on its last page.
                                    Loading.IsLastPage = true;
                                }
                            }
                        });
                }
            });
            FileLinkCommand = new DelegateCommand<object>(p => {
                // Any parameter other than a FileInfoModel is ignored; a file is sent to
                // ShareViewModel with a request to show ShareLinkLstView for it.
                if (p is FileInfoModel FileInfo)
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ShareViewModel,
                    new Dictionary<string, object>() { { "ShareNavigation", PrismManager.ShareLinkLstView }, { "fileInfo", FileInfo } }));
                }
            });
        }

        #region 变量属性命令函数
        private LoadingMoreModel _loading;
        private ObservableCollection<FileInfoModel> _files;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public LoadingMoreModel Loading { get => _loading ?? (_loading = new LoadingMoreModel()); set => SetProperty(ref _loading, value); }
        /// <summary>
        /// Stays null until the first load succeeds, and both OnNavigatedTo and the scroll command
        /// read null as not yet loaded.
        /// </summary>
        public ObservableCollection<FileInfoModel> Files { get => _files; set => SetProperty(ref _files, value); }
        public DelegateCommand<object> LstScrollChangedCommand { get; set; }
        public DelegateCommand<object> FileLinkCommand { get; set; }
        #endregion

        /// <summary>
        /// Keeps this instance in the region after navigating away, so Files and the page index
        /// survive and later visits skip the first load.
        /// </summary>
        public bool KeepAlive => true;

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The title is published on every visit, including ones where the list is already
            // loaded.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.ShareViewModel,
               new Dictionary<string, object>() { { "Title", "Link Manager" } }));
            if (this.Files == null)
            {
                // The first page asks for 100 items while later pages ask for 20, so after it loads
                // the page index is rescaled to the size-20 page that ends at the same item.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() {
                        { "task", FbInterface.My_share_file_listAsync(++Loading.IndexPage, 100) }
                }, args => {
                    if (args.Result == ButtonResult.Yes)
                    {
                        var data = IFHandle.Analyze<List<FileInfoModel>>(args.Parameters.GetValue<string>("request"), out _, "file_list");
                        // A null result leaves Files null, so the next visit retries the load with
                        // the page index restored.
                        if (data != null)
                        {
                            this.Files = new ObservableCollection<FileInfoModel>(data);
                            // Multiplying before dividing keeps the integer result exact: if the
                            // first load used page 1, the index becomes 5, since 100 items fill
                            // five pages of 20.
                            Loading.IndexPage = Loading.IndexPage * 100 / 20;
                        }
                    }
                    // Also reached when the dialog returns anything but Yes, so a cancelled first
                    // load rolls back the increment too.
                    if (this.Files == null)
                    {
                        Loading.IndexPage--;
                    }
                });
            }
        }
    }
}
