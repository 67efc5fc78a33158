/*
 * Drives a question view shown in the main region that asks whether to carry out a pending
 * transfer. OnNavigatedTo receives the question text and, optionally, a file list. CloseCommand
 * then acts on the answer: with a list it downloads those files, and without one it re-uploads
 * watched temporary files whose hash has changed. It may then persist the do-not-ask-again choice,
 * and it always clears the main region, which dismisses the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Common;
using Prism.Mvvm;
using Prism.Regions;

namespace ObroLio.Resources.UserControls.Dialog.Transfer.ViewModels;

internal class TransferAskAboutViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    private string _question;
    private bool _isAgain;
    private readonly IRegionManager _regionManager;

    public TransferAskAboutViewModel(IRegionManager regionManager)
    {
        _regionManager = regionManager;
        CloseCommand = new DelegateCommand<object>(p =>
        {
            // Only the "Done" answer transfers anything; any other parameter skips to saving the
            // preference and closing.
            if (p.Equals("Done"))
            {
                // 操作暂时存储文件
                if (Files is null)
                {
                    // Distinct removes repeated watcher paths, so each file is hashed and uploaded
                    // at most once per close.
                    FileWatcher.WatcherOffline.GetTempFilePath().Distinct().ToList().ForEach(path =>
                    {
                        // 获取数据库中最新的文件信息
                        var file = App.GlobalVariable.TransferFile.DownloadLst.LastOrDefault(x => new FileInfo(x.PathFileInfo).FullName.Equals(path));
                        // LastOrDefault takes the newest download record whose full path matches;
                        // paths with no record are skipped.
                        if (file is not null)
                        {
                            // 判断哈希，不一致时上传
                            var hash = JsonEncryption.ComputeHashFile(new FileInfo(path));
                            // An empty hash, or one equal to the stored hash, stops here, so
                            // unchanged files are not uploaded again.
                            if (string.IsNullOrWhiteSpace(hash) || hash.Equals(file.FileInfo.hash)) return;
                            App.GlobalVariable.TransferFile.UploadFiles(new FileInfoModel { reason = "auto", fid = file.FileInfo.parent_id, uid = file.FileInfo.uid }, [path]);
                            // The new hash is written to every matching record, not only the
                            // newest, and persisted off the UI thread, so the next close compares
                            // against the uploaded content.
                            Task.Run(() =>
                            {
                                // 将文件信息更新至数据库
                                App.GlobalVariable.TransferFile.DownloadLst.Where(x => new FileInfo(x.PathFileInfo).FullName.Equals(path))
                                .ToList().ForEach(x =>
                                {
                                    x.FileInfo.hash = hash;
                                    DownloadDatabase.SetItem(x);
                                });
                            });
                        }
                    });
                }else if (Files.Count > 0)
                {
                    // An empty list does nothing, whereas a null list takes the temp-file branch
                    // above.
                    App.GlobalVariable.TransferFile.DownLoadFiles(Files);
                }
            }
            
            if (IsAgain)
            {
                // Ticking the box stores IsSynchronous as false and writes the whole settings
                // object back under the "SettingConstant" key.
                App.GlobalVariable.SettingConstant.IsSynchronous = !IsAgain;
                UserInfoDatabase.SetItem("SettingConstant", JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant));
            }

            _regionManager.Regions[PrismManager.MainViewRegionName].RemoveAll();
        });
    }

    public string Question
    {
        get => _question;
        set => SetProperty(ref _question, value); 
    }

    public bool IsAgain
    {
        get => _isAgain;
        set => SetProperty(ref _isAgain, value); 
    }

    public DelegateCommand<object> CloseCommand { get; set; }
    public bool KeepAlive => false;
    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    public List<FileInfoModel>? Files { get; set; }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (navigationContext.Parameters.GetValue<string>("value") is { } msg)
        {
            Question = msg;
        }
        if (navigationContext.Parameters.GetValue<List<FileInfoModel>>("files") is { } files)
        {
            Files = files;
        }
    }
            
}
