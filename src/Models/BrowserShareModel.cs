/*
 * Groups a user, the selected files and a share link, and derives file ids and a display name from
 * file_list.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.Models
{
    public class BrowserShareModel
    {
        /// <summary>
        /// Rebuilt from file_list, in list order, on each read; the setter stores nothing, so
        /// file_list must be set before this is read.
        /// </summary>
        public int[] fids {
            get{
                var fids = new List<int>();
                foreach(var fi in file_list)
                {
                    fids.Add(fi.fid);
                }
                return fids.ToArray();
            }
            set {
            }
        }

        /// <summary>
        /// One file gives its own name, and any other count gives a text such as "3 Files" or "0
        /// Files".
        /// </summary>
        public string filename
        {
            get
            {
                if (file_list.Count == 1) return file_list[0].file_name;
                else return file_list.Count.ToString() + " Files";
            }
            set
            {
            }
        }

        public UserInfoModel user { get; set; }

        public List<FileInfoModel> file_list { get; set; }

        public ShareLinkModel share { get; set; }
    }
}
