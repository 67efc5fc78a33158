/*
 * Asks for the hidden-area password and offers a reset by email. The command parameter is the
 * routed event args from a PinBox, and the entered password is read from it. Both paths run their
 * server call under the loading dialog. They then tell HiddenViewModel through MessageSentEvent
 * which page to show next: the file list after a good password, or the email page after a reset
 * mail is sent.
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

namespace ObroLio.Resources.UserControls.Dialog.Hidden.ViewModels;

class HiddenPasswordEnterViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    IDialogService _dialog;
    IEventAggregator _eventAggregator;
    public HiddenPasswordEnterViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;

        VerifyPasswordCommand = new DelegateCommand<object>(p =>
        { 
            // Any parameter that is not routed event args from a PinBox holding a password makes
            // the command do nothing.
            if (p is System.Windows.RoutedEventArgs args && args.Source is HandyControl.Controls.PinBox pinBox && pinBox.Password is string password)
            {
                _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.User_private_dir_password_verifyAsync(password) } }, args =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        string result = args.Parameters.GetValue<string>("request");
                        string? Content = IFHandle.Analyze<string>(result, out CodeMsgModel codeMsgModel);
                        if (codeMsgModel.code == 1)
                        {
                            //验证成功
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.HiddenViewModel,
                              new() { { "HiddenNavigation", PrismManager.HiddenFilesView }, }));
                            // Marks the password as given in the shared global state. A failed
                            // check leaves this flag unchanged.
                            App.GlobalVariable.NeedPassword = false;
                        }
                        else
                        {
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", codeMsgModel } });
                        }
                    }
                });
              
            }
            return;
        });

        // Takes no parameter. The reset mail request is made as soon as the command runs.
        ResetPasswordCommand = new DelegateCommand<object>(p =>
        {
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.User_private_dir_send_emailAsync() } }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    string result = args.Parameters.GetValue<string>("request");
                    // Analyze is asked for the "email" entry of the reply. If it yields one, that
                    // value goes on as the Email that HiddenEmailViewModel displays; if not, the
                    // tooltip shows the code and message.
                    string? Content = IFHandle.Analyze<string>(result, out CodeMsgModel codeMsgModel, "email");
                    if (Content is not null)
                    {
                        //使用邮箱验证
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.HiddenViewModel,
                          new() { { "HiddenNavigation", PrismManager.HiddenEmailView },{ "Email",Content } }));
                        return;
                    }
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", codeMsgModel } });
                }
            });
        });

    }
    public DelegateCommand<object> VerifyPasswordCommand { get; set; }
    public DelegateCommand<object> ResetPasswordCommand { get; set; }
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
        // Blanks the shared header title because this page shows none.
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.HiddenViewModel,
          new() { { "Title", string.Empty }, }));
    }
}
