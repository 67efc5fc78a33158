/*
 * Drives a file detail panel. Each navigation either switches the panel to a module icon or takes
 * a list of FileInfoModel items, builds a stacked preview and a summary name, and picks a
 * DetailState. For one loadable file it first shows any JSON cached in FileListDatabase, then
 * starts FbInterface requests whose continuations refresh that cache and the bound properties.
 * Every continuation first checks that Files and FileInfo still hold the list and item it started
 * for, so late answers from an earlier selection are dropped. The constructor's commands act on
 * FileInfo and CommentLst: dialogs, thumbnail upload, comment posting, paging, likes, deletes and
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using static ObroLio.Resources.Commands.ControlCommands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;

using LiveCharts;

using Newtonsoft.Json.Linq;

using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.FirstLevel.ViewModels
{
    class FileInfoMetadataViewModel : BindableBase, INavigationAware
    {
        #region  implement INavigationAware
        /// <summary>
        /// Returning true makes Prism reuse this one instance for every navigation to the view.
        /// That is why OnNavigatedTo must reset or overwrite all state left by the previous
        /// selection.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        /// <summary>
        /// Reads either a "ModuleDetailIcon" string or a "value" list of files from the parameters.
        /// The icon takes priority: when both are present, the file list is ignored.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Before any state changes, this tells subscribers keyed to the metadata view that new
            // details are coming, by publishing an "SVFileDetail" entry with a null value.
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMetadataView, new Dictionary<string, object> { { "SVFileDetail", null } }));

            if (navigationContext.Parameters.ContainsKey("ModuleDetailIcon"))
            {
                ResetForModuleDetailIcon(navigationContext.Parameters.GetValue<string>("ModuleDetailIcon"));
            }
            else
            {
                // Clears the icon so that ShowModuleDetailIcon turns false and the file detail
                // layout is used.
                ModuleDetailIcon = null;
                if (navigationContext.Parameters.TryGetValue("value", out List<FileInfoModel> files))
                {
                    var filesImage = files;
                    // At most three items feed the stacked preview. When there are three or fewer,
                    // filesImage is the same list as Files, so the margins below land on every
                    // file object.
                    if (files.Count > 3)
                    {
                        filesImage = files.Take(3).ToList();
                    }
                    // Spreads the preview items diagonally. For three items length is 33: index 0
                    // gets margins (0,0,66,66), index 1 gets (33,33,33,33) and index 2 gets
                    // (66,66,0,0). For one item the margins are all zero.
                    int length = 100 / filesImage.Count;
                    filesImage.ForEach(x => x.Margin = new Thickness(length * filesImage.IndexOf(x), length * filesImage.IndexOf(x), length * (filesImage.Count - filesImage.IndexOf(x) - 1), length * (filesImage.Count - filesImage.IndexOf(x) - 1)));
                    FilesImage = filesImage;
                    Files = files;
                    FileName = string.Empty;
                    // FileInfo is set only for a single selection. For several items it stays
                    // null, which disables the FileInfo-based commands, and FileName becomes a
                    // count summary instead.
                    if (Files.Count == 1)
                    {
                        FileInfo = Files.First();
                        FileName = Files.First().file_name;
                    }
                    else
                    {
                        FileInfo = null;
                        // Builds the summary from the is_dir flags. For example, two files and one
                        // folder give "2 Files 1 Folder", and a single folder gives "1 Folder".
                        // Items whose is_dir is neither 0 nor 1 are not counted.
                        if (Files.Any(x => x.is_dir == 0))
                        {
                            if (Files.Count(x => x.is_dir == 0) > 1)
                            {
                                FileName += $"{Files.Count(x => x.is_dir == 0)} Files";
                            }
                            else
                            {
                                FileName += $"{Files.Count(x => x.is_dir == 0)} File";
                            }
                        }
                        if (Files.Any(x => x.is_dir == 1))
                        {
                            // Inserts a space only when a file count is already written, so a
                            // folder-only selection has no leading space.
                            if (!string.IsNullOrWhiteSpace(FileName))
                            {
                                FileName += " ";
                            }
                            if (Files.Count(x => x.is_dir == 1) > 1)
                            {
                                FileName += $"{Files.Count(x => x.is_dir == 1)} Folders";
                            }
                            else
                            {
                                FileName += $"{Files.Count(x => x.is_dir == 1)} Folder";
                            }
                        }
                    }
                    // These are reset for every list, because they are only set again by the
                    // more-info callback for a single loadable file.
                    ImdbInfo = null;
                    CanShear = false;
                    // Any selection of two or more items stops here and starts no requests.
                    if (Files.Count > 1)
                    {
                        DetailState = DetailState.MultipleFiles;
                    }
                    else
                    {
                        //some matedata
                        var file = Files.FirstOrDefault();
                        if (file != null)
                        {
                            // Items with no fid, deleted items and search results show only their
                            // base fields. No requests are started for them, and the richer
                            // properties are left as they were.
                            if (file.fid == 0 || file.is_delete > 0 || file.IsSearch == 1)
                            {
                                DetailState = DetailState.BaseFile;
                            }
                            else
                            {
                                // Clears every value a previous file may have filled, and gives a
                                // fresh paging model, before the cache and network callbacks start
                                // filling them again.
                                Loading = new LoadingMoreModel();
                                ObroLioInfo = null;
                                SeriesCollection = null;
                                AudioLst = null;
                                SubtitleLst = null;
                                SubtitleLstExternal = null;
                                ImageDesc = null;
                                Exif = null;
                                HasLrcs = null;
                                IsExpanded = false;
                                Activity = null;
                                UserLst = null;
                                CommentCount = 0;
                                CommentLst = null;
                                // A share subscription wins. Otherwise, a file inside a shared
                                // parent, or one with a fid_share, counts as SubFile, and anything
                                // else counts as OrdinaryFile.
                                DetailState = file.IsShareSubscribe ? DetailState.ShareSubscribe : (file.is_shared_sub != 0 || file.fid_share != 0 ? DetailState.SubFile : DetailState.OrdinaryFile);

                                // Applies one FileMoreInfoModel to the view. It can run twice per
                                // navigation, first from the cache and then from the network. So
                                // every step either overwrites its value or, for the chart, skips
                                // when a value is already present.
                                Action<FileMoreInfoModel> actionInfo = moreInfo =>
                                {
                                    // Reference equality with the captured list and item drops
                                    // answers that arrive after the user has moved to another
                                    // selection.
                                    if (Files == files && FileInfo == file)
                                    {
                                        //base  information
                                        file.file_count = moreInfo.file_info?.file?.file_count ?? 0;
                                        // Shearing is offered only for video files that are not
                                        // read-only, and only after more-info has arrived.
                                        if (FileInfo.Extension == FileExtension.Video && FileInfo.read_only == 0)
                                        {
                                            CanShear = true;
                                        }
                                        // Null-conditional access leaves ImdbInfo null when the
                                        // response carries no bind section.
                                        ImdbInfo = moreInfo.bind?.imdb_info;
                                        //base  information
                                        ObroLioInfo = moreInfo.obrolio_info;

                                        //audio_list
                                        AudioLst = moreInfo.audio_list ?? null;

                                        //exif
                                        Exif = moreInfo.exif ?? null;

                                        //image,resolution,-
                                        var info = moreInfo.info;
                                        if (info != null)
                                        {
                                            // The image formatting runs only for images that have
                                            // a MIME type. The type is cut to its subtype in upper
                                            // case, so "image/jpeg" becomes "JPEG".
                                            if (file.Extension == FileExtension.Image && !string.IsNullOrWhiteSpace(info.MimeType))
                                            {
                                                // Any exception from the conversions below is
                                                // swallowed. ImageDesc then keeps its earlier value,
                                                // while fields of info that were already rewritten
                                                // stay rewritten.
                                                try
                                                {
                                                    info.MimeType = info.MimeType?.Split('/').LastOrDefault()?.ToUpper();

                                                    // EXIF dimensions replace the plain ones whenever an
                                                    // EXIF length is present.
                                                    if (info.ExifImageLength > 0)
                                                    {
                                                        info.ImageLength = info.ExifImageLength;
                                                        info.ImageWidth = info.ExifImageWidth;
                                                    }
                                                    // Pixel count with integer division. 4000×3000 =
                                                    // 12,000,000 gives "12 MP", 800×600 = 480,000 gives
                                                    // "480 KP", 30×30 = 900 gives "900 P", and 0 gives
                                                    // an empty string. Exactly 1,000,000 falls in the KP
                                                    // branch as "1000 KP".
                                                    long length = info.ImageLength * info.ImageWidth;
                                                    info.MPLength = length <= 1000000 ? (length <= 1000 ? (length <= 0 ? string.Empty : $"{length} P") : $"{length / 1000} KP") : $"{length / 1000000} MP";

                                                    if (!string.IsNullOrWhiteSpace(info.FocalLength))
                                                    {
                                                        var result = info.FocalLength.Reduce();
                                                        // Takes denominator ÷ numerator from the reduced
                                                        // fraction, with a missing numerator counted as 1,
                                                        // rounded to two places. A result with denominator
                                                        // 35 and numerator 10 shows "3.5".
                                                        info.FocalLength = Math.Round((double)result.denominator / result.numerator.GetValueOrDefault(1), 2).ToString();
                                                    }

                                                    if (!string.IsNullOrWhiteSpace(info.ExposureBiasValue))
                                                    {
                                                        var result = info.ExposureBiasValue.Reduce();
                                                        // Same quotient as the focal length, but rounded to
                                                        // a whole number.
                                                        info.ExposureBiasValue = Math.Round((double)result.denominator / result.numerator.GetValueOrDefault(1), 0).ToString();
                                                    }

                                                    if (!string.IsNullOrWhiteSpace(info.FNumber))
                                                    {
                                                        var result = info.FNumber.Reduce();
                                                        // Same quotient rounded to one place. Denominator 28
                                                        // and numerator 10 give "2.8".
                                                        info.FNumber = Math.Round((double)result.denominator / result.numerator.GetValueOrDefault(1), 1).ToString();
                                                    }

                                                    if (!string.IsNullOrWhiteSpace(info.ExposureTime))
                                                    {
                                                        var result = info.ExposureTime.Reduce();
                                                        // With no numerator the denominator is shown alone.
                                                        // Otherwise the larger part decides the form:
                                                        // denominator 2 with numerator 1 shows "2", and
                                                        // numerator 250 with denominator 1 shows "1/250".
                                                        if (result.numerator == null)
                                                        {
                                                            info.ExposureTime = $"{result.denominator}";
                                                        }
                                                        else if (result.denominator > result.numerator)
                                                        {
                                                            info.ExposureTime = $"{result.denominator / result.numerator}";
                                                        }
                                                        else
                                                        {
                                                            info.ExposureTime = $"1/{result.numerator / result.denominator}";
                                                        }
                                                    }
                                                    // Published only after every conversion succeeded,
                                                    // so the view never gets a half-converted info from
                                                    // this path.
                                                    ImageDesc = info;
                                                }
                                                catch
                                                {
                                                }
                                            }

                                            //subtitle
                                            //path: data[1].info[streams][codec_name]
                                            var subtitleLst = info.streams?.Where(x => x != null && x.codec_type?.Equals("subtitle") == true && !string.IsNullOrWhiteSpace(x?.tags?.title))?.ToList();
                                            // The query keeps only subtitle streams that carry a
                                            // non-blank title. An empty result leaves SubtitleLst
                                            // as the null set at navigation.
                                            if (subtitleLst != null && subtitleLst.Count > 0)
                                            {
                                                // Each embedded subtitle is listed by its stream
                                                // title alone.
                                                SubtitleLst = subtitleLst.Cast<StreamsItem>().Select(streamsItem => streamsItem.tags.title).ToList();
                                            }
                                            // Audio tags arrive as a JObject. Only its string
                                            // values are inspected for lyrics.
                                            JObject jObject = info?.format?.tags as JObject;
                                            if (jObject != null)
                                            {
                                                foreach (KeyValuePair<string, JToken> valuePair in jObject)
                                                {
                                                    // The first key containing "lyrics" with a string
                                                    // value ends the loop whatever happens. A blank
                                                    // value or a null parse result leaves HasLrcs unset,
                                                    // and no later lyrics key is tried.
                                                    if (valuePair.Key.Contains("lyrics") && valuePair.Value?.Type == JTokenType.String)
                                                    {
                                                        string value = valuePair.Value.ToString();
                                                        if (string.IsNullOrWhiteSpace(value))
                                                        {
                                                            break;
                                                        }
                                                        List<LrcModel> hasLrcLines = LyricOperation.ParseLrcLine(value);
                                                        if (hasLrcLines == null)
                                                        {
                                                            break;
                                                        }
                                                        HasLrcs = hasLrcLines;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        //bitrate_curve index
                                        if (moreInfo.bitrate_curve?.Count > 0 && SeriesCollection == null)
                                        {
                                            // The chart objects are WPF brushes and series. The
                                            // callback may run on a pool thread, so they are
                                            // created through the UI dispatcher.
                                            App.Current.Dispatcher.Invoke(() =>
                                            {
                                                SeriesCollection = new SeriesCollection
                                                {
                                                    new LiveCharts.Wpf.LineSeries
                                                    {
                                                        Name="",
                                                        Title = "",
                                                        PointGeometrySize=0,
                                                        Values = new ChartValues<double>(moreInfo.bitrate_curve),
                                                        Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(87, 213, 249)),
                                                        Fill=new LinearGradientBrush{ StartPoint=new Point(0,1),EndPoint=new Point(0,0), GradientStops=new GradientStopCollection { new GradientStop{ Offset=1,Color= System.Windows.Media.Color.FromRgb(87, 213, 249)}, new GradientStop { Offset = 0, Color = System.Windows.Media.Color.FromRgb(173, 231, 248) } } }
                                                    }
                                                };
                                            });
                                        }
                                    }
                                };
                                // Shows the cached more-info at once, keyed by fid, before the
                                // network call completes.
                                if (FileListDatabase.GetItem($"Info{file.fid}") is string infoJson && IFHandle.Analyze<FileMoreInfoModel>(infoJson, out _) is FileMoreInfoModel moreInfo)
                                {
                                    actionInfo(moreInfo);
                                }
                                // Network refresh. A response that parses is written back to the
                                // cache and then applied, replacing what the cache pass showed.
                                FbInterface.File_more_infoAsync(file.fid, 0).ContinueWith(t =>
                                {
                                    if (IFHandle.Analyze<FileMoreInfoModel>(t.Result, out _) is FileMoreInfoModel moreInfo)
                                    {
                                        FileListDatabase.SetItem($"Info{file.fid}", t.Result);
                                        actionInfo(moreInfo);
                                    }
                                });

                                //load external subtitle.
                                //exec only video file
                                if (file.Extension == FileExtension.Video)
                                {
                                    // Turns external subtitle groups into lines such as "2 "
                                    // followed by the language. Groups with no subtitles are
                                    // dropped.
                                    Action<SubtitleLstModel> actionSubtitle = subtitleLst =>
                                    {
                                        if (Files == files && FileInfo == file)
                                        {
                                            //srt_list
                                            if (subtitleLst.srt_list?.Count > 0)
                                            {
                                                SubtitleLstExternal = subtitleLst.srt_list.Where(x => x.subtitles?.Count > 0).Cast<SubtitleLangItemModel>().Select(lang => $"{lang.subtitles.Count} {lang.language}").ToList();
                                            }
                                        }
                                    };
                                    // Cache first, then the network, as for more-info. The request
                                    // uses fid_original and uid_original, but the cache key uses
                                    // fid.
                                    if (FileListDatabase.GetItem($"Subtitle{file.fid}") is string subtitle && IFHandle.Analyze<SubtitleLstModel>(subtitle, out _) is SubtitleLstModel subtitleLst)
                                    {
                                        actionSubtitle?.Invoke(subtitleLst);
                                    }

                                    FbInterface.File_subtitle_listAsync(file.fid_original, file.uid_original).ContinueWith(t =>
                                    {
                                        if (IFHandle.Analyze<SubtitleLstModel>(t.Result, out _) is SubtitleLstModel subtitleLst)
                                        {
                                            FileListDatabase.SetItem($"Subtitle{file.fid}", t.Result);
                                            actionSubtitle?.Invoke(subtitleLst);
                                        }
                                    });
                                }

                                //check internal sub status
                                if (DetailState == DetailState.OrdinaryFile)
                                {
                                    FbInterface.File_parent_listAsync(file.fid).ContinueWith(t =>
                                    {
                                        if (Files == files && FileInfo == file)
                                        {
                                            // If any parent is shared, the file is marked as
                                            // inside a shared parent and the same file is
                                            // navigated to again. The rerun then picks SubFile and
                                            // loads the comment data.
                                            if (IFHandle.Analyze<List<FileInfoModel>>(t.Result, out CodeMsgModel Msg, "list") is List<FileInfoModel> fileLst && fileLst.FirstOrDefault(x => x.is_shared == 1) != null)
                                            {
                                                file.is_shared_sub = 1;
                                                // RequestNavigate touches region views, so it is
                                                // marshalled to the UI thread from the continuation.
                                                App.Current.Dispatcher.Invoke(() =>
                                                {
                                                    _regionManager.RequestNavigate(PrismManager.FileInfoMetadataViewRegionName, PrismManager.FileInfoMetadataView, new NavigationParameters { { "value", new List<FileInfoModel> { file } } });
                                                });
                                            }
                                        }

                                    });
                                }
                                // Comment data loads for ShareFile and SubFile. ShareFile also
                                // loads the latest activity entry and the receiver list.
                                if (DetailState == DetailState.ShareFile || DetailState == DetailState.SubFile)
                                {
                                    if (DetailState == DetailState.ShareFile)
                                    {
                                        if (FileListDatabase.GetItem($"Activity{file.fid}") is string activityJson && IFHandle.Analyze<List<ActivityShareModel>>(activityJson, out _, "list")?.FirstOrDefault() is ActivityShareModel activity && activity != null && Files == files && FileInfo == file)
                                        {
                                            Activity = activity;
                                        }
                                        // Asks for page 1 with the paging model's page size and
                                        // shows only the newest activity entry. The cache is
                                        // written only when one exists.
                                        FbInterface.Share_activity_list_v2Async(file.fid_original, 0, 1, Loading.Pagelimit, null).ContinueWith(t =>
                                        {
                                            var activity = IFHandle.Analyze<List<ActivityShareModel>>(t.Result, out CodeMsgModel Msg, "list")?.FirstOrDefault();
                                            if (activity != null)
                                            {
                                                FileListDatabase.SetItem($"Activity{file.fid}", t.Result);
                                                if (Files == files && FileInfo == file)
                                                {
                                                    Activity = activity;
                                                }
                                            }
                                        });

                                        if (FileListDatabase.GetItem($"UserLst{file.fid}") is string userLstJson && IFHandle.Analyze<ShareUserLstModel>(userLstJson, out _) is ShareUserLstModel userLst && userLst != null && Files == files && FileInfo == file)
                                        {
                                            UserLst = userLst;
                                        }
                                        // Receivers are fetched as page 1 with ten entries. A
                                        // parsed answer is cached before the stale-selection
                                        // check, so the cache still refreshes when the user has
                                        // moved on.
                                        FbInterface.User_file_receive_listAsync(file.uid_original, file.fid_original, 1, 10, "").ContinueWith(t =>
                                        {
                                            if (IFHandle.Analyze<ShareUserLstModel>(t.Result, out _) is ShareUserLstModel userLst)
                                            {
                                                FileListDatabase.SetItem($"UserLst{file.fid}", t.Result);
                                                if (Files == files && FileInfo == file)
                                                {
                                                    UserLst = userLst;
                                                }
                                            }
                                        });
                                    }
                                    if (FileListDatabase.GetItem($"Count{file.fid}") is string countJson && IFHandle.Analyze<long>(countJson, out _, "count") is long count && Files == files && FileInfo == file)
                                    {
                                        CommentCount = count;
                                    }
                                    // Unlike the other refreshes, the count response is cached and
                                    // applied without checking that it parsed. Analyze's result
                                    // for long is assigned directly.
                                    FbInterface.File_comment_countAsync(file.fid_original, file.uid_original).ContinueWith(t =>
                                    {
                                        long count = IFHandle.Analyze<long>(t.Result, out CodeMsgModel Msg, "count");
                                        FileListDatabase.SetItem($"Count{file.fid}", t.Result);
                                        if (Files == files && FileInfo == file)
                                        {
                                            CommentCount = count;
                                        }
                                    });
                                    // Advances the fresh paging model to the first page, so the
                                    // scroll handler's ++IndexPage later asks for the page after
                                    // it.
                                    Loading.IndexPage += 1;
                                    FbInterface.File_comment_listAsync(file.fid_original, file.uid_original, Loading.IndexPage, "update_time_desc").ContinueWith(t =>
                                    {
                                        // The first comment page replaces CommentLst with a new
                                        // collection. Later pages are appended by the scroll
                                        // branch of ActionCommand.
                                        if (IFHandle.Analyze<List<CommentModel>>(t.Result, out CodeMsgModel Msg, "list") is List<CommentModel> comments)
                                        {
                                            FileListDatabase.SetItem($"Comment{file.fid}", t.Result);
                                            if (Files == files && FileInfo == file)
                                            {
                                                CommentLst = new ObservableCollection<CommentModel>(comments);
                                            }
                                        }
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Puts the panel in icon mode. It clears every file-derived value, as a file navigation
        /// would, and then sets the icon, which raises ShowModuleDetailIcon.
        /// </summary>
        void ResetForModuleDetailIcon(string icon)
        {
            Files = null;
            FilesImage = null;
            FileInfo = null;
            FileName = string.Empty;
            ImdbInfo = null;
            CanShear = false;
            ObroLioInfo = null;
            SeriesCollection = null;
            AudioLst = null;
            SubtitleLst = null;
            SubtitleLstExternal = null;
            ImageDesc = null;
            Exif = null;
            HasLrcs = null;
            IsExpanded = false;
            Activity = null;
            UserLst = null;
            CommentCount = 0;
            CommentLst = null;
            Loading = new LoadingMoreModel();
            ModuleDetailIcon = icon;
        }

        /// <summary>
        /// Answers a "ShareInfo" request by publishing this view model to the content view model's
        /// key. Other keys in the message are ignored.
        /// </summary>
        void OnMessageReceived(KeyDictionary message)
        {
            var dict = message.Value;
            if (dict != null)
            {
                if (dict.ContainsKey("ShareInfo"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoContentViewModel, new Dictionary<string, object> { { "ShareInfo", this } }));
                }
            }
        }

        #endregion

        #region Properties

        List<FileInfoModel> _files;
        /// <summary>
        /// The whole navigated selection. The stale-result checks compare against this reference,
        /// so it must be replaced, not changed in place, when the selection changes.
        /// </summary>
        public List<FileInfoModel> Files
        {
            get { return _files; }
            set { SetProperty(ref _files, value); }
        }

        List<FileInfoModel> _filesImage;
        /// <summary>
        /// At most the first three items of Files, with margins set for the stacked preview.
        /// </summary>
        public List<FileInfoModel> FilesImage
        {
            get { return _filesImage; }
            set { SetProperty(ref _filesImage, value); }
        }

        FileInfoModel _fileInfo;
        /// <summary>
        /// The single selected file, or null for several items and in icon mode. Every command that
        /// acts on a file checks or uses it.
        /// </summary>
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }

        DetailState _detailState;
        public DetailState DetailState
        {
            get { return _detailState; }
            set { SetProperty(ref _detailState, value); }
        }

        string _moduleDetailIcon;
        public string ModuleDetailIcon
        {
            get { return _moduleDetailIcon; }
            set
            {
                // ShowModuleDetailIcon is computed from this value, so its change is raised by
                // hand whenever the value really changes.
                if (SetProperty(ref _moduleDetailIcon, value))
                {
                    RaisePropertyChanged("ShowModuleDetailIcon");
                }
            }
        }

        public bool ShowModuleDetailIcon
        {
            get { return !string.IsNullOrWhiteSpace(ModuleDetailIcon); }
        }
        LoadingMoreModel _loading;
        public LoadingMoreModel Loading
        {
            // Created on first read, so paging code can use Loading without a null check even
            // before any navigation.
            get { return _loading ??= new LoadingMoreModel(); }
            set { SetProperty(ref _loading, value); }
        }

        ImdbInfoModel _imdbInfo;
        public ImdbInfoModel ImdbInfo
        {
            get { return _imdbInfo; }
            set { SetProperty(ref _imdbInfo, value); }
        }

        bool _canShear;
        public bool CanShear
        {
            get { return _canShear; }
            set { SetProperty(ref _canShear, value); }
        }

        string _fileName;
        public string FileName
        {
            get { return _fileName; }
            set { SetProperty(ref _fileName, value); }
        }

        ActivityShareModel _activity;
        public ActivityShareModel Activity
        {
            get { return _activity; }
            set { SetProperty(ref _activity, value); }
        }

        ShareUserLstModel _userLst;
        public ShareUserLstModel UserLst
        {
            get { return _userLst; }
            set { SetProperty(ref _userLst, value); }
        }

        long _commmentCount;
        /// <summary>
        /// Shown comment total. It is set from the cache and the server, and raised locally by one
        /// after a post succeeds.
        /// </summary>
        public long CommentCount
        {
            get { return _commmentCount; }
            set { SetProperty(ref _commmentCount, value); }
        }

        ObservableCollection<CommentModel> _commentLst;
        public ObservableCollection<CommentModel> CommentLst
        {
            get { return _commentLst; }
            set { SetProperty(ref _commentLst, value); }
        }


        ObroLioDetailInfoModel _obroLioInfo;
        public ObroLioDetailInfoModel ObroLioInfo
        {
            get { return _obroLioInfo; }
            set { SetProperty(ref _obroLioInfo, value); }
        }


        SeriesCollection _seriesCollection;
        /// <summary>
        /// Bitrate chart. Null means "not built yet" and lets the more-info callback build it once.
        /// </summary>
        public SeriesCollection SeriesCollection
        {
            get { return _seriesCollection; }
            set { SetProperty(ref _seriesCollection, value); }
        }

        List<Audio_listItem> _audioLst;
        public List<Audio_listItem> AudioLst
        {
            get { return _audioLst; }
            set { SetProperty(ref _audioLst, value); }
        }

        List<string> _subtitleLst;
        public List<string> SubtitleLst
        {
            get { return _subtitleLst; }
            set { SetProperty(ref _subtitleLst, value); }
        }

        List<string> _subtitleLstExternal;
        public List<string> SubtitleLstExternal
        {
            get { return _subtitleLstExternal; }
            set { SetProperty(ref _subtitleLstExternal, value); }
        }

        FileDetailInfoModel _imageDesc;
        /// <summary>
        /// Image details after the unit conversions. It is set only for image files whose
        /// conversions all succeeded.
        /// </summary>
        public FileDetailInfoModel ImageDesc
        {
            get { return _imageDesc; }
            set { SetProperty(ref _imageDesc, value); }
        }


        List<ExifModel> _exif;
        public List<ExifModel> Exif
        {
            get { return _exif; }
            set { SetProperty(ref _exif, value); }
        }

        bool _isExpanded;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetProperty(ref _isExpanded, value); }
        }

        List<LrcModel> _hasLrcs;
        /// <summary>
        /// Parsed lyrics found in the audio tags. They are copied to Lrcs only when the "Expanded"
        /// action runs.
        /// </summary>
        public List<LrcModel> HasLrcs
        {
            get { return _hasLrcs; }
            set { SetProperty(ref _hasLrcs, value); }
        }


        List<LrcModel> _lrcs;
        public List<LrcModel> Lrcs
        {
            get { return _lrcs; }
            set { SetProperty(ref _lrcs, value); }
        }


        #endregion


        #region Commands

        public DelegateCommand<object> ActionCommand { get; set; }
        public DelegateCommand<object> CommentPublishCommand { get; set; }
        public DelegateCommand<object> CommentDetailCommand { get; set; }
        public DelegateCommand<object> CommentReplyCommand { get; set; }
        public DelegateCommand<object> CommentImageCommand { get; set; }
        public DelegateCommand<object> LikeCommentCommand { get; set; }
        public DelegateCommand<object> BlockCommentCommand { get; set; }
        public DelegateCommand<object> DeleteCommentCommand { get; set; }

        #endregion

        #region DI
        readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IContainerExtension _container;
        readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Wires the message subscription and builds every command. The commands read FileInfo and
        /// CommentLst when they run, so they act on whatever selection is current then.
        /// </summary>
        public FileInfoMetadataViewModel(IContainerExtension container, IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _container = container;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;

            // Only messages keyed to this view model reach OnMessageReceived. They run on the
            // publisher's thread, and the subscription is held weakly.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.FileInfoMetadataViewModel));
            // One command dispatched on its parameter. Most actions use string tags, and any other
            // value is treated as a scroll event for comment paging.
            ActionCommand = new DelegateCommand<object>(async p =>
            {
                if (p.Equals("Imdb"))
                {
                    // Opens the title page for ImdbInfo's imdb_id. With no ImdbInfo, the id part
                    // of the address is empty.
                    ProcessStartCommand.Execute("https://www.imdb.com/title/" + ImdbInfo?.imdb_id + "/");
                }
                else if (p.Equals("Screenshot"))
                {
                    // The screenshot dialog returns a chosen image path. The upload runs only when
                    // the user confirmed and a file is still selected.
                    _dialog.ShowDialog(PrismManager.PropertiesScreenshotView, new DialogParameters { { "value", FileInfo }, { "info", ImdbInfo } }, async args =>
                    {
                        if (args.Result == ButtonResult.Yes && FileInfo != null)
                        {
                            string path = args.Parameters.GetValue<string>("value");
                            // A path that is not a local file is downloaded into the image cache
                            // first, so the upload always reads from disk.
                            if (!File.Exists(path))
                            {
                                string cachePath = FileHelper.CacheImagePathFind(path);
                                await FileHelper.FileDownload(path, cachePath);
                                path = cachePath;
                            }
                            // Calling the upload method starts the task as the parameters are
                            // built, and the loading dialog waits on it.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_more_info_thumb_uploadAsync(FileInfo.fid, FileInfo.fid_share, path) } }, b =>
                            {
                                if (b.Result == ButtonResult.Yes)
                                {
                                    // On success the new thumbnail addresses are copied onto
                                    // FileInfo, including ThumbOnline from thumb_big.
                                    if (IFHandle.Analyze<FileInfoModel>(b.Parameters.GetValue<string>("request"), out CodeMsgModel Msg) is FileInfoModel uploadInfo)
                                    {
                                        FileInfo.thumb = uploadInfo.thumb;
                                        FileInfo.thumb_big = uploadInfo.thumb_big;
                                        FileInfo.thumb_small = uploadInfo.thumb_small;
                                        FileInfo.ThumbOnline = uploadInfo.thumb_big;
                                    }
                                }
                            });
                        }
                    });
                }
                else if (p.Equals("Properties"))
                {
                    if (FileInfo != null)
                    {
                        // A file flagged with error == 1 shows its reason in a tooltip instead of
                        // the properties dialog. The share action does the same below.
                        if (FileInfo.error == 1)
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = 1, msg = FileInfo.reason } } });
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.PropertiesView, new DialogParameters { { "value", FileInfo } });
                        }
                    }
                }
                else if (p.Equals("Share"))
                {
                    if (FileInfo != null)
                    {
                        if (FileInfo.error == 1)
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = 1, msg = FileInfo.reason } } });
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.ShareView, new DialogParameters { { "value", PrismManager.ShareHomeView }, { "fileInfo", FileInfo } });
                        }
                    }
                }
                else if (p.Equals("Activity"))
                {
                    _dialog.ShowDialog(PrismManager.ActivityView, new DialogParameters { { "value", PrismManager.ActivityLstShareView }, { "fileInfo", FileInfo } });
                }
                else if (p.Equals("Comment"))
                {
                    // Opens the full comment list in the main region, passing FileInfo under both
                    // parameter names.
                    _regionManager.RequestNavigate(PrismManager.MainViewRegionName, PrismManager.CommentLstView, new NavigationParameters { { "value", FileInfo }, { "FileItem", FileInfo } });
                }
                else if (p.Equals("Expanded"))
                {
                    // Expanding hands the parsed lyrics to the bound Lrcs list.
                    Lrcs = HasLrcs;
                }
                else
                {
                    //scroll to bottom to load more comment
                    if (p is ScrollChangedEventArgs args && CommentLst?.Count > 0 && FileInfo != null && Loading.CanUpdateData && UIHelper.IsScrollToBottom(args))
                    {
                        // Paging runs only at the bottom of a non-empty list for a selected file
                        // while Loading allows it. The paging model and the list are captured
                        // first, so a page fetched across a navigation is added to the list it
                        // belongs to.
                        var loading = Loading;
                        var currentLst = CommentLst;
                        loading.IsLoadingMore = true;
                        // Pre-increments the captured page counter, so the request asks for the
                        // page after the last one loaded.
                        var commentLst = IFHandle.Analyze<List<CommentModel>>(await FbInterface.File_comment_listAsync(FileInfo.fid_original, FileInfo.uid_original, ++loading.IndexPage, "update_time_desc"), out CodeMsgModel Msg, "list");
                        if (commentLst != null)
                        {
                            currentLst.AddRange(commentLst);
                            // A short page marks the end. With a page limit of 20, a page of 7
                            // comments sets IsLastPage.
                            if (commentLst.Count < App.GlobalVariable.Pagelimit)
                            {
                                loading.IsLastPage = true;
                            }

                        }
                        else
                        {
                            // A failed or unparsable page also ends paging, so the same page is
                            // not requested again on each scroll.
                            loading.IsLastPage = true;
                        }
                        // Cleared after both outcomes so that paging can resume on the next
                        // scroll.
                        loading.IsLoadingMore = false;
                    }
                }
            });
            // Posts non-blank text for the selected file through the loading dialog.
            CommentPublishCommand = new DelegateCommand<object>(p =>
            {
                if (p is string txtComment && !string.IsNullOrWhiteSpace(txtComment) && FileInfo != null)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_commentAsync(FileInfo.fid_original, FileInfo.uid_original, txtComment, 0, Array.Empty<int>()) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // On success it tells the view, under "TxtComment", that the post went
                            // through, and counts the new comment locally without asking the
                            // server.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.FileInfoMetadataView, new Dictionary<string, object> { { "TxtComment", null } }));
                            CommentCount += 1;

                            // Starts paging over: a fresh model moved to the first page, whose
                            // result replaces CommentLst so the new comment appears at the top.
                            Loading = new LoadingMoreModel();
                            FbInterface.File_comment_listAsync(FileInfo.fid_original, FileInfo.uid_original, ++Loading.IndexPage, "update_time_desc").ContinueWith(t =>
                            {
                                if (IFHandle.Analyze<List<CommentModel>>(t.Result, out CodeMsgModel Msg, "list") is List<CommentModel> commentLst)
                                {
                                    FileListDatabase.SetItem($"Comment{FileInfo.fid}", t.Result);
                                    CommentLst = new ObservableCollection<CommentModel>(commentLst);
                                }
                            });
                        }
                    });
                }
            });
            CommentDetailCommand = new DelegateCommand<object>(p =>
            {
                if (p is CommentModel comment)
                {
                    _dialog.ShowDialog(PrismManager.CommentView, new DialogParameters { { "Detail", FileInfo }, { "Comment", comment } }, args => { });
                }
            });
            CommentReplyCommand = new DelegateCommand<object>(p =>
            {
                if (p is CommentModel comment)
                {
                    _dialog.ShowDialog(PrismManager.CommentWriteView, new DialogParameters { { "Detail", FileInfo }, { "Comment", comment } }, args => { });
                }
            });
            // Opens a comment image only when its cached copy already exists on disk. Nothing is
            // downloaded here.
            CommentImageCommand = new DelegateCommand<object>(p =>
            {
                if (p is ImglistItem comment)
                {
                    FileSystemInfo fileInfo = new FileInfo(FileHelper.CacheImagePathFind(comment.url));
                    if (fileInfo != null && fileInfo.Exists)
                    {
                        _dialog.Show(PrismManager.ImageBrowserView, new DialogParameters { { "value", fileInfo.FullName } });
                    }
                }
            });
            LikeCommentCommand = new DelegateCommand<object>(p =>
            {
                if (p is CommentModel comment && FileInfo != null)
                {
                    // Sends the opposite of the current support state: 1 to like when it is 0,
                    // otherwise 0 to remove the like.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_comment_supportAsync(FileInfo.fid_original, FileInfo.uid_original, comment.comment_id, comment.support_status == 0 ? 1 : 0) } }, args =>
                    {
                        // The pattern is var _ always matches, so the condition only depends on
                        // the dialog result. Analyze is called just to fill Msg.
                        if (args.Result == ButtonResult.Yes && IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel Msg) is var _)
                        {
                            // Code 1 means success. Only then are the flag and counter flipped, so
                            // a like at support 5 becomes 6 with status 1.
                            if (Msg.code == 1)
                            {
                                if (comment.support_status == 0)
                                {
                                    comment.support_status = 1;
                                    comment.support += 1;
                                }
                                else
                                {
                                    comment.support_status = 0;
                                    comment.support -= 1;
                                }
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", Msg } });
                            }
                        }

                    });
                }
            });
            DeleteCommentCommand = new DelegateCommand<object>(p =>
            {
                if (p is CommentModel comment && FileInfo != null)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_comment_deleteAsync(FileInfo.fid_original, FileInfo.uid_original, comment.comment_id) } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes && IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel Msg) is var _)
                        {
                            if (Msg.code == 1)
                            {
                                // A deleted comment stays in CommentLst with its is_delete flag
                                // set, and the view hides or marks it.
                                comment.is_delete = 1;
                            }
                            else
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", Msg } });
                            }
                        }
                    });
                }
            });
            BlockCommentCommand = new DelegateCommand<object>(p =>
            {
                if (p is CommentModel comment)
                {
                    // Toggles blocking of the commenter's uid: "delete" when already blocked,
                    // otherwise "add". The request runs even with no file selected.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.File_comment_blockAsync(comment.uid, comment.blocked == 1 ? "delete" : "add") } }, args =>
                    {
                        if (args.Result == ButtonResult.Yes && FileInfo != null)
                        {
                            if (IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel Msg) is var _)
                            {
                                if (Msg.code == 1)
                                {

                                    // After a successful block or unblock, the first comment page
                                    // is reloaded from scratch so the list reflects the new block
                                    // state.
                                    Loading = new LoadingMoreModel();
                                    FbInterface.File_comment_listAsync(FileInfo.fid_original, FileInfo.uid_original, ++Loading.IndexPage, "update_time_desc").ContinueWith(t =>
                                    {
                                        if (IFHandle.Analyze<List<CommentModel>>(t.Result, out CodeMsgModel Msg, "list") is List<CommentModel> commentLst)
                                        {
                                            FileListDatabase.SetItem($"Comment{FileInfo.fid}", t.Result);
                                            CommentLst = new ObservableCollection<CommentModel>(commentLst);
                                        }
                                    });
                                }
                                else
                                {
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", Msg } });
                                }
                            }
                        }
                    });
                }
            });
        }

        #endregion
    }


}
