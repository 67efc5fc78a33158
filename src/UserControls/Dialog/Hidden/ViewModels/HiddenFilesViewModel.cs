/*
 * Lists the user's hidden files and lets the user change a file's hide state or unhide it, each
 * through a server call run under the loading dialog. Selecting a row stores it in a local that
 * both the select and update commands capture, so an update acts on the last row selected. The
 * list is fetched on arrival as page 1 of 50 items and fetched again after a successful update. A
 * successful unhide only removes the row locally. A reply code of 1 counts as success, and any
 * other code is shown in the tooltip dialog.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HandyControl.Controls;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.UserControls.Dialog.Hidden.ViewModels;

class HiddenFilesViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    private ObservableCollection<FileInfoHideModel> _files;
    IDialogService _dialog;
    IEventAggregator _eventAggregator;
    public HiddenFilesViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;

        // Shared by the two closures below. It stays null until a row is selected, and the update
        // command does nothing while it is null.
        FileInfoHideModel? itemSelected = null;
        FileSelecedCommand = new DelegateCommand<object>(p =>
        {
            if (p is FileInfoHideModel item)
            {
                itemSelected = item;
            }
            return;
        });

        HiddenFileUpdateCommand = new DelegateCommand<object>(p =>
        {
            // The parameter is formatted to text and then parsed, so both the int 1 and the string
            // "1" give is_hide 1. A non-numeric parameter also makes the command do nothing.
            if (int.TryParse($"{p}", out int is_hide) && itemSelected is not null)
            {
                // The update call is made while the dialog parameters are built, and it sends only
                // the selected file's id as a one-element array.
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_hide_updateAsync(new int[] { itemSelected.hide_fid }, is_hide) } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        string result = args.Parameters.GetValue<string>("request");
                        string? Content = IFHandle.Analyze<string>(result, out CodeMsgModel codeMsgModel);
                        if (codeMsgModel.code == 1)
                        {
                            //修改成功刷新
                            FbInterface.File_hide_listAsync(1, 50).ContinueWith(t =>
                            {
                                // Fetches the same first page again and replaces the whole
                                // collection instead of patching one row. A reply that yields no
                                // list leaves the old collection in place.
                                List<FileInfoHideModel>? files = IFHandle.Analyze<List<FileInfoHideModel>>(t.Result, out CodeMsgModel codeMsgModel, "file_list");
                                if (files is not null) this.Files = new ObservableCollection<FileInfoHideModel>(files);
                            });
                            return;
                        }
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", codeMsgModel } });
                    }
                });
            }
            return;
        });

        FileUnhideCommand = new DelegateCommand<object>(p =>
        {
            if (p is FileInfoHideModel file)
            {
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.File_hide_deleteAsync(new int[] { file.hide_fid }) } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        string result = args.Parameters.GetValue<string>("request");
                        string? Content = IFHandle.Analyze<string>(result, out CodeMsgModel codeMsgModel);
                        // On success the passed row is removed from the bound collection without
                        // asking the server for the list again.
                        if (codeMsgModel.code == 1)
                        {
                            //删除成功
                            Files.Remove(file);
                            return;
                        }
                        _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", codeMsgModel } });
                    }
                });
            }
            return;
        });

    }

    public DelegateCommand<object> HiddenFileUpdateCommand { get; set; }
    public DelegateCommand<object> FileSelecedCommand { get; set; }
    public DelegateCommand<object> FileUnhideCommand { get; set; }

    public ObservableCollection<FileInfoHideModel> Files
    {
        get { return _files; }
        set { SetProperty(ref _files, value); }
    }

    /// <summary>
    /// With IsNavigationTarget returning false, each visit builds a new page, and its OnNavigatedTo
    /// requests the list again.
    /// </summary>
    public bool KeepAlive => false;

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return false;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Unlike the other pages, this one puts a visible title in the shared dialog header.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.HiddenViewModel,
          new() { { "Title", "Hidden Files" }, }));

        //请求网络
        FbInterface.File_hide_listAsync(1, 50).ContinueWith(t =>
        {
            List<FileInfoHideModel>? files = IFHandle.Analyze<List<FileInfoHideModel>>(t.Result, out CodeMsgModel codeMsgModel, "file_list");
            if (files is not null) this.Files = new ObservableCollection<FileInfoHideModel>(files);
        });
    }
}
