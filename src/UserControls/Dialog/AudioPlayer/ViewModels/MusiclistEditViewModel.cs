/*
 * Edits a copy of a music list, and the changes reach the server only when the 'Edit' action runs.
 * OnNavigatedTo fills FileInfoML with a JSON-copied list from the navigation parameters, and all
 * three commands then read or replace FileInfoML.file_list. ActionCommand switches on a string
 * parameter to pick a cover, add audio files, remove duplicates, clear the list or save.
 * ListItemMoveCommand receives mouse and drag event arguments and reorders tracks by drag and
 * drop. AudioOrderCommand re-sorts the list by a named key, while popups and navigation are driven
 * by MessageSentEvent messages rather than direct calls.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.Dialog.AudioPlayer.ViewModels
{
    /// <summary>
    /// 音频列表编辑界面
    /// </summary>
    internal class MusiclistEditViewModel : BindableBase, IRegionMemberLifetime, INavigationAware
    {
        #region 属性及命令
        /// <summary>
        /// 数据；
        /// </summary>
        private FileInfoMusiclistModel _fileInfoML;
        public FileInfoMusiclistModel FileInfoML { get => _fileInfoML; set => SetProperty(ref _fileInfoML, value); }

        /// <summary>
        /// 动作触发命令；
        /// </summary>
        public DelegateCommand<object> ActionCommand { get; set; }

        /// <summary>
        /// 列表内目录移动；
        /// </summary>
        public DelegateCommand<object> ListItemMoveCommand { get; set; }

        /// <summary>
        /// 音频列表排序；
        /// </summary>
        public DelegateCommand<object> AudioOrderCommand { get; set; }

        #endregion
        #region 生命周期
        /// <summary>
        /// Keeps this view model alive in the region after navigating away, and because
        /// IsNavigationTarget returns true, Prism reuses the same instance for every later
        /// navigation, so FileInfoML survives until OnNavigatedTo replaces it.
        /// </summary>
        public bool KeepAlive => true;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        #endregion


        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public MusiclistEditViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            ActionCommand = new DelegateCommand<object>((p) =>
             {
                 if (p.Equals("Cover"))
                 {
                     // Asks the host view model to show the cover picker, passing only tracks
                     // whose cached thumbnail file exists on disk; the passed list is null when
                     // the track list is null.
                     _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistViewModel, new Dictionary<string, object>
                     {
                         { "AudioPlayerNavigation", PrismManager.MuscilistCoverView },
                         { "files", FileInfoML.file_list?.Where(x => File.Exists(FileHelper.CacheImagePathFind(x.ThumbOnline)))?.ToList() },
                     }));
                 }
                 else if (p.Equals("Audio"))
                 {
                     // Opens the shared file dialog in multi-select mode restricted to audio
                     // extensions; the callback acts only on a Yes result and appends the returned
                     // selection to the end of the list, creating the list first if it is null.
                     _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters
                     {
                         { "value", PrismManager.FilesSelectView },
                         { "Title", "Select Audios"},
                         { "Extension", FileExtension.Audio },
                         { "Mode", SelectionMode.Extended },
                     }, (IDialogResult args) =>
                     {
                         if (args.Result == ButtonResult.Yes)
                         {
                             FileInfoML.file_list ??= new ObservableCollection<FileInfoModel>();
                             FileInfoML.file_list.AddRange(args.Parameters.GetValue<List<FileInfoModel>>("value"));
                         }
                     });
                 }
                 else if (p.Equals("RemoveRepeat"))
                 {
                     // Closes the 'more' popup on the edit view before acting on the list.
                     _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MusiclistEditView, new Dictionary<string, object>
                     {
                         { "PopAudioMore", false }
                     }));

                     // Keeps one entry per oss_fid and swaps in a new collection; with no list
                     // nothing changes.
                     var list = FileInfoML.file_list?.DistinctBy(x => x.oss_fid).ToList();
                     if (list != null) FileInfoML.file_list = new ObservableCollection<FileInfoModel>(list);
                 }
                 else if (p.Equals("Empty"))
                 {
                     _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MusiclistEditView, new Dictionary<string, object>
                     {
                         { "PopAudioMore", false }
                     }));

                     // Replaces the collection rather than clearing it, so a list that was absent
                     // also ends up empty.
                     FileInfoML.file_list = new ObservableCollection<FileInfoModel>();
                 }
                 else if (p.Equals("Edit"))
                 {
                     // A null list is treated as empty, so the sort request then carries no ids.
                     var list = FileInfoML.file_list ?? new ObservableCollection<FileInfoModel>();

                     // The cover image is sent only when ThumbOnline points to an existing local
                     // file; otherwise null is passed.
                     string _img = File.Exists(FileInfoML.ThumbOnline) ? FileInfoML.ThumbOnline : null;
                     var mod = FbInterface.Music_list_editAsync(FileInfoML.fid, FileInfoML.uid_original, FileInfoML.title, FileInfoML.remark, _img);
                     // Both requests start here, and the loading dialog receives them as an array
                     // with the edit request first and the sort request second. Each sort id is
                     // the item's id, or its fid_original when the id is blank: an item with id
                     // 'a' and an item with an empty id and fid_original 7 give ['a', '7'].
                     _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", new Task<string>[] { mod, FbInterface.Music_list_sortAsync(FileInfoML.fid, FileInfoML.uid_original, list.Cast<FileInfoModel>().Select(item => string.IsNullOrWhiteSpace(item.id) ? $"{item.fid_original}" : item.id).ToArray()) } } }, (IDialogResult args) =>
                     {
                         if (args.Result == ButtonResult.Yes)
                         {
                             // The responses come back in the order the tasks were given, so index
                             // 0 is the edit result and index 1 the sort result; each response
                             // whose code is not 1 is shown in a tooltip.
                             var _result = args.Parameters.GetValue<string[]>("requests");
                             var _show = IFHandle.Analyze<CodeMsgModel>(_result[0], out var msg1);
                             if (msg1.code != 1) _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg1 } });

                             _show = IFHandle.Analyze<CodeMsgModel>(_result[1], out var msg2);
                             if (msg2.code != 1) _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", msg2 } });
                         }
                     });

                     // Navigation back to the list view is published after the dialog call
                     // whatever its result, since it sits outside the callback.
                     _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistViewModel, new Dictionary<string, object>
                     {
                         { "AudioPlayerNavigation", PrismManager.MusiclistView }
                     }));
                 }
             });

            // Captured by the lambda, this point persists between command calls: the mouse-down
            // call writes it, and later mouse-move calls measure the drag distance from it.
            Point pre = new();
            ListItemMoveCommand = new DelegateCommand<object>((p) =>
            {
                // MouseButtonEventArgs derives from MouseEventArgs, so it must be tested first or
                // presses would be taken as moves. Marking the press handled keeps later handlers
                // that skip handled events from acting on it.
                if (p is MouseButtonEventArgs e && e != null)
                {
                    e.Handled = true;
                    pre = e.GetPosition(null);
                }
                else if (p is MouseEventArgs args && args != null)
                {
                    if (args.OriginalSource is FrameworkElement path && path != null)
                    {
                        if (path.DataContext is FileInfoModel item && item != null && args.LeftButton == MouseButtonState.Pressed)
                        {
                            // 获取鼠标当前位置，以判断是否进行拖拽
                            var movePoint = pre - args.GetPosition(null);
                            // The drag starts once either axis exceeds the system minimum drag
                            // distance, so small jitters while clicking do not start one.
                            if (Math.Abs(movePoint.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(movePoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                            {
                                // Hands the dragged FileInfoModel itself over as the drag data,
                                // which the drop branch reads back by type.
                                DragDrop.DoDragDrop(path, item, DragDropEffects.Move);
                            }
                        }
                    }
                }
                else if (p is DragEventArgs f && f != null)
                {
                    // The dragged model is recovered from the drag data, and drops carrying
                    // anything else are ignored.
                    var item0 = f.Data.GetData(typeof(FileInfoModel)) as FileInfoModel;
                    if (item0 != null)
                    {
                        if (f.OriginalSource is FrameworkElement path && path != null)
                        {
                            if (path.DataContext is FileInfoModel item && item != null)
                            {
                                if (FileInfoML.file_list != null && !ReferenceEquals(item0, item))
                                {
                                    // The target's index is read before the dragged item is
                                    // removed, so the item lands before the target when moved up
                                    // and after it when moved down; dropping onto itself is
                                    // skipped above.
                                    var to = FileInfoML.file_list.IndexOf(item);
                                    FileInfoML.file_list.Remove(item0);
                                    // If the target is not in the list, IndexOf gives -1 and
                                    // Math.Max puts the dragged item at the front.
                                    FileInfoML.file_list.Insert(Math.Max(to, 0), item0);
                                }
                            }
                        }
                    }
                }
                else if (p is FileInfoModel item && item != null)
                {
                    // A bare FileInfoModel argument is a delete request; removing an item that is
                    // not in the list has no effect.
                    FileInfoML.file_list?.Remove(item);
                }
            });

            // Every call first closes the sort popup, even for an unknown key or a null list.
            AudioOrderCommand = new DelegateCommand<object>((p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MusiclistEditView, new Dictionary<string, object>
                {
                    { "PopAudioOrder", false }
                }));

                var list = FileInfoML.file_list;
                if (list != null)
                {
                    // LINQ ordering is stable, so tracks with equal keys keep their current
                    // relative order. Each case installs a new sorted collection, and an
                    // unrecognized key leaves the list as it is.
                    switch (p as string)
                    {
                        case "Name A-Z": FileInfoML.file_list = new ObservableCollection<FileInfoModel>(list.OrderBy(x => x.file_name)); break;
                        case "Name Z-A": FileInfoML.file_list = new ObservableCollection<FileInfoModel>(list.OrderByDescending(x => x.file_name)); break;
                        case "Artist A-Z": FileInfoML.file_list = new ObservableCollection<FileInfoModel>(list.OrderBy(x => x.artist)); break;
                        case "Artist Z-A": FileInfoML.file_list = new ObservableCollection<FileInfoModel>(list.OrderByDescending(x => x.artist)); break;
                        case "Longest": FileInfoML.file_list = new ObservableCollection<FileInfoModel>(list.OrderByDescending(x => x.runtime)); break;
                        case "Shortest": FileInfoML.file_list = new ObservableCollection<FileInfoModel>(list.OrderBy(x => x.runtime)); break;
                        case "Largest": FileInfoML.file_list = new ObservableCollection<FileInfoModel>(list.OrderByDescending(x => x.file_size)); break;
                        case "Smallest": FileInfoML.file_list = new ObservableCollection<FileInfoModel>(list.OrderBy(x => x.file_size)); break;
                        default: break;
                    }
                }
            });
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistViewModel, new Dictionary<string, object>
            {
                { "Title", "Edit" }
            }));

            // Round-tripping the 'Musiclist' parameter through JSON builds a separate object, so
            // edits here do not touch the model held by the list view. A missing parameter
            // serializes to null, and the previous FileInfoML is kept.
            var m = JsonConvert.DeserializeObject<FileInfoMusiclistModel>(JsonConvert.SerializeObject(navigationContext.Parameters.GetValue<object>("Musiclist")));
            if (m != null) FileInfoML = m;

            // A string 'thumb' parameter overrides the cover path, which 'Edit' later uploads only
            // if it names an existing file.
            if (navigationContext.Parameters.GetValue<object>("thumb") is string _img)
                FileInfoML.ThumbOnline = _img;
        }
    }
}
