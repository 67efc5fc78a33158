/*
 * Supplies the tiles-style content view with its file list through Prism navigation. IsActive
 * turns true on arrival and false on departure. The list arrives as an ObservableCollection of
 * FileInfoModel under the navigation key "value".
 */
using ObroLio.Resources.Models;
using Prism.Mvvm;
using Prism.Regions;
using System.Collections.ObjectModel;

namespace ObroLio.Resources.UserControls.FirstLevel.FileInfoContent.ViewModels
{
    internal class FileContentTilesViewModel : BindableBase, INavigationAware
    {
        #region 绑定属性

        private ObservableCollection<FileInfoModel>? _files;
        public ObservableCollection<FileInfoModel>? Files
        {
            get => _files;
            set => SetProperty(ref _files, value);
        }

        private bool _isActive = false;
        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        #endregion

        #region 构造函数

        public FileContentTilesViewModel()
        {
        }

        #endregion

        #region 切换事件

        /// <summary>
        /// Always true, so one instance already in the region serves every navigation to this view,
        /// and its Files survive between visits.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            IsActive = false;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            IsActive = true;

            // The list is replaced only when a different collection object arrives. A missing
            // "value" key keeps whatever was shown before.
            if (navigationContext.Parameters.TryGetValue("value", out ObservableCollection<FileInfoModel>? value) && Files != value)
            {
                Files = value;
            }
        }

        #endregion
    }
}
