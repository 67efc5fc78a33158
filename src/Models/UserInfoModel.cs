/*
 * Holds a user's account data, with change notification on the fields bound views update at run
 * time, such as username, avatar, VIP flag and the quota figures. UserInfoFamilyModel extends it
 * with family-membership fields, FamilyInfoModel groups such entries into user_list and
 * email_list, and Family_quota_list pairs a master quota with its extra quota records.
 */
using Newtonsoft.Json;
using Prism.Mvvm;
using System;
using System.Collections.Generic;

namespace ObroLio.Resources.Models
{
    public class UserInfoModel : BindableBase
    {

        /// <summary>
        /// Declared as object; UserInfoFamilyModel hides it with an int uid, so code holding a
        /// UserInfoModel reference reads this one.
        /// </summary>
        public object uid { get; set; }
        public string uid_v2 { get; set; }
        public string session_key { get; set; }
        public string sk_ver { get; set; }
        public long uid_v2_exp { get; set; }
        private string _username;
        public string username
        {
            get { return _username; }
            set { SetProperty(ref _username, value); }
        }
        public string nickname { get; set; }
        public string password { get; set; }
        public long expire_time { get; set; }
        public string email { get; set; }
        private int _email_verified;
        public int email_verified
        {
            get { return _email_verified; }
            set { SetProperty(ref _email_verified, value); }
        }
        public string login_email { get; set; }
        public long reg_time { get; set; }
        public string reg_ip { get; set; }
        public long last_activity { get; set; }
        public string last_ip { get; set; }
        public string db_name { get; set; }
        public string amount { get; set; }
        public int last_update_avatar_time { get; set; }

        private string _avatar;
        public string avatar
        {
            get { return _avatar; }
            set { SetProperty(ref _avatar, value); }
        }
        public int uid_org { get; set; }
        private int _is_vip;
        public int is_vip
        {
            get { return _is_vip; }
            set { SetProperty(ref _is_vip, value); }
        }
        private int _family;
        public int family
        {
            get { return _family; }
            set { SetProperty(ref _family, value); }
        }
        private long _quota;
        public long quota
        {
            get { return _quota; }
            set { SetProperty(ref _quota, value); }
        }
        private long _quota_total;
        public long quota_total
        {
            get { return _quota_total; }
            set { SetProperty(ref _quota_total, value); }
        }
        private long _quota_used;
        public long quota_used
        {
            get { return _quota_used; }
            set { SetProperty(ref _quota_used, value); }
        }
        private long _quota_free;
        public long quota_free
        {
            get { return _quota_free; }
            set { SetProperty(ref _quota_free, value); }
        }
        private double _quota_used_persent;
        public double quota_used_persent
        {
            // Computed on each read from quota_used and quota_total as a percentage rounded to one
            // decimal: 2,500 of 10,000 gives 25.0, and a zero total gives 0 instead of dividing by
            // zero.
            get { return quota_total == 0 ? 0 : Math.Round((double)quota_used / quota_total * 100, 1); }
            set { SetProperty(ref _quota_used_persent, value); }
        }
        private long _quota_used_and_subscribe;
        public long quota_used_and_subscribe
        {
            // These two getters pass through the plain figures: this one returns quota_used and
            // the next returns quota_total.
            get => quota_used;
            set { SetProperty(ref _quota_used_and_subscribe, value); }
        }
        private long _quota_total_and_subscribe;
        public long quota_total_and_subscribe
        {
            get => quota_total;
            set { SetProperty(ref _quota_total_and_subscribe, value); }
        }
        private long _quota_used_subscribe;
        public long quota_used_subscribe
        {
            get { return _quota_used_subscribe; }
            set { SetProperty(ref _quota_used_subscribe, value); }
        }
        private long _quota_vip_2;
        public long quota_vip_2
        {
            get { return _quota_vip_2; }
            set { SetProperty(ref _quota_vip_2, value); }
        }
        public long quota_vip { get; set; }
        public long quota_extra { get; set; }
        public string country { get; set; }
        public string private_pwd { get; set; }
        public string region { get; set; }
        /// <summary>
        /// True only when region equals china exactly, case included; a null region gives false.
        /// </summary>
        public bool verified => region?.Equals("china") ?? false ? true : false;
        public string login_token { get; set; }
        public int following_count { get; set; }
        public int follow_count { get; set; }
        public int subscriber_count { get; set; }
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }
        public string package_name { get; set; }
        /// <summary>
        /// Same record type as UserPlanInfoModel.quota_extra_list and
        /// Family_quota_list.master_extra_quota.
        /// </summary>
        public List<QuotaExtraModel> quota_extra_list { get; set; }
    }
    /// <summary>
    /// A family member entry: every UserInfoModel field plus the membership fields below.
    /// </summary>
    public class UserInfoFamilyModel : UserInfoModel
    {
        /// <summary>
        /// Hides the base object uid with an int; reads and writes through a UserInfoModel
        /// reference go to the base property instead.
        /// </summary>
        public int uid { get; set; }
        public int is_master { get; set; }
        public int update_time { get; set; }
        public int status { get; set; }
        public double progress { get; set; }
        public bool canRemove { get; set; }
        public bool canQuit { get; set; }
        public int id { get; set; }
        public int master_uid { get; set; }
        public int add_time { get; set; }
        public int email_send_time { get; set; }
    }
    public class FamilyInfoModel
    {
        /// <summary>
        /// Both lists hold the same entry type, so one view can show either.
        /// </summary>
        public List<UserInfoFamilyModel> user_list { get; set; }
        public List<UserInfoFamilyModel> email_list { get; set; }
    }
    public class Family_quota_list
    {
        public long master_quota { get; set; }
        /// <summary>
        /// The master's extra quota records, in the same type the user and plan models use.
        /// </summary>
        public List<QuotaExtraModel> master_extra_quota { get; set; }
    }
}
