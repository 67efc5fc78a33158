/*
 * A Prism dialog view model that lists the account's devices and lets the user sign one out. When
 * opened, it passes two device-list requests to a loading dialog and parses the two returned
 * strings into local and web lists. If the loading dialog does not report Yes, it closes itself.
 * Signing out the local device that matches the global current device also clears the current
 * user's saved session and closes the dialog.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.Dialog.ViewModels
{
    class DevicesViewModel : Prism.Mvvm.BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private Models.DevicesModel? _devices;

        public string Title { get; set; } = string.Empty;
        public event Action<IDialogResult>? RequestClose;

        public Models.DevicesModel Devices
        {
            // Created on first read, so bindings never see a null model.
            get { return _devices ??= new Models.DevicesModel(); }
            set { SetProperty(ref _devices, value); }
        }

        public DevicesViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            CloseCommand = new(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });

            // Items with an open_udid are signed out through the local device call. Otherwise an
            // item with a uniqid goes through the web call. Items with neither, and parameters
            // that are not DeviceItem, are ignored.
            LogOutCommand = new(async p =>
            {
                if (p is Models.DeviceItem item)
                {
                    if (!string.IsNullOrWhiteSpace(item.open_udid))
                    {
                        //退出设备
                        await Interface.FbInterface.Device_quitAsync(item.open_udid);

                        //更新设备
                        if (Devices.Local != null)
                        {
                            // The item is removed only after the sign-out call has completed, and
                            // then Count is reset to refresh the list.
                            Devices.Local.device_list.Remove(item);
                            //刷新列表
                            Devices.Count = 0;
                        }

                        //退出设备
                        if (item.open_udid == App.GlobalVariable.Device?.open_udid)
                        {
                            //将信息写入uid储存
                            if (App.GlobalVariable.UserInfo is Models.UserInfoModel userInfo && userInfo.uid_org > 0)
                            {
                                // The session fields are cleared before the user is stored under
                                // uid_org, so the stored entry keeps the account but holds no
                                // session. Users whose uid_org is 0 or less are not written back.
                                userInfo.session_key = null;
                                userInfo.sk_ver = null;
                                userInfo.uid_v2_exp = 0;
                                Helper.UserListDatabase.SetItem($"{userInfo.uid_org}", Interface.IFHandle.Standard(userInfo));
                            }
                            //写入管理
                            Helper.UserInfoDatabase.SetItem(nameof(App.GlobalVariable.UserInfo), string.Empty);
                            //资源设置空
                            App.GlobalVariable.UserInfo = null;

                            // Closes because the current user has just been cleared and the list
                            // no longer applies.
                            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(item.uniqid))
                        {
                            //退出设备
                            await Interface.FbInterface.Device_quit_webAsync(item.uniqid);

                            //更新设备
                            if (Devices.Web != null)
                            {
                                Devices.Web.device_list.Remove(item);
                                //刷新列表
                                Devices.Count = 0;
                            }
                        }
                    }
                }
            });
        }

        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand<object> LogOutCommand { get; set; }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }


        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Both requests start here, before the loading dialog opens, and are passed as "task".
            // The callback reads "requests" in the same order: index 0 is the local list and index
            // 1 is the web list.
            _dialog.ShowDialog(Extensions.PrismManager.LoadingView, new DialogParameters()
            {
                { "task",new Task<string>[]{ Interface.FbInterface.Device_listAsync(),Interface.FbInterface.Device_list_webAsync()} }
            },
            args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    //获取请求参数
                    var result = args.Parameters.GetValue<string[]>("requests");

                    //设备列表解析
                    Devices.Local = Interface.IFHandle.Analyze<Models.DevicesLstModel>(result[0], out _, "");
                    Devices.Web = Interface.IFHandle.Analyze<Models.DevicesLstModel>(result[1], out _, "");

                    //刷新列表
                    Devices.Count = 0;

                }
                else
                {
                    // Any result other than Yes closes the dialog with No instead of leaving the
                    // device list empty.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
            });
        }
    }
}
