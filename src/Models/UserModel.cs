/*
 * Channel owner and subscription models bound to views through Prism's BindableBase.
 * ChannelUserModel carries the channel's text, owner details, counts and articles, and
 * SubscribeInfoModel carries follow state and level. Only members written through SetProperty
 * announce changes, so the channel text, follow count and follow state are what a view sees update
 * after load.
 */
using System.Collections.Generic;
using Prism.Mvvm;

namespace ObroLio.Resources.Models
{
    public class ChannelUserModel : BindableBase
    {
        private string _channel_bg;
        public string channel_bg
        {
            get => _channel_bg;
            set => SetProperty(ref _channel_bg, value);
        }
        private string _channel_desc;
        public string channel_desc
        {
            get => _channel_desc;
            set => SetProperty(ref _channel_desc, value);
        }
        private string _channel_name;
        public string channel_name
        {
            get => _channel_name;
            set => SetProperty(ref _channel_name, value);
        }
        public string username { get; set; }
        public string avatar { get; set; }
        public string email { get; set; }
        public int article_count { get; set; }
        /// <summary>
        /// Unlike the other backing fields, this one is public. Writing it directly skips
        /// SetProperty, so no change notice is raised for follow_count.
        /// </summary>
        public int _follow_count;
        public int follow_count  
        {
            get => _follow_count;
            set => SetProperty(ref _follow_count, value);
        }
        public int is_created_level { get; set; }
        public int uid { get; set; }
        public int has_avatar { get; set; }
        /// <summary>
        /// article_list is a plain List set once, so adding items to it raises no notice.
        /// </summary>
        public List<ArticleModel> article_list { get; set; }
        private int _followed;
        public int followed  
        {
            get => _followed;
            set => SetProperty(ref _followed, value);
        }
        private int _follow_notice;
        public int follow_notice
        {
            get => _follow_notice;
            set => SetProperty(ref _follow_notice, value);
        }
    }

    public class SubscribeInfoModel : BindableBase
    {
        private int _follow;
        public int follow
        {
            get => _follow;
            set => SetProperty(ref _follow, value);
        }
        private int _follow_notice;
        public int follow_notice
        {
            get => _follow_notice;
            set => SetProperty(ref _follow_notice, value);
        }
        /// <summary>
        /// level, level_name, expire_time and auto are plain properties and raise no change notice,
        /// unlike follow and follow_notice.
        /// </summary>
        public int level { get; set; }
        public string level_name { get; set; }
        public int expire_time { get; set; }
        public int auto { get; set; }
    }
}
