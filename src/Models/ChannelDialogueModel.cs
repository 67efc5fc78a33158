/*
 * Summarizes one conversation between uid and other_uid together with its latest message. Only
 * unread_total raises change notifications, so bindings to the unread count update while every
 * other field stays fixed once bound.
 */
using HandyControl.Data;
using Prism.Mvvm;
using System.Windows.Controls;

namespace ObroLio.Resources.Models
{
    public class ChannelDialogueModel : BindableBase
    {
        int _unread_total;

        public int id { get; set; }

        public int uid { get; set; }

        public int other_uid { get; set; }

        public int add_time { get; set; }

        public int last_time { get; set; }

        public string username { get; set; }

        public string avatar { get; set; }

        public int unread_total { get => _unread_total; set => SetProperty(ref _unread_total, value); }

        public ChannelMessageModel last_message { get; set; }
    }
}
