/*
 * Shows the address a recovery email was sent to and lets the user ask for it again. The address
 * comes in as the "Email" navigation parameter, which HiddenViewModel copies from the message that
 * opened this page. On arrival the page also blanks the shared dialog title.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;

namespace ObroLio.Resources.UserControls.Dialog.Hidden.ViewModels;

class HiddenEmailViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    private string _email;
    IDialogService _dialog;
    IEventAggregator _eventAggregator;
    public HiddenEmailViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;

        // The tooltip shows the parsed code and message whatever the reply says, so the user sees
        // both success and failure. A loading result other than Yes shows nothing.
        ResendEmailCommand = new DelegateCommand<object>(p =>
        {
            // The loading dialog runs the task and hands back the raw reply under "request" when
            // it reports Yes.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.User_private_dir_send_emailAsync() } }, args =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    string result = args.Parameters.GetValue<string>("request");
                    string? Content = IFHandle.Analyze<string>(result, out CodeMsgModel codeMsgModel, "email");
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", codeMsgModel } });
                }
            });
        });
    }

    public string Email
    {
        get { return _email; }
        set { SetProperty(ref _email, value); }
    }
    public DelegateCommand<object> ResendEmailCommand { get; set; }

    /// <summary>
    /// False here, together with IsNavigationTarget returning false, means each navigation to this
    /// page builds a new instance instead of reusing one.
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
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.HiddenViewModel,
          new() { { "Title", string.Empty }, }));
        Email = navigationContext.Parameters.GetValue<string>("Email");
    }
}
