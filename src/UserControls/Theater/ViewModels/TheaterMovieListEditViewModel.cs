/*
 * Edits one movie list's name, description and contents inside a Prism dialog. OnDialogOpened
 * takes the list and an optional sort from the dialog parameters, then starts LoadMediasAsync
 * without awaiting it, so Items fills in later. The user can remove entries through
 * RemoveItemCommand. SaveAsync sends the trimmed name and description and the imdb ids of the
 * remaining entries, and closes with ButtonResult.Yes only when the server answers with code 1.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    /// <summary>
    /// 编辑片单弹窗 ViewModel
    /// </summary>
    internal sealed class TheaterMovieListEditViewModel : BindableBase, IDialogAware
    {
        /// <summary>请求关闭对话框的事件</summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Starts as an empty model so that _movieList.id can still be read when no "MovieList"
        /// parameter is passed.
        /// </summary>
        private TheaterMovieListModel _movieList = new TheaterMovieListModel();
        private TheaterMovieListDetailSort _listSort;
        /// <summary>
        /// Becomes true only after every page has been fetched and copied into Items. Until then
        /// SaveAsync does nothing, so it never sends a partial id list as the whole list.
        /// </summary>
        private bool _mediasLoaded;

        /// <summary>片单内影片集合</summary>
        public ObservableCollection<TheaterDisplayItemModel> Items { get; } = new ObservableCollection<TheaterDisplayItemModel>();

        private string _name = string.Empty;
        private string _description = string.Empty;

        public TheaterMovieListEditViewModel()
        {
            SaveCommand = new DelegateCommand(async () => await SaveAsync());
            CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
            // A null command parameter is ignored.
            RemoveItemCommand = new DelegateCommand<TheaterDisplayItemModel>(item => { if (item != null) Items.Remove(item); });
        }

        /// <summary>保存命令</summary>
        public DelegateCommand SaveCommand { get; }

        /// <summary>关闭命令</summary>
        public DelegateCommand CloseCommand { get; }

        /// <summary>移除条目命令</summary>
        public DelegateCommand<TheaterDisplayItemModel> RemoveItemCommand { get; }

        /// <summary>片单名称</summary>
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>片单简介</summary>
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>对话框标题</summary>
        public string Title => Lang.TheaterMovieListEdit;

        /// <summary>是否允许关闭对话框</summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>对话框关闭时触发</summary>
        public void OnDialogClosed()
        {
        }

        /// <summary>对话框打开时注入参数</summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            var movieList = parameters.GetValue<TheaterMovieListModel>("MovieList");
            if (movieList != null)
            {
                _movieList = movieList;
                Name = movieList.name;
                Description = movieList.desc;
            }

            // Without the key, _listSort keeps its default value, and the sort helpers receive
            // that value.
            if (parameters.ContainsKey("Sort"))
            {
                _listSort = parameters.GetValue<TheaterMovieListDetailSort>("Sort");
            }

            // Fire-and-forget: the dialog opens right away and Items fills in when the response
            // arrives. Pages of up to 50 titles are fetched until the whole list is loaded.
            _ = LoadMediasAsync();
        }

        /// <summary>加载片单详情</summary>
        private async Task LoadMediasAsync()
        {
            try
            {
                var loaded = new List<TheaterDisplayItemModel>();
                var page = 1;
                while (true)
                {
                    var raw = await FbInterface.Movie_playlist_detailAsync(
                        _movieList.id,
                        page,
                        50,
                        TheaterMovieListDetailSortHelper.GetSort(_listSort),
                        TheaterMovieListDetailSortHelper.GetSortBy(_listSort));
                    // A parse failure on any page abandons the pages already fetched and leaves
                    // Items untouched. _mediasLoaded also stays false, so Save keeps doing
                    // nothing.
                    if (!TheaterMovieListParser.TryParseDetailResponse(raw, out _, out _, out var mediaList))
                        return;

                    loaded.AddRange(mediaList);
                    // Only a page shorter than 50 ends the loop. For 120 titles, pages hold 50, 50
                    // and 20, and the loop stops after page 3. For exactly 100 titles, a third
                    // request is still needed and must return fewer than 50.
                    if (mediaList.Count < 50)
                        break;
                    page++;
                }

                // Items is replaced in one pass after all pages arrive, so a half-loaded list is
                // never shown.
                Items.Clear();
                foreach (var item in loaded)
                    Items.Add(item);
                _mediasLoaded = true;
            }
            catch
            {
                // 失败时保留空列表。
            }
        }

        /// <summary>保存编辑后的片单</summary>
        private async Task SaveAsync()
        {
            // A blank name makes Save do nothing, with no message.
            if (string.IsNullOrWhiteSpace(Name))
                return;

            if (!_mediasLoaded)
                return;

            try
            {
                // Entries with no Media or a blank imdb_id are left out. The remaining ids keep
                // the order of Items.
                var imdbIds = Items
                    .Select(item => item.Media?.imdb_id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Select(id => id!)
                    .ToList();

                var raw = await FbInterface.Movie_playlist_editAsync(
                    _movieList.id,
                    Name.Trim(),
                    Description?.Trim() ?? string.Empty,
                    imdbIds);
                // A null deserialization result becomes code -1, so it counts as a failure.
                var result = JsonOperation.DeserializeObject<CodeMsgModel>(raw) ?? new CodeMsgModel { code = -1, msg = raw ?? string.Empty };
                // Any code other than 1 leaves the dialog open and shows nothing.
                if (result.code != 1)
                    return;

                RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
            }
            catch
            {
                // 失败时保持弹窗打开。
            }
        }
    }
}
