/*
 * Plain message record with no change notification. Its lower-case fields carry the message data,
 * and ChatRoleType, ChatMessageType, ChatContent, DockType and Padding hold display settings typed
 * with HandyControl and WPF enums. A value changed after binding is therefore not reflected until
 * the binding is refreshed.
 */
using HandyControl.Data;
using System.Windows.Controls;

namespace ObroLio.Resources.Models
{
    public class ChannelMessageModel
    {
        public int id { get; set; }

        public int from_uid { get; set; }

        public int to_uid { get; set; }

        public string message { get; set; }

        public int read { get; set; }

        public int message_type { get; set; }

        public int add_time { get; set; }

        public int width { get; set; }

        public int height { get; set; }

        public int has_avatar { get; set; }

        public string username { get; set; }

        public string avatar { get; set; }

        public ChatRoleType ChatRoleType { get; set; }

        public ChatMessageType ChatMessageType { get; set; }

        public object ChatContent { get; set; }

        public Dock DockType { get; set; }

        public double Padding { get; set; }
    }
}
