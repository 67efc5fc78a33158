/*
 * Sets the hidden-area password from a PinBox and, on success, moves the dialog to the file list.
 * The command parameter is the routed event args whose source is the PinBox. The new password is
 * sent to the server under the loading dialog, and the reply code decides between navigating and
 * showing the tooltip.
 */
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

class HiddenPasswordSetViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    IDialogService _dialog;
    IEventAggregator _eventAggregator;
    public HiddenPasswordSetViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;

        SetPasswordCommand = new DelegateCommand<object>(p =>
        { 
            if(p is System.Windows.RoutedEventArgs args && args.Source is HandyControl.Controls.PinBox pinBox && pinBox.Password is string password)
            {
                // The set call is made while the dialog parameters are built, so the loading
                // dialog receives its returned task.
                _dialog.ShowDialog(PrismManager.LoadingView,new DialogParameters() { { "task", FbInterface.User_private_dir_password_setAsync(password) } },args=>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        string result = args.Parameters.GetValue<string>("request");
                        string? Content = IFHandle.Analyze<string>(result, out CodeMsgModel codeMsgModel);
                        if(codeMsgModel.code == 1)
                        {
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.HiddenViewModel,
                                  new() { { "HiddenNavigation", PrismManager.HiddenFilesView }, }));
                            // Success also clears the password-needed flag and, when user info is
                            // loaded, stores the accepted password in it, so in-memory state
                            // matches the server.
                            App.GlobalVariable.NeedPassword = false;
                            //改变访问密码
                            if (App.GlobalVariable.UserInfo is not null) App.GlobalVariable.UserInfo.private_pwd = password;
                        }
                        else
                        {
                            // Any code other than 1 leaves both the flag and the cached password
                            // untouched.
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", codeMsgModel } });
                        }

                    }
                });
            }
            return;
        });

    }
    public DelegateCommand<object> SetPasswordCommand { get; set; }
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
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.HiddenViewModel,
          new() { { "Title", string.Empty }, }));
    }
}
