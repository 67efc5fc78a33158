/*
 * Shows a busy dialog while it awaits work passed in as dialog parameters, or while it builds a
 * playable video quality list, and then closes itself with a result. OnDialogOpened applies the
 * "cancelable" and "message" parameters first. It then checks "task" before "downloadurl", and the
 * download branch is never reached when "task" is present. Task outcomes go back to the caller
 * through RequestClose.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    internal class LoadingViewModel : BindableBase, IDialogAware
    {
        public string Title { get; set; } = string.Empty;
        private bool _isCancelable = true;
        private readonly IDialogService _dialog;
        private string _message;
        public event Action<IDialogResult> RequestClose;

        public LoadingViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            // Closes with ButtonResult.No, the same result a failed task produces.
            CloseCommand = new DelegateCommand(() =>
            {
                this.RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });
        }

        public DelegateCommand CloseCommand { get; set; }

        public bool IsCancelable
        {
            get { return _isCancelable; }
            set { SetProperty(ref _isCancelable, value); }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                // SetProperty returns true only when the value actually changed. HasMessage is
                // computed from Message, so bindings need this extra notification to refresh it.
                if (SetProperty(ref _message, value))
                {
                    RaisePropertyChanged("HasMessage");
                }
            }
        }
        public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        { }

        /// <summary>
        /// The type tests run from most specific to least: Task&lt;string&gt;[], then
        /// Task&lt;string&gt;, then Task. A Task&lt;string&gt; is also a Task, so testing Task
        /// first would drop its string result.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.ContainsKey("cancelable"))
            {
                IsCancelable = parameters.GetValue<bool>("cancelable");
            }
            if (parameters.ContainsKey("message"))
            {
                Message = parameters.GetValue<string>("message");
            }
            if (parameters.ContainsKey("task"))
            {
                if(parameters.GetValue<Object>("task") is Task<string>[] tasks)
                {
                    // WhenAll over Task<string>[] yields a Task<string[]>, so the result keeps
                    // input order: tasks returning "a" and "b" send ["a","b"] as "requests". If
                    // any task faults or is canceled, the status is not RanToCompletion and the
                    // dialog closes with No.
                    await Task.WhenAll(tasks).ContinueWith(t =>
                    {
                        // The continuation may run off the UI thread, so closing is marshalled
                        // through the application dispatcher.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.RequestClose?.Invoke(t.Status == TaskStatus.RanToCompletion
                                ? new DialogResult(ButtonResult.Yes, new DialogParameters { { "requests", t.Result } })
                                : new DialogResult(ButtonResult.No));
                        });
                    });
                    return;
                }
                else if(parameters.GetValue<Object>("task") is Task<string> task){
                    await task.ContinueWith(t =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.RequestClose?.Invoke(t.Status == TaskStatus.RanToCompletion
                                ? new DialogResult(ButtonResult.Yes, new DialogParameters { { "request", t.Result } })
                                : new DialogResult(ButtonResult.No));
                        });
                    });
                    return;
                }
                else  if (parameters.GetValue<Object>("task") is Task task1)
                {
                    // This branch closes with Yes whatever the task's final status is.
                    await task1.ContinueWith(task =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            this.RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                        });
                    });
                    return;
                }
                // A "task" value of any other type returns without closing the dialog.
                return;
            }

            if (parameters.ContainsKey("downloadurl"))
            {
                if (parameters.TryGetValue<FileInfoModel>("downloadurl", out var fileInfo))
                {
                    var (QualityLstModel, codeMsg) = await VideoQualityHelper.FetchQualityListAsync(fileInfo);
                    // Offline downloads are merged in only when the fetch returned a non-empty
                    // list.
                    if (QualityLstModel != null && QualityLstModel.list?.Count > 0)
                    {
                        QualityLstModel = VideoQualityHelper.MergeWithOfflineDownloads(QualityLstModel, fileInfo);
                    }

                    // 回退兜底：QualityLst 中没有可播放的源时，
                    // 若本地有已完成的离线下载或本地文件，则注入进去，保证能继续播放
                    if (QualityLstModel == null
                        || QualityLstModel.list == null
                        || !QualityLstModel.list.Any(VideoQualityHelper.HasPlayableSource))
                    {
                        // A completed offline download for fid_original counts as a local copy,
                        // and so does an existing file at path. A blank path skips the File.Exists
                        // check.
                        bool hasLocalSingle = VideoQualityHelper.HasCompletedOfflineDownload(fileInfo.fid_original)
                                              || (!string.IsNullOrWhiteSpace(fileInfo.path)
                                                  && File.Exists(fileInfo.path));
                        if (hasLocalSingle)
                        {
                            QualityLstModel = VideoQualityHelper.EnsurePlaybackQualityList(fileInfo, QualityLstModel);
                        }
                    }

                    // Success needs at least one entry with a playable source. The list is
                    // returned under "QualityLst".
                    if (QualityLstModel != null
                        && QualityLstModel.list?.Count > 0
                        && QualityLstModel.list.Any(VideoQualityHelper.HasPlayableSource))
                    {
                        this.RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters { { "QualityLst", QualityLstModel } }));
                    }
                    else
                    {
                        // A nonzero code from the fetch is shown to the user through the tooltip
                        // dialog. Otherwise a generic notice says high quality is unavailable.
                        if(codeMsg.code != 0)
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", codeMsg } }, null);
                        }
                        else
                        {
                            VideoQualityHelper.ShowHighQualityUnavailable(_dialog);
                        }
                        // The loading dialog closes with No after the notice has been shown.
                        this.RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    }
                }
            }
        }
    }
}
