/*
 * Defines the JSON shapes for media items, their play progress and genres, with property names
 * matching the snake_case response fields read by Newtonsoft.Json. TheaterMediaModel adds computed
 * properties that choose a poster, banner or cover from several image fields, build an IMDb link
 * and pick language-dependent text. None of the computed values is cached; each read uses the
 * current field values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObroLio.Resources.Helper;
using Newtonsoft.Json;

namespace ObroLio.Resources.Models {

    public class TheaterPlayProgressModel {
        public string imdb_id { get; set; } = string.Empty;
        public int last_play_time { get; set; }
        public int last_time { get; set; }
        public int runtime { get; set; }
        public int seconds { get; set; }
        public int over { get; set; }
        public int last_play_fid { get; set; }
        public int season { get; set; }
        public int episode { get; set; }
        public int from_uid { get; set; }
        public int share_fid { get; set; }

        /// <summary>
        /// The watched fraction is clamped to 0–1 and is 0 when runtime is not positive, so 900 of
        /// 3600 seconds gives 0.25. ProgressPercent is computed by the text helper from seconds and
        /// runtime, not from this value.
        /// </summary>
        public double Progress => runtime <= 0 ? 0 : Math.Clamp((double)seconds / runtime, 0, 1);
        public int ProgressPercent => TheaterMediaTextHelper.FormatPlayProgressPercent(seconds, runtime);
    }

    public class TheaterMediaModel {
        public int id { get; set; }
        public string imdb_id { get; set; } = string.Empty;
        public string title { get; set; } = string.Empty;
        public int type { get; set; }
        /// <summary>
        /// Season and episode default to -1 and keep that value when the payload omits them.
        /// </summary>
        public int season { get; set; } = -1;
        public int episode { get; set; } = -1;
        public string parent_imdb_id { get; set; } = string.Empty;
        public int year { get; set; }
        /// <summary>
        /// The JSON field description is stored in desc.
        /// </summary>
        [JsonProperty("description")] public string desc { get; set; } = string.Empty;
        public string poster { get; set; } = string.Empty;
        public string poster_small { get; set; } = string.Empty;
        public string poster_big { get; set; } = string.Empty;
        public string banner { get; set; } = string.Empty;
        public string rating { get; set; } = "0";
        public string cats { get; set; } = string.Empty;
        public string release_date { get; set; } = string.Empty;
        public string content_rating { get; set; } = string.Empty;
        public int runtime { get; set; }
        public string writer { get; set; } = string.Empty;
        public string director { get; set; } = string.Empty;
        public string actors { get; set; } = string.Empty;
        public string backend { get; set; } = string.Empty;
        public string backends { get; set; } = string.Empty;
        public List<int> season_list { get; set; } = new();
        public List<int> year_list { get; set; } = new();
        public List<TheaterMediaModel> recommend_list { get; set; } = new();
        public List<TheaterTrailerModel> trailer_url_arr { get; set; } = new();
        public List<TheaterLangItem> lang_list { get; set; } = new();
        public int is_collect { get; set; }
        public int collect_id { get; set; }
        public int comment_count { get; set; }
        public TheaterPlayProgressModel? movie_progress { get; set; }

        /// <summary>
        /// Poster candidates are tried in the order poster, poster_small, poster_big, banner by the
        /// shared resolver.
        /// </summary>
        public string PosterUrl => TheaterImageUrlHelper.Resolve(poster, poster_small, poster_big, banner);

        public string DefaultCoverSource => TheaterDefaultCoverHelper.ForMediaType(type);

        /// <summary>
        /// Unlike PosterUrl, only a poster starting with http or // counts here; anything else
        /// gives an empty string.
        /// </summary>
        public string GridPosterUrl {
            get {
                var raw = poster?.Trim() ?? string.Empty;
                return raw.StartsWith("http", StringComparison.OrdinalIgnoreCase) ||
                       raw.StartsWith("//", StringComparison.Ordinal)
                    ? TheaterImageUrlHelper.Resolve(raw)
                    : string.Empty;
            }
        }

        /// <summary>
        /// Banner candidates are tried in the order backends, backend, banner, poster_big, poster.
        /// </summary>
        public string BannerUrl => TheaterImageUrlHelper.Resolve(backends, backend, banner, poster_big, poster);

        /// <summary>
        /// Returns the trimmed banner only when it starts with http; otherwise returns the trimmed
        /// poster, which may be empty or relative.
        /// </summary>
        public string AvailableBannerRaw {
            get {
                var banner = this.banner?.Trim() ?? string.Empty;
                if (banner.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                    return banner;
                }

                return poster?.Trim() ?? string.Empty;
            }
        }

        public string ImdbUrl =>
            !string.IsNullOrWhiteSpace(imdb_id)
                ? $"https://www.imdb.com/title/{imdb_id}/"
                : string.Empty;

        /// <summary>
        /// Only type 1 counts as a movie.
        /// </summary>
        public bool IsMovie => type == 1;

        public bool IsCollected => is_collect > 0;

        public string CommentCountText => comment_count.ToString();

        public string LangCodeText => lang_list.FirstOrDefault()?.lang ?? string.Empty;

        /// <summary>
        /// The first language entry's code is shown only when there is more than one language
        /// entry.
        /// </summary>
        public bool ShowLangCode => lang_list.Count > 1 && !string.IsNullOrWhiteSpace(LangCodeText);

        /// <summary>
        /// Picks the first language entry that has a title and whose trimmed, lower-cased code is
        /// en or starts with en-, so EN-us matches but eng does not. Falls back to title when there
        /// is no match.
        /// </summary>
        public string EnglishSearchTitle {
            get {
                var englishTitle = lang_list.FirstOrDefault(item => {
                    if (string.IsNullOrWhiteSpace(item.title)) {
                        return false;
                    }

                    var langCode = (item.lang ?? string.Empty).Trim().ToLowerInvariant();
                    return langCode == "en" || langCode.StartsWith("en-", StringComparison.Ordinal);
                })?.title;
                return !string.IsNullOrWhiteSpace(englishTitle) ? englishTitle : title ?? string.Empty;
            }
        }
    }

    public class TheaterGenreModel {
        public int id { get; set; }
        public string img { get; set; } = string.Empty;
        public string mark { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
    }
}
