/*
 * Shows the details of one download task passed in when the view is navigated to; nothing is kept
 * between navigations.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace ObroLio.Resources.UserControls.Dialog.CloudDownload.ViewModels
{
    internal class CloudDownloadTaskFilesViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private TorrentTaskModel _torrentTask;
        public TorrentTaskModel TorrentTask
        {
            get { return _torrentTask; }
            set { SetProperty(ref _torrentTask, value); }
        }

        public CloudDownloadTaskFilesViewModel()
        {
        }

        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            var param = navigationContext.Parameters.GetValue<TorrentTaskModel>("value");
            // A missing or non-task "value" leaves TorrentTask unchanged, which for a new instance
            // means null.
            if (param != null)
            {
                TorrentTask = param;
            }
        }
    }
}
