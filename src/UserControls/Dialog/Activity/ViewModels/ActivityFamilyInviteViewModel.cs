/*
 * Drives a dialog that shows a family invitation and lets the user decline or accept it.
 * OnDialogOpened stores the ActivityUserModel passed under "value". StateSwitchCommand closes on
 * "Close"; on "Accept" it hands the accept request for the inviting master_uid to a loading
 * dialog, parses the "request" string that dialog returns, shows the parsed code and message in a
 * tooltip dialog, and closes once that tooltip closes.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Activity.ViewModels
{
    class ActivityFamilyInviteViewModel : BindableBase, IDialogAware
    {
        #region 属性

        public string Title { get; set; } = string.Empty;

        private ActivityUserModel _activity;

        private readonly IDialogService _dialog;

        #endregion 属性

        public ActivityFamilyInviteViewModel(IDialogService dialog)
        {
            #region 赋值

            _dialog = dialog;

            #endregion 赋值

            #region Prism命令

            StateSwitchCommand = new DelegateCommand<object>(param =>
            {
                if (param.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult() { Result = ButtonResult.No });
                }
                else if (param.Equals("Accept"))
                {
                    // Calling the async method starts the request here, and the loading dialog
                    // receives the running task. Activity must already have been set by
                    // OnDialogOpened, because its data supplies master_uid.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", FbInterface.Family_invite_acceptAsync(Activity.data.master_uid) } },
                        args =>
                        {
                            // Analyze writes its parsed result to data, which may be null; the
                            // tooltip receives it unchanged under "Msg".
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? data);
                            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", data } },
                            ex =>
                            {
                                // The dialog closes with No even after an accept; callers cannot
                                // use the result to tell accept from decline.
                                RequestClose?.Invoke(new DialogResult() { Result = ButtonResult.No });
                            });
                        });
                }
            });

            #endregion Prism命令
        }

        #region 属性绑定

        public ActivityUserModel Activity
        {
            get { return _activity; }
            set { SetProperty(ref _activity, value); }
        }

        public DelegateCommand<object> StateSwitchCommand { get; set; }

        #endregion 属性绑定

        #region Prism导航

        #region IDialogAware

        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed() {}

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // A missing "value" or one of another type leaves Activity as it was.
            if (parameters.GetValue<ActivityUserModel>("value") is { } data)
            {
                Activity = data;
            }
        }

        #endregion IDialogAware

        #endregion Prism导航
    }
}
