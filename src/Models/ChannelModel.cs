/*
 * Holds channel article data as Prism BindableBase models read from JSON with Newtonsoft.Json.
 * ChannelArticleLstModel groups a channel's user, its subscription info and an observable list of
 * ArticleModel items.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace ObroLio.Resources.Models
{
    public class ArticleModel : BindableBase
    {
        public int id { get; set; }
        public int uid { get; set; }
        public string title { get; set; }
        /// <summary>
        /// Only content, support and support_status go through SetProperty. The other ArticleModel
        /// properties are plain auto-properties and raise no change notice when written.
        /// </summary>
        private string _content;
        public string content 
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }
        public int add_time { get; set; }
        public int last_time { get; set; }
        public int update_time { get; set; }
        public int oppose { get; set; }

        private int _support;
        public int support
        {
            get => _support;
            set => SetProperty(ref _support, value);
        }
        private int _support_status;
        public int support_status 
        {
            get => _support_status;
            set => SetProperty(ref _support_status, value);
        }
        public int comment_count { get; set; }
        public int view_count { get; set; }
        public int level { get; set; }
        /// <summary>
        /// The JSON key is private, which is a C# keyword, so the property has another name and is
        /// mapped back to that key here.
        /// </summary>
        [JsonProperty(PropertyName = "private")]
        public int iprivate { get; set; }
        public List<ShareLinkModel> share_links { get; set; }
    }

    public class ChannelArticleLstModel : BindableBase
    {
        public int uid { get; set; }
        public string user_name { get; set; }
        public ChannelUserModel channel_user { get; set; }
        public SubscribeInfoModel subscribe_info { get; set; }
        /// <summary>
        /// Replacing the whole collection raises a notice for article_list, while adding or
        /// removing items is announced by the ObservableCollection itself.
        /// </summary>
        private ObservableCollection<ArticleModel> _article_list;
        public ObservableCollection<ArticleModel> article_list  
        {
            get => _article_list;
            set => SetProperty(ref _article_list, value);
        }
    }
}
