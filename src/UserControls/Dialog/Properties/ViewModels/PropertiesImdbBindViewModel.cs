/*
 * Backs a dialog that binds a video file to an IMDb title, unbinds it, or opens IMDb in the
 * browser. OnDialogOpened takes the file and any current binding from the parameters, then loads
 * the user's recently bound titles in the background. Bind and unbind each send their request
 * through the loading dialog. Each closes with Yes when the reply has code 1 and otherwise shows
 * the reply in a tooltip dialog. Bind, unbind and the IMDb search all read FileInfo, so it must be
 * set first.
 */
using ObroLio.Resources.Commands;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Windows;

namespace ObroLio.Resources.UserControls.Dialog.Properties.ViewModels
{
    class PropertiesImdbBindViewModel : BindableBase, IDialogAware
    {
        public string Title { get; set; } = "Details";

        private FileInfoModel _fileInfo;
        /// <summary>
        /// The current binding; null means the file is unbound, which makes unbinding do nothing
        /// and switches the browser command to a search.
        /// </summary>
        private ImdbInfoModel _imdbInfo;
        /// <summary>
        /// Recently bound titles, filled asynchronously after the dialog opens; it stays null if
        /// that request yields no list.
        /// </summary>
        private List<ImdbInfoModel> _imdbLst;

        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        public event Action<IDialogResult> RequestClose;

        public PropertiesImdbBindViewModel(IDialogService dialog, IEventAggregator eventAggregator)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            CloseCommand = new DelegateCommand<object>(p =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });

            // p is the numeric part of the title id and the "tt" prefix is added here, so p =
            // "123" sends "tt123". Unlike unbind, binding identifies the file by fid, fid_share
            // and uid_original.
            ImdbBindCommand = new DelegateCommand<object>(p =>
            {
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                {
                    {"task" ,FbInterface.Video_bind_imdbAsync(FileInfo.fid, $"tt{p}", FileInfo.fid_share,FileInfo.uid_original)}

                }, args =>
                {
                    if(args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msg, "");
                        if (msg.code == 1)
                        {
                            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                            {
                                {"Msg" ,msg }
                            }, null);
                        }

                    }
                });
            });

            // An ImdbInfoModel parameter opens that title's page directly. Otherwise the current
            // binding's page opens or, with no binding, an IMDb search for the file name up to its
            // first dot: "Movie.2010.mkv" searches "Movie".
            ImdbBrowserCommand = new DelegateCommand<object>(p =>
            {
                if (p is ImdbInfoModel imdb)
                {
                    ControlCommands.ProcessStartCommand.Execute("https://m.imdb.com/title/" + imdb.imdb_id + "/");
                    return;
                }

                var url = ImdbInfo?.imdb_id != null ? "https://m.imdb.com/title/" + ImdbInfo?.imdb_id + "/" : "https://www.imdb.com/find?q=" + FileInfo.file_name.Split('.').FirstOrDefault();

                ControlCommands.ProcessStartCommand.Execute(url);
            });

            ImdbUnBindCommand = new DelegateCommand<object>(p =>
            {
                if (ImdbInfo == null) 
                    return;

                // Unbind identifies the file by oss_fid and from_uid rather than the fid used for
                // binding, and it needs the current imdb_id.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters()
                {
                    {"task" ,FbInterface.Video_unbind_imdbAsync(FileInfo.oss_fid, ImdbInfo.imdb_id,FileInfo.from_uid)}

                }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        IFHandle.Analyze<CodeMsgModel>(args.Parameters.GetValue<string>("request"), out var msg, "");
                        if (msg.code == 1)
                        {
                            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters()
                            {
                                {"Msg" ,msg }
                            }, null);
                        }

                    }
                });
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

        public List<ImdbInfoModel> ImdbLst
        {
            get => _imdbLst;
            set => SetProperty(ref _imdbLst, value);
        }

        public DelegateCommand<object> CloseCommand { get; set; }
        public DelegateCommand<object> ImdbBindCommand { get; set; }
        public DelegateCommand<object> ImdbUnBindCommand { get; set; }
        public DelegateCommand<object> ImdbBrowserCommand { get; set; }

        public bool CanCloseDialog() => true;

        public void OnDialogClosed() { }

        /// <summary>
        /// Each parameter replaces the current value only when present, so a missing one keeps what
        /// was set before.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            var info= parameters.GetValue<ImdbInfoModel>("info");

            if (info is not null)
            {
                ImdbInfo = info;
            }

            var value = parameters.GetValue<FileInfoModel>("value");

            if (value is not null)
            {
                FileInfo = value;
            }

            // The request is not awaited, so the dialog shows before the list arrives. ImdbLst
            // raises change notification when the continuation assigns it.
            FbInterface.User_last_bind_imdbAsync().ContinueWith(t =>
            {
                var list= IFHandle.Analyze<List<ImdbInfoModel>>(t.Result,out _,"list");
                if (list is not null)
                {
                    ImdbLst = list;
                }  
            });

        }
    }
}
