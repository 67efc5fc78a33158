/*
 * Runs a network speed test dialog: on open it shows a loading dialog to fetch a list of test
 * servers, restores the saved server selection and prepares a chart for every entry. It tests one
 * download at a time. The first "our" entry starts at once, and each completion handler starts the
 * next untested entry, going through "our" and then "third". While a download runs, a background
 * loop samples the downloaded byte count into a speed value and a chart point. On close, the
 * selected server is saved to the settings and any downloads still running are stopped.
 */
using Downloader;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Prism.Services.Dialogs;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using ObroLio.Resources.Helper;
using Newtonsoft.Json;
using Point = System.Windows.Point;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Color = System.Windows.Media.Color;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    /// <summary>
    /// SpeedTest.xaml 的交互逻辑
    /// </summary>
    class SpeedTestViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Only used to show the loading dialog that fetches the server list.
        /// </summary>
        private readonly IDialogService _dialog;
        public event Action<IDialogResult>? RequestClose;
        public SpeedTestViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            CloseCommand = new DelegateCommand(CloseAction);
            // A click on an entry toggles it: a running test is stopped, and an entry whose status
            // is ordered after Running gets a fresh chart and is tested again. Entries still at
            // None or Created are ignored.
            SpeedTestCommand = new DelegateCommand<Object>(p =>
            {
                if (p is TestNetworkItem item)
                {
                    if (item.Status == DownloadStatus.Running)
                    {
                        // Stop runs on a worker task so the UI thread does not wait for the
                        // download to end.
                        Task.Run(() => { item.Downloader?.Stop(); });
                        return;
                    }
                    if (item.Status > DownloadStatus.Running)
                    {
                        // A new collection replaces the old chart, so the retest starts again from
                        // a single zero point.
                        item.SeriesCollection = new SeriesCollection
                        {
                            new LineSeries
                            {
                                LineSmoothness = 6,
                                PointGeometrySize = 0,
                                Values = new ChartValues<long>() { 0 },
                                Stroke = new SolidColorBrush(Color.FromRgb(87, 213, 249)),
                                Fill = new LinearGradientBrush
                                {
                                    StartPoint = new Point(0, 1),
                                    EndPoint = new Point(0, 0),
                                    GradientStops = new GradientStopCollection()
                                    {
                                        new GradientStop(){Offset = 1,Color = Color.FromRgb(87, 213, 249)},
                                         new GradientStop(){Offset = 0,Color = Color.FromRgb(173, 231, 248)},
                                    }
                                }
                            }
                        };
                        // The retest runs on its own and does not start the entries after it.
                        SpeedTest(item);
                    }
                }
            });
        }
        /// <summary>
        /// Holds the "our" and "third" server lists; it stays null until the fetch in
        /// OnDialogOpened succeeds, and the event handlers read it.
        /// </summary>
        private TestNetworkModel _test_network;
        public TestNetworkModel Test_network
        {
            get { return _test_network; }
            set { SetProperty(ref _test_network, value); }
        }
        private IpInfoModel _ip_Info;

        public IpInfoModel Ip_Info
        {
            get { return _ip_Info; }
            set { SetProperty(ref _ip_Info, value); }
        }
        public string Title { get; set; } = string.Empty;
        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand<Object> SpeedTestCommand { get; set; }
        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
            // Test_network is null if the fetch failed or was not confirmed, so there is nothing
            // to save or stop.
            if (Test_network != null)
            {
                // First needs at least one selected entry, and OnDialogOpened always marks one
                // after a successful fetch.
                App.GlobalVariable.SettingConstant.Server = Test_network.our.First(x => x.IsSelected);
                // The whole settings object is written back as JSON under the "SettingConstant"
                // key.
                Helper.UserInfoDatabase.SetItem("SettingConstant", Newtonsoft.Json.JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant));
                // Stopping is done off the closing call. "our" entries are stopped only while
                // running, but every "third" entry that has a downloader is stopped.
                Task.Run(() =>
                {
                    foreach (var item in Test_network.our)
                    {
                        if (item.Downloader != null && item.Downloader.Status == DownloadStatus.Running)
                        {
                            item.Downloader.Stop();
                        }
                    }
                    foreach (var item in Test_network.third)
                    {
                        if (item.Downloader != null)
                        {
                            item.Downloader.Stop();
                        }
                    }
                });
            }
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The loading dialog runs the fetch task, and the callback only goes on when it closes
            // with Yes and hands back the raw reply as "request".
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.Test_network_urlAsync() } }, async args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        var network = IFHandle.Analyze<TestNetworkModel>(args.Parameters.GetValue<String>("request"), out CodeMsgModel msg);
                        if (network != null)
                        {
                            Test_network = network;
                            // Marks the saved server if it is still in the list, and otherwise
                            // falls back to the first entry.
                            var select = Test_network.our.FirstOrDefault(x => x.id == App.GlobalVariable.SettingConstant.Server.id);
                            if (select != null)
                                select.IsSelected = true;
                            else
                                Test_network.our.First().IsSelected = true;
                            foreach (var item in Test_network.our)
                            {
                                // Each chart starts with one zero value so the line has a starting
                                // point before any speed samples arrive.
                                item.SeriesCollection = new SeriesCollection
                                {
                                    new LineSeries
                                    {
                                        LineSmoothness = 6,
                                        PointGeometrySize = 0,
                                        Values = new ChartValues<long>() { 0 },
                                        Stroke = new SolidColorBrush(Color.FromRgb(87, 213, 249)),
                                        Fill = new LinearGradientBrush
                                        {
                                            StartPoint = new Point(0, 1),
                                            EndPoint = new Point(0, 0),
                                            GradientStops = new GradientStopCollection()
                                            {
                                                new GradientStop(){Offset = 1,Color = Color.FromRgb(87, 213, 249)},
                                                 new GradientStop(){Offset = 0,Color = Color.FromRgb(173, 231, 248)},
                                            }
                                        }
                                    }
                                };
                                // Only the entry at index 0 is started here; the rest are started
                                // one by one from Downloader_DownloadFileCompleted.
                                if (Test_network.our.IndexOf(item) < 1)
                                {
                                    SpeedTest(item);
                                }
                            }
                            // The "third" entries only get charts here and wait their turn in the
                            // completion chain.
                            foreach (var item in Test_network.third)
                            {
                                item.SeriesCollection = new SeriesCollection
                                {
                                    new LineSeries
                                    {
                                        LineSmoothness = 6,
                                        PointGeometrySize = 0,
                                        Values = new ChartValues<long>() { 0 },
                                        Stroke = new SolidColorBrush(Color.FromRgb(87, 213, 249)),
                                        Fill = new LinearGradientBrush
                                        {
                                            StartPoint = new Point(0, 1),
                                            EndPoint = new Point(0, 0),
                                            GradientStops = new GradientStopCollection()
                                            {
                                                new GradientStop(){Offset = 1,Color = Color.FromRgb(87, 213, 249)},
                                                 new GradientStop(){Offset = 0,Color = Color.FromRgb(173, 231, 248)},
                                            }
                                        }
                                    }
                                };
                            }

                            // The IP details are fetched after the server list is shown, and a
                            // failed parse leaves Ip_Info unchanged.
                            var response = IFHandle.Analyze<IpInfoModel>(await FbInterface.Ip_infoAsync(), out msg);
                            if (response != null)
                            {
                                Ip_Info = response;
                            }

                        }
                    }
                });
        }

        /// <summary>
        /// Splits item.path into a directory and a file name for the downloader, hooks both
        /// handlers and starts without awaiting. Both handlers later find the entry again by this
        /// path.
        /// </summary>
        private void SpeedTest(TestNetworkItem item)
        {
            FileInfo file = new FileInfo(item.path);
            item.Downloader = DownloadBuilder.New().WithUrl(item.m_url).WithDirectory(file.Directory.FullName).WithFileName(file.Name)
                                             .Build();
            item.Downloader.DownloadStarted += Downoader_DownloadStarted;
            item.Downloader.DownloadFileCompleted += Downloader_DownloadFileCompleted;
            item.Downloader.StartAsync();
        }

        private void Downoader_DownloadStarted(object? sender, DownloadStartedEventArgs e)
        {
            TestNetworkItem? item = null;
            // The entry is found by comparing its path with the file name reported by the event,
            // searching "our" before "third".
            var model = Test_network.our.FirstOrDefault(x => x.path.Equals(e.FileName));
            if (model != null)
            {
                item = model;
            }
            else
            {
                var thrid = Test_network.third.First(x => x.path.Equals(e.FileName));
                if (thrid != null)
                {
                    item = thrid;
                }
            }
            if (item != null)
            {
                var series = item.SeriesCollection.FirstOrDefault() as LineSeries;
                if (series != null)
                {

                    // Sampling runs on a worker task so the event handler returns at once.
                    Task.Run(async () =>
                    {
                        // The loop takes at most 50 counted samples, each after a 100 ms wait, so
                        // a test measures for about five seconds once data flows.
                        for (int i = 0; i < 50; i++)
                        {
                            // The entry's status is copied each tick, and a status past Running
                            // (for example after a stop from the command) ends the sampling.
                            item.Status = item.Downloader.Status;
                            if (item.Status > DownloadStatus.Running)
                            {
                                break;
                            }
                            if (item.Downloader.DownloadedFileSize == 0)
                            {
                                // While no bytes have arrived, the counter is moved back so the
                                // waiting ticks neither use up samples nor count toward elapsed
                                // time.
                                i -= 1;
                                await Task.Delay(100);
                                continue;
                            }
                            else
                            {
                                await Task.Delay(100);//获取字节
                                // The speed is total bytes divided by counted seconds, (i + 1) ×
                                // 0.1; for example, i = 2 with 600,000 bytes gives 600,000 / 0.3 =
                                // 2,000,000 bytes per second. Zero results are skipped.
                                if (((long)(item.Downloader.DownloadedFileSize / ((i + 1) * 0.1))) > 0)
                                {
                                    item.Speed = (long)(item.Downloader.DownloadedFileSize / ((i + 1) * 0.1));
                                    series.Values.Add(item.Speed);
                                }

                            }
                        }
                        // The download is stopped once sampling ends, whether the sample budget
                        // ran out or the status moved on.
                        item.Downloader.Stop();
                    });
                }
            }
        }

        /// <summary>
        /// Stores the final status of the finished entry and starts the next entry whose status is
        /// still None, keeping the tests one at a time.
        /// </summary>
        private void Downloader_DownloadFileCompleted(object? sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (sender is DownloadService service)
            {
                if (Test_network.our.Any(x => x.path.Equals(service.Package.FileName)))
                {
                    var item = Test_network.our.First(x => x.path.Equals(service.Package.FileName));
                    if (item != null)
                    {
                        item.Status = service.Status;
                        int index = Test_network.our.IndexOf(item);
                        if (index >= 0)
                        {
                            // If another "our" entry follows this one, it is the next to test.
                            if (Test_network.our.Count > index + 1)
                            {
                                var oher = Test_network.our[index + 1];
                                if (oher != null && oher.Status == DownloadStatus.None)
                                {
                                    SpeedTest(oher);
                                    return;
                                }
                            }
                            else if ((index + 1) == Test_network.our.Count && (Test_network.third.Count > 0))
                            {
                                // After the last "our" entry, the chain moves on to the first
                                // "third" entry.
                                var oher = Test_network.third[0];
                                if (oher != null && oher.Status == DownloadStatus.None)
                                {
                                    SpeedTest(oher);
                                    return;
                                }
                            }
                        }
                        else if (Test_network.third.Count > 1)
                        {
                            var oher = Test_network.third[1];
                            if (oher != null && oher.Status == DownloadStatus.None)
                            {
                                SpeedTest(oher);
                                return;
                            }
                        }
                    }
                }
                else if (Test_network.third.Any(x => x.path.Equals(service.Package.FileName)))
                {
                    // "third" entries chain to the next "third" entry; the last one starts nothing
                    // more.
                    var item = Test_network.third.FirstOrDefault(x => x.path.Equals(service.Package.FileName));
                    if (item != null)
                    {
                        item.Status = service.Status;
                        int index = Test_network.third.IndexOf(item);
                        if (Test_network.third.Count > index + 1)
                        {
                            var oher = Test_network.third[index + 1];
                            if (oher != null && oher.Status == DownloadStatus.None)
                            {
                                SpeedTest(oher);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Returns Yes only when the selected server differs from the saved one. This runs before
        /// OnDialogClosed saves the selection, so the comparison is still against the old value. If
        /// nothing was loaded, the selected id is null and the result is Yes.
        /// </summary>
        private void CloseAction()
        {
            int select_id = App.GlobalVariable.SettingConstant.Server.id;
            var isselect = Test_network?.our.FirstOrDefault(x => x.IsSelected)?.id;
            if (select_id == isselect)
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            else
                RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
        }
    }
}
