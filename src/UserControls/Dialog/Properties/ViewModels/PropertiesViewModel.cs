/*
 * A Prism dialog view model that shows details of one file: OnDialogOpened takes a FileInfoModel,
 * applies any cached extra-info response at once, then requests fresh extra info and an external
 * subtitle list in the background. ApplyMoreInfo spreads the extra-info response over bindable
 * properties: IMDb binding, audio tracks, EXIF, image metrics, embedded subtitle titles, lyrics
 * and a bitrate chart. ActionCommand opens follow-up dialogs to upload a screenshot as the
 * thumbnail or to bind an IMDb title, or it opens an IMDb page, and FileRemarkCommand saves a
 * remark. Every later step reads the FileInfo set on opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using LiveCharts;
using LiveCharts.Wpf;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Properties.ViewModels;

internal class PropertiesViewModel : BindableBase, IDialogAware
{
    private FileInfoModel _fileInfo;
    private ImdbInfoModel _imdbInfo;
    private bool _canShear;
    private ObroLioDetailInfoModel _obroLioInfo;
    private SeriesCollection _seriesCollection;
    private List<Audio_listItem> _audioLst;
    private List<string> _subtitleLst;
    private List<string> _subtitleLstExternal;
    private FileDetailInfoModel _imageDesc;
    private List<ExifModel> _exif;
    private List<LrcModel> _lrcs;
    private readonly IDialogService _dialog;
    private readonly IEventAggregator _eventAggregator;
    private bool _isDisplayRemark = true;

    public string Title { get; set; } = "Details";

    public PropertiesViewModel(IDialogService dialog, IEventAggregator eventAggregator)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;

        // Closing from the view reports No, so callers that act only on Yes do nothing.
        CloseCommand = new DelegateCommand<object>(p =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        });

        // The command parameter is compared with the action names "Screenshot", "ImdbBind" and
        // "ImdbBrowser"; any other value does nothing.
        ActionCommand = new DelegateCommand<object>(p =>
        {
            if (p.Equals("Screenshot"))
            {
                var parameters = new DialogParameters
                {
                    { "value", FileInfo },
                    { "info", ImdbInfo }
                };
                // The screenshot dialog hands back the chosen image in "value". A path that is not
                // an existing local file is first downloaded to a cache path, so the upload always
                // gets a file on disk.
                _dialog.ShowDialog(PrismManager.PropertiesScreenshotView, parameters, async args =>
                {
                    if (args.Result != ButtonResult.Yes || FileInfo == null) return;

                    var imagePath = args.Parameters.GetValue<string>("value");
                    if (!System.IO.File.Exists(imagePath))
                    {
                        var cachePath = FileHelper.CacheImagePathFind(imagePath);
                        await FileHelper.FileDownload(imagePath, cachePath);
                        imagePath = cachePath;
                    }

                    // The upload task is started here and passed to the loading dialog, which
                    // returns the server reply under "request" on Yes.
                    var loadingParameters = new DialogParameters
                    {
                        { "task", FbInterface.File_more_info_thumb_uploadAsync(FileInfo.fid, FileInfo.fid_share, imagePath) }
                    };
                    _dialog.ShowDialog(PrismManager.LoadingView, loadingParameters, result =>
                    {
                        if (result.Result != ButtonResult.Yes) return;

                        var uploaded = IFHandle.Analyze<FileInfoModel>(result.Parameters.GetValue<string>("request"), out CodeMsgModel _, "");
                        // Only the thumbnail fields are copied from the reply, and ThumbOnline
                        // takes the big thumbnail so the shown image changes at once.
                        if (uploaded != null)
                        {
                            FileInfo.thumb = uploaded.thumb;
                            FileInfo.thumb_big = uploaded.thumb_big;
                            FileInfo.thumb_small = uploaded.thumb_small;
                            FileInfo.ThumbOnline = uploaded.thumb_big;
                        }
                    });
                });
                return;
            }

            if (p.Equals("ImdbBind"))
            {
                var parameters = new DialogParameters
                {
                    { "value", FileInfo },
                    { "info", ImdbInfo }
                };
                _dialog.ShowDialog(PrismManager.PropertiesImdbBindView, parameters, args =>
                {
                    if (args.Result != ButtonResult.Yes) return;

                    // After a successful bind, the extra info is fetched again and stored under
                    // the same cache key that OnDialogOpened reads. The IMDb poster then becomes
                    // the shown thumbnail, and the result is not passed through ApplyMoreInfo.
                    FbInterface.File_more_infoAsync(FileInfo.fid, 0).ContinueWith((Task<string> t) =>
                    {
                        var moreInfo = IFHandle.Analyze<FileMoreInfoModel>(t.Result, out CodeMsgModel _, "");
                        if (moreInfo != null)
                        {
                            FileListDatabase.SetItem($"Info{FileInfo.fid}", t.Result);
                            ImdbInfo = moreInfo.bind?.imdb_info;
                            FileInfo.ThumbOnline = moreInfo.bind?.imdb_info?.poster;
                        }
                    });
                });
                return;
            }

            if (p.Equals("ImdbBrowser"))
            {
                // With a known IMDb id the title page opens. Otherwise a search runs on the file
                // name up to its first dot, so "Movie.2010.mkv" searches for "Movie".
                string url;
                if (ImdbInfo?.imdb_id != null)
                    url = "https://m.imdb.com/title/" + ImdbInfo?.imdb_id + "/";
                else
                    url = "https://www.imdb.com/find?q=" + FileInfo.file_name.Split('.').FirstOrDefault();

                ControlCommands.ProcessStartCommand.Execute(url);
            }
        });

        FileRemarkCommand = new DelegateCommand<object>(p =>
        {
            if (p is string remark)
            {
                // The local remark changes first so the binding shows it; the server call is not
                // awaited and its reply is not checked.
                FileInfo.remark = remark;
                FbInterface.File_remarkAsync(FileInfo.uid, FileInfo.fid, remark);
            }
        });
    }

    public FileInfoModel FileInfo
    {
        get => _fileInfo;
        set => SetProperty(ref _fileInfo, value);
    }

    public ImdbInfoModel ImdbInfo
    {
        get => _imdbInfo;
        set => SetProperty(ref _imdbInfo, value);
    }

    public bool CanShear
    {
        get => _canShear;
        set => SetProperty(ref _canShear, value);
    }

    public bool IsDisplayRemark
    {
        get => _isDisplayRemark;
        set => SetProperty(ref _isDisplayRemark, value);
    }

    public ObroLioDetailInfoModel ObroLioInfo
    {
        get => _obroLioInfo;
        set => SetProperty(ref _obroLioInfo, value);
    }

    public SeriesCollection SeriesCollection
    {
        get => _seriesCollection;
        set => SetProperty(ref _seriesCollection, value);
    }

    public List<Audio_listItem> AudioLst
    {
        get => _audioLst;
        set => SetProperty(ref _audioLst, value);
    }

    public List<string> SubtitleLst
    {
        get => _subtitleLst;
        set => SetProperty(ref _subtitleLst, value);
    }

    public List<string> SubtitleLstExternal
    {
        get => _subtitleLstExternal;
        set => SetProperty(ref _subtitleLstExternal, value);
    }

    public FileDetailInfoModel ImageDesc
    {
        get => _imageDesc;
        set => SetProperty(ref _imageDesc, value);
    }

    public List<ExifModel> Exif
    {
        get => _exif;
        set => SetProperty(ref _exif, value);
    }

    public List<LrcModel> Lrcs
    {
        get => _lrcs;
        set => SetProperty(ref _lrcs, value);
    }

    public DelegateCommand<object> CloseCommand { get; set; }

    public DelegateCommand<object> ActionCommand { get; set; }

    public DelegateCommand<object> FileRemarkCommand { get; set; }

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
        // Anything but a FileInfoModel under "value" leaves the dialog empty, and no request is
        // made.
        if (parameters.GetValue<object>("value") is not FileInfoModel fileInfo) return;

        FileInfo = fileInfo;
        Action<FileMoreInfoModel> actionInfo = ApplyMoreInfo;

        // A cached response under "Info" plus the file id is applied before the network request,
        // so details show at once. The fresh reply then replaces the cache entry and is applied
        // again over the same properties.
        var cached = FileListDatabase.GetItem($"Info{FileInfo.fid}");
        if (cached != null)
        {
            var cachedInfo = IFHandle.Analyze<FileMoreInfoModel>(cached, out CodeMsgModel _, "");
            if (cachedInfo != null)
                actionInfo(cachedInfo);
        }

        FbInterface.File_more_infoAsync(FileInfo.fid, 0).ContinueWith((Task<string> t) =>
        {
            var moreInfo = IFHandle.Analyze<FileMoreInfoModel>(t.Result, out CodeMsgModel _, "");
            if (moreInfo != null)
            {
                FileListDatabase.SetItem($"Info{FileInfo.fid}", t.Result);
                actionInfo(moreInfo);
            }
        });

        // External subtitles are looked up by fid_original and uid_original rather than by fid.
        FbInterface.File_subtitle_listAsync(FileInfo.fid_original, FileInfo.uid_original).ContinueWith((Task<string> t) =>
        {
            var subtitles = IFHandle.Analyze<SubtitleLstModel>(t.Result, out CodeMsgModel _, "");
            if (subtitles?.srt_list?.Count > 0)
            {
                // Each language with at least one subtitle becomes "count language", so three
                // English files give "3 English". The list stays unset when the reply has none.
                SubtitleLstExternal = subtitles.srt_list
                    .Where(x => x.subtitles?.Count > 0)
                    .Select(lang => $"{lang.subtitles.Count} {lang.language}")
                    .ToList();
            }
        });
    }

    /// <summary>
    /// This method can run twice for one file, once from the cache and once from a task
    /// continuation. The second call overwrites the first, except for the chart, which is built
    /// only once.
    /// </summary>
    private void ApplyMoreInfo(FileMoreInfoModel moreInfo)
    {
        // A missing file_info or file leaves file_count at 0.
        FileInfo.file_count = moreInfo.file_info?.@file?.file_count ?? 0;

        // CanShear and IsDisplayRemark are only ever moved away from their defaults here and are
        // never reset. Editable videos allow shearing, and read-only files with a blank remark
        // hide the remark area.
        if (FileInfo.Extension == FileExtension.Video && FileInfo.read_only == 0)
            CanShear = true;

        if (FileInfo.read_only == 1 && string.IsNullOrWhiteSpace(FileInfo.remark))
            IsDisplayRemark = false;

        ImdbInfo = moreInfo.bind?.imdb_info;
        ObroLioInfo = moreInfo.obrolio_info;
        AudioLst = moreInfo.audio_list;
        Exif = moreInfo.exif;

        var detail = moreInfo.info;
        if (detail != null)
        {
            if (FileInfo.Extension == FileExtension.Image && !string.IsNullOrWhiteSpace(detail.MimeType))
            {
                try
                {
                    // MIME types are cut to the subtype in upper case, so "image/jpeg" becomes
                    // "JPEG".
                    detail.MimeType = detail.MimeType?.Split('/').LastOrDefault()?.ToUpper();

                    // When EXIF dimensions are present, they replace the stored length and width.
                    if (detail.ExifImageLength > 0)
                    {
                        detail.ImageLength = detail.ExifImageLength;
                        detail.ImageWidth = detail.ExifImageWidth;
                    }

                    // The pixel count is turned into a whole-number label by long integer
                    // division. For example, 4000 by 3000 gives 12000000, shown as "12 MP"; 800 by
                    // 600 gives 480000, shown as "480 KP"; and zero gives an empty string.
                    long pixels = detail.ImageLength * detail.ImageWidth;
                    if (pixels > 1000000L)
                        detail.MPLength = $"{pixels / 1000000L} MP";
                    else if (pixels > 1000L)
                        detail.MPLength = $"{pixels / 1000L} KP";
                    else if (pixels > 0L)
                        detail.MPLength = $"{pixels} P";
                    else
                        detail.MPLength = string.Empty;

                    // Each rational EXIF value is reduced and then divided, with a missing
                    // denominator counting as 1. Focal length keeps two decimals, so if Reduce
                    // yields 35 and 1 the result is "35".
                    if (!string.IsNullOrWhiteSpace(detail.FocalLength))
                    {
                        var (numerator, denominator) = MathHelper.Reduce(detail.FocalLength);
                        detail.FocalLength = Math.Round((double)numerator / denominator.GetValueOrDefault(1), 2).ToString();
                    }

                    if (!string.IsNullOrWhiteSpace(detail.ExposureBiasValue))
                    {
                        var (numerator, denominator) = MathHelper.Reduce(detail.ExposureBiasValue);
                        // Exposure bias is rounded to a whole number.
                        detail.ExposureBiasValue = Math.Round((double)numerator / denominator.GetValueOrDefault(1), 0).ToString();
                    }

                    if (!string.IsNullOrWhiteSpace(detail.FNumber))
                    {
                        var (numerator, denominator) = MathHelper.Reduce(detail.FNumber);
                        // The F-number keeps one decimal, so if Reduce yields 28 and 10 the result
                        // is "2.8".
                        detail.FNumber = Math.Round((double)numerator / denominator.GetValueOrDefault(1), 1).ToString();
                    }

                    // An exposure time shows as a whole number when there is no denominator or the
                    // value is over one. Otherwise it shows as "1/" followed by the inverted
                    // ratio, so 1 over 250 gives "1/250".
                    if (!string.IsNullOrWhiteSpace(detail.ExposureTime))
                    {
                        var (numerator, denominator) = MathHelper.Reduce(detail.ExposureTime);
                        if (!denominator.HasValue)
                            detail.ExposureTime = $"{numerator}";
                        else if (numerator > denominator)
                            detail.ExposureTime = $"{numerator / denominator}";
                        else
                            detail.ExposureTime = $"1/{denominator / numerator}";
                    }

                    // ImageDesc is set only for images whose formatting ran through. An exception
                    // anywhere above skips this line and leaves ImageDesc as it was, while the
                    // stream and lyric handling below still runs.
                    ImageDesc = detail;
                }
                catch
                {
                }
            }

            // Embedded subtitle streams are listed by their title tag, and untitled subtitle
            // streams are left out. SubtitleLst keeps its previous value if no stream qualifies.
            var subtitleStreams = detail.streams?
                .Where(x => x?.codec_type?.Equals("subtitle") == true && !string.IsNullOrWhiteSpace(x.tags?.title))
                .ToList();
            if (subtitleStreams != null && subtitleStreams.Count > 0)
                SubtitleLst = subtitleStreams.Select(streamsItem => streamsItem.tags.title).ToList();

            // Only the first format tag whose key contains "lyrics" and holds a string is read.
            // The loop ends there even when that text is blank or parses to nothing.
            if (detail?.format?.tags is JObject tags)
            {
                foreach (var pair in tags)
                {
                    if (!pair.Key.Contains("lyrics") || pair.Value?.Type != JTokenType.String) continue;

                    var lyricText = pair.Value.ToString();
                    if (!string.IsNullOrWhiteSpace(lyricText))
                    {
                        var lrcs = LyricOperation.ParseLrcLine(lyricText);
                        if (lrcs != null)
                            Lrcs = lrcs;
                    }

                    break;
                }
            }
        }

        // The chart is built once per view model. It is built on the WPF dispatcher because the
        // series and brushes are dispatcher objects tied to the thread that creates them, and this
        // method can run on a task thread.
        if (moreInfo.bitrate_curve?.Count > 0 && SeriesCollection == null)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var seriesCollection = new SeriesCollection();
                // The line is drawn without point markers. It is filled with a vertical gradient
                // that runs from the stroke colour at the top to a lighter tint at the bottom.
                var lineSeries = new LineSeries
                {
                    Name = "",
                    Title = "",
                    PointGeometrySize = 0d,
                    Values = new ChartValues<double>(moreInfo.bitrate_curve),
                    Stroke = new SolidColorBrush(Color.FromRgb(87, 213, 249)),
                    Fill = new LinearGradientBrush
                    {
                        StartPoint = new Point(0d, 1d),
                        EndPoint = new Point(0d, 0d),
                        GradientStops = new GradientStopCollection
                        {
                            new GradientStop { Offset = 1d, Color = Color.FromRgb(87, 213, 249) },
                            new GradientStop { Offset = 0d, Color = Color.FromRgb(173, 231, 248) }
                        }
                    }
                };
                seriesCollection.Add(lineSeries);
                SeriesCollection = seriesCollection;
            });
        }
    }
}
