/*
 * Plain data holders for subtitle search requests and results: OpenSubtitleModel carries paging
 * counts and a list of OpenSubtitleItemModel entries, each listing its OpenSubtitleFileModel
 * files, and MovieXmlRequestSecond wraps one MovieXmlRpcRequest.
 */
using System.Collections.Generic;

namespace ObroLio.Resources.Models {
    public class Login {
        public string token { get; set; }
    }

    public class MovieXmlRpcRequest {
        public string sublanguageid { get; set; }
        public string imdbid { get; set; }
        public string query { get; set; }
    }

    public class MovieXmlRequestSecond {
        public MovieXmlRpcRequest movieXmlRpcRequest { get; set; }
    }

    public class Limit {
        public int limit { get; set; }
    }

    public class OpenSubtitleFileModel {
        public int file_id { get; set; }
        public int cd_number { get; set; }
        public string file_name { get; set; }
    }

    public class OpenSubtitleItemModel {
        public string subtitle_id { get; set; }
        public string title { get; set; }
        public string movie_name { get; set; }
        public string language { get; set; }
        public string upload_date { get; set; }
        /// <summary>
        /// imdb_id is an int here while MovieXmlRpcRequest.imdbid is a string, so values passed
        /// between them need conversion.
        /// </summary>
        public int imdb_id { get; set; }
        public int tmdb_id { get; set; }
        /// <summary>
        /// These three flags are strings rather than bools, so callers compare text.
        /// </summary>
        public string from_trusted { get; set; }
        public string ai_translated { get; set; }
        public string machine_translated { get; set; }
        public int ratings { get; set; }
        public int download_count { get; set; }
        /// <summary>
        /// With no initializer, files stays null until it is assigned.
        /// </summary>
        public List<OpenSubtitleFileModel> files { get; set; } 
    }

    public class OpenSubtitleModel {
        public string api { get; set; }
        public int total_pages { get; set; }
        public int total_count { get; set; }
        public int per_page { get; set; }
        public List<OpenSubtitleItemModel> list { get; set; }
    }
}
