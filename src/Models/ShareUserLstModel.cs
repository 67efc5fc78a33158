/*
 * Carries a shared-space member list plus owner, count and permission fields; only user_list
 * raises change notifications through BindableBase.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace ObroLio.Resources.Models {
    public class ShareUserLstModel : BindableBase {
        public int invite_permission { get; set; }
        public int uid { get; set; }
        public int total { get; set; }
        public int owner_uid { get; set; }
        public RulesFileInfoModel rules { get; set; }

        private ObservableCollection<UserInfoShareModel> _user_list;
        public ObservableCollection<UserInfoShareModel> user_list
        { 
            get => _user_list; 
            // SetProperty notifies only when a different collection instance is assigned.
            set => SetProperty(ref _user_list, value); 
        }
    }
}
