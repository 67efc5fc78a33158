/*
 * Extends an actor item with a biography, movie and TV lists and a comment count, and derives
 * visibility flags and a shortened biography from them.
 */
using System.Collections.Generic;

namespace ObroLio.Resources.Models {
    public class TheaterActorDetailModel : TheaterDetailActorItem {
        private const int BioPreviewLength = 320;

        public string desc { get; set; } = string.Empty;
        public List<TheaterActorMediaItem> movie_list { get; set; } = new List<TheaterActorMediaItem>();
        public List<TheaterActorMediaItem> tv_list { get; set; } = new List<TheaterActorMediaItem>();
        public int comment_count { get; set; }

        public string CommentCountText => comment_count.ToString();

        public bool HasMovies => movie_list.Count > 0;

        public bool HasTvShows => tv_list.Count > 0;

        public bool HasBio => !string.IsNullOrWhiteSpace(desc);

        public bool ShowFullBioLink => desc.Length > BioPreviewLength;

        /// <summary>
        /// A biography longer than 320 characters is cut to its first 320, trailing whitespace is
        /// trimmed, and an ellipsis is added, so a 500-character biography shows at most 321
        /// characters.
        /// </summary>
        public string BioPreviewText => ShowFullBioLink ? desc.Substring(0, BioPreviewLength).TrimEnd() + "…" : desc;
    }
}
