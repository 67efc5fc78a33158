/*
 * Describes one share link with its file, owner and settings, and derives whether a password
 * applies and which icon fits the shared file.
 */
using ObroLio.Resources.Helper;
using Prism.Mvvm;
using System;
using System.Linq;

namespace ObroLio.Resources.Models
{
    public class ShareLinkModel
    {
        public int id { get; set; }

        public int owner_uid { get; set; }

        public string key { get; set; }

        public string share_key { get; set; }
        public string password { get; set; }

        public int expire { get; set; }

        public int type { get; set; }

        public string url { get; set; }
        public bool has_password
        {
            get
            {
                // Also requires type 0, so a non-blank password on any other type still reports
                // false.
                return type == 0 && !string.IsNullOrWhiteSpace(password);
            }
        }

        public int once { get; set; }

        public int with_article { get; set; }

        public string link { get; set; }

        private string _file_type;

        public string file_type
        {
            get
            {
                // Computed on first read and then cached. The text after the last dot of file_name
                // goes to FileHelper together with is_dir: "a.tar.gz" gives "gz", a name without a
                // dot passes the whole name, and a null name passes an empty string. Later changes
                // to file_name are not picked up.
                if (_file_type == null) _file_type = FileHelper.FileExtensionToImage(FileHelper.ExtensionDistinguish((file_name?.Split('.').LastOrDefault()) ?? string.Empty, is_dir));
                return _file_type;
            }
        }

        public string share_link { get; set; }

        public int fid { get; set; }
        public string file_name { get; set; }

        public int add_time { get; set; }

        public int read_only { get; set; }

        public int is_dir { get; set; }

        public int uid { get; set; }

        public string avatar { get; set; }

        public string username { get; set; }
    }
}
