/*
 * Backs the settings page for inviting a member: arrival sets the shell title to "Add Members",
 * and InviteCommand sends an invite for a string parameter behind the loading dialog, then shows
 * any message the reply carries. Non-string parameters are ignored.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    class SettingSpaceAddMemberViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        //设置页//添加成员
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingSpaceAddMemberViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            InviteCommand = new DelegateCommand<object>(p =>
            {
                if (p is string param)
                {
                    // The invite call starts here, while the parameters are built, and the loading
                    // dialog gets the resulting task.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", FbInterface.Family_inviteAsync(param) } }, args =>
                    {
                        // Only a Yes result is examined; the reply text comes from the dialog's
                        // "request" parameter and is parsed into a CodeMsgModel.
                        if (args.Result == ButtonResult.Yes)
                        {
                            IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel model, "");
                            // The tooltip gets the whole model, and appears only when its message
                            // is not blank.
                            if (!string.IsNullOrWhiteSpace(model.msg))
                            {
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", model } }, null);
                            }
                        }
                        
                    });
                }
            });
        }

        //添加成员
        public DelegateCommand<object> InviteCommand { get; set; }

        /// <summary>
        /// With IsNavigationTarget also false, Prism creates a new instance on each visit and
        /// removes it on leaving.
        /// </summary>
        public bool KeepAlive
        {
            get { return false; }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new System.Collections.Generic.Dictionary<string, object>() { { "Title", "Add Members" } }));
        }
    }
}
