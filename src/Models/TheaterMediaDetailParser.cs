/*
 * Turns raw JSON response text from the theater service into typed models: a media detail with its
 * files, related titles and trailers, an actor list, an actor detail, and an episode list. Each
 * public TryParse method first reads the envelope into CodeMsgModel. When that read yields null,
 * it puts a code -1 envelope holding the raw text in its place. It goes on only when code equals
 * 1. NormalizeDataToken then turns the data payload into a JToken, and each node is read key by
 * key with defaults, so an absent key gives an empty string, 0 or -1 instead of null. Exceptions
 * thrown inside each method's try block are caught, and their message is written into code.msg
 * before the method returns false.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObroLio.Resources.Models
{
    public static class TheaterMediaDetailParser
    {
        /// <summary>
        /// Returns true only when the envelope code is 1, data normalizes to a JObject, and
        /// imdb_info yields a media whose imdb_id is not blank. detail is left null when any of
        /// those checks fails.
        /// </summary>
        public static bool TryParseResponse(string result, out CodeMsgModel code, out TheaterMediaDetailModel? detail)
        {
            detail = null;

            code = JsonOperation.DeserializeObject<CodeMsgModel>(result);
            // Callers always receive a non-null code: a null deserialization result becomes a code
            // -1 envelope whose msg is the raw response, or empty when the response itself is
            // null.
            if (code == null)
            {
                code = new CodeMsgModel
                {
                    code = -1,
                    msg = result ?? string.Empty
                };
            }

            // Any code other than 1 returns false and keeps the server's own envelope and msg
            // unchanged.
            if (code.code != 1)
            {
                return false;
            }

            try
            {
                // A payload that normalizes to an array, a scalar or null is not a JObject, so
                // parsing stops here.
                if (NormalizeDataToken(code.data) is not JObject root)
                {
                    return false;
                }

                // ParseImdbInfo returns null both for a non-object imdb_info and for any
                // conversion error inside it. Either case, or a blank imdb_id, fails the whole
                // response.
                var media = ParseImdbInfo(root["imdb_info"]);
                if (media == null || string.IsNullOrWhiteSpace(media.imdb_id))
                {
                    return false;
                }

                // LastPlayFile is optional. ParseLastPlayFile gives null for a missing key, a JSON
                // null or a value that cannot be converted.
                detail = new TheaterMediaDetailModel
                {
                    Media = media,
                    LastPlayFile = ParseLastPlayFile(root["last_play_file"])
                };

                // A file_list that is missing or not an array leaves Files empty. Entries that
                // convert to null are skipped.
                if (root["file_list"] is JArray fileArray)
                {
                    foreach (var item in fileArray)
                    {
                        var file = item?.ToObject<FileInfoModel>();
                        if (file != null)
                        {
                            detail.Files.Add(file);
                        }
                    }
                }

                // recommend_list and trailer_url_arr need no null check because the list helpers
                // always return a list, empty for a missing or non-array token.
                foreach (var item in media.recommend_list.Where(item => !string.IsNullOrWhiteSpace(item.imdb_id)))
                {
                    detail.RelatedMedia.Add(item);
                }

                foreach (var item in media.trailer_url_arr.Where(item => !string.IsNullOrWhiteSpace(item.url)))
                {
                    item.ApplyCoverFromMedia(media);
                    detail.Trailers.Add(item);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception text replaces the envelope msg so the caller can report it. If the
                // failure comes after detail was created, detail stays assigned even though false
                // is returned.
                code.msg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Public entry to ParseImdbInfo for callers that already hold the imdb_info token. It
        /// follows the same rules: null for a non-object token or any conversion error.
        /// </summary>
        public static TheaterMediaModel? ParseImdbInfoToken(JToken token)
        {
            return ParseImdbInfo(token);
        }

        /// <summary>
        /// A single bad field throws inside the try and makes the whole item null, so callers drop
        /// it rather than keep a half-read media.
        /// </summary>
        private static TheaterMediaModel? ParseImdbInfo(JToken token)
        {
            if (token is not JObject item)
            {
                return null;
            }

            try
            {
                // Numbers default to 0, but season and episode default to -1. rating defaults to
                // the string "0". desc prefers "description" over "desc". is_collect takes an
                // integer if one can be read, otherwise a boolean mapped to 1 or 0.
                var model = new TheaterMediaModel
                {
                    id = item.Value<int?>("id") ?? 0,
                    imdb_id = item.Value<string>("imdb_id") ?? string.Empty,
                    type = item.Value<int?>("type") ?? 0,
                    title = item.Value<string>("title") ?? string.Empty,
                    season = item.Value<int?>("season") ?? -1,
                    episode = item.Value<int?>("episode") ?? -1,
                    parent_imdb_id = item.Value<string>("parent_imdb_id") ?? string.Empty,
                    desc = item.Value<string>("description") ?? item.Value<string>("desc") ?? string.Empty,
                    poster = item.Value<string>("poster") ?? string.Empty,
                    poster_small = item.Value<string>("poster_small") ?? string.Empty,
                    poster_big = item.Value<string>("poster_big") ?? string.Empty,
                    banner = item.Value<string>("banner") ?? string.Empty,
                    year = item.Value<int?>("year") ?? 0,
                    rating = item.Value<string>("rating") ?? "0",
                    runtime = item.Value<int?>("runtime") ?? 0,
                    cats = item.Value<string>("cats") ?? string.Empty,
                    release_date = item.Value<string>("release_date") ?? string.Empty,
                    content_rating = item.Value<string>("content_rating") ?? string.Empty,
                    is_collect = item.Value<int?>("is_collect") ?? ((item.Value<bool?>("is_collect") ?? false) ? 1 : 0),
                    collect_id = item.Value<int?>("collect_id") ?? 0,
                    comment_count = item.Value<int?>("comment_count") ?? 0,
                    writer = item.Value<string>("writer") ?? string.Empty,
                    director = item.Value<string>("director") ?? string.Empty,
                    actors = item.Value<string>("actors") ?? string.Empty,
                    backend = item.Value<string>("backend") ?? string.Empty,
                    backends = item.Value<string>("backends") ?? string.Empty,
                    season_list = ParseIntList(item["season_list"]),
                    year_list = ParseIntList(item["year_list"]),
                    lang_list = ParseLangList(item["lang_list"]),
                    recommend_list = ParseRecommendList(item["recommend_list"]),
                    trailer_url_arr = ParseTrailerList(item["trailer_url_arr"]),
                    movie_progress = item["movie_progress"]?.ToObject<TheaterPlayProgressModel>()
                };

                // When backends is blank, the first backdrops object with a non-blank url, or else
                // a non-blank file_path, is used. For example, [{"file_path":"a"},{"url":"b"}]
                // gives "a". With no usable entry, backends becomes empty.
                if (string.IsNullOrWhiteSpace(model.backends))
                {
                    if (item["backdrops"] is JArray backdrops)
                    {
                        model.backends = backdrops
                            .OfType<JObject>()
                            .Select(backdrop => backdrop.Value<string>("url") ?? backdrop.Value<string>("file_path"))
                            .Where(url => !string.IsNullOrWhiteSpace(url))
                            .FirstOrDefault() ?? string.Empty;
                    }
                }

                return model;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The C# null check covers a missing key, and JTokenType.Null covers an explicit JSON
        /// null.
        /// </summary>
        private static FileInfoModel? ParseLastPlayFile(JToken? token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            try
            {
                return token.ToObject<FileInfoModel>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps positive, distinct integers. Integer tokens are read directly and other tokens are
        /// parsed from their text, with failures becoming 0. Zero and negative values are then
        /// removed. For example, [2, "2", "x", 1.5, -3, 1] yields 2 and 1: "x" and 1.5 fail to
        /// parse and become 0.
        /// </summary>
        private static List<int> ParseIntList(JToken? token)
        {
            if (token is not JArray array)
            {
                return new List<int>();
            }

            return array
                .Select(item =>
                {
                    if (item.Type == JTokenType.Integer)
                    {
                        return item.Value<int>();
                    }

                    return int.TryParse(item.ToString(), out var value) ? value : 0;
                })
                .Where(value => value > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// A plain string entry is used as both lang and title. An object entry's title falls back
        /// to its lang. Entries of any other JSON type are skipped.
        /// </summary>
        private static List<TheaterLangItem> ParseLangList(JToken? token)
        {
            if (token is not JArray array)
            {
                return new List<TheaterLangItem>();
            }

            var result = new List<TheaterLangItem>();
            foreach (var item in array)
            {
                if (item.Type == JTokenType.String)
                {
                    result.Add(new TheaterLangItem
                    {
                        lang = item.ToString(),
                        title = item.ToString()
                    });
                    continue;
                }

                if (item is not JObject obj)
                {
                    continue;
                }

                result.Add(new TheaterLangItem
                {
                    lang = obj.Value<string>("lang") ?? string.Empty,
                    title = obj.Value<string>("title") ?? obj.Value<string>("lang") ?? string.Empty
                });
            }

            return result;
        }

        /// <summary>
        /// Only object entries with a non-blank url are kept, and img defaults to empty.
        /// </summary>
        private static List<TheaterTrailerModel> ParseTrailerList(JToken? token)
        {
            if (token is not JArray array)
            {
                return new List<TheaterTrailerModel>();
            }

            var result = new List<TheaterTrailerModel>();
            foreach (var item in array.OfType<JObject>())
            {
                var url = item.Value<string>("url") ?? string.Empty;
                if (string.IsNullOrWhiteSpace(url))
                {
                    continue;
                }

                result.Add(new TheaterTrailerModel
                {
                    url = url,
                    img = item.Value<string>("img") ?? string.Empty
                });
            }

            return result;
        }

        /// <summary>
        /// Each recommendation goes through ParseImdbInfo, including its own nested lists. A
        /// malformed entry, or one without imdb_id, is dropped without failing the parent media.
        /// </summary>
        private static List<TheaterMediaModel> ParseRecommendList(JToken? token)
        {
            if (token is not JArray array)
            {
                return new List<TheaterMediaModel>();
            }

            var result = new List<TheaterMediaModel>();
            foreach (var item in array)
            {
                var media = ParseImdbInfo(item);
                if (media != null && !string.IsNullOrWhiteSpace(media.imdb_id))
                {
                    result.Add(media);
                }
            }

            return result;
        }

        /// <summary>
        /// Code 1 returns true even when data or actor_list is absent, leaving actors empty. Null
        /// entries, entries with IsMoreItem set and entries without a name are filtered out.
        /// </summary>
        public static bool TryParseActorList(string result, out CodeMsgModel code, out List<TheaterDetailActorItem> actors)
        {
            actors = new List<TheaterDetailActorItem>();

            code = JsonOperation.DeserializeObject<CodeMsgModel>(result);
            if (code == null)
            {
                code = new CodeMsgModel
                {
                    code = -1,
                    msg = result ?? string.Empty
                };
            }

            if (code.code != 1)
            {
                return false;
            }

            try
            {
                var root = NormalizeDataToken(code.data);
                // root?. covers null data. Because the whole array is converted at once, one
                // unconvertible element throws and makes the call return false.
                var actorList = root?["actor_list"]?.ToObject<List<TheaterDetailActorItem>>();
                if (actorList != null)
                {
                    actors.AddRange(actorList.Where(actor => actor != null && !actor.IsMoreItem && !string.IsNullOrWhiteSpace(actor.name)));
                }

                return true;
            }
            catch (Exception ex)
            {
                code.msg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the actor object yields a positive actor_id or a non-blank name.
        /// </summary>
        public static bool TryParseActorDetail(string result, out CodeMsgModel code, out TheaterActorDetailModel? detail)
        {
            detail = null;

            code = JsonOperation.DeserializeObject<CodeMsgModel>(result);
            if (code == null)
            {
                code = new CodeMsgModel
                {
                    code = -1,
                    msg = result ?? string.Empty
                };
            }

            if (code.code != 1)
            {
                return false;
            }

            JToken? actorToken;
            try
            {
                var root = NormalizeDataToken(code.data);
                actorToken = root?["actor"];
            }
            catch (Exception ex)
            {
                code.msg = ex.Message;
                return false;
            }
            // Only a JSON object is accepted for actor. A missing, null, array or scalar value
            // returns false with detail still null.
            if (actorToken == null || actorToken.Type != JTokenType.Object)
            {
                return false;
            }

            // Alternate keys are tried in order: actor_id then id, and role then job.
            detail = new TheaterActorDetailModel
            {
                actor_id = actorToken.Value<int?>("actor_id") ?? actorToken.Value<int?>("id") ?? 0,
                name = actorToken.Value<string>("name") ?? string.Empty,
                role = actorToken.Value<string>("role") ?? actorToken.Value<string>("job") ?? string.Empty,
                avatar = actorToken.Value<string>("avatar") ?? string.Empty,
                avatar_big = actorToken.Value<string>("avatar_big") ?? string.Empty,
                desc = actorToken.Value<string>("desc") ?? string.Empty,
                comment_count = actorToken.Value<int?>("comment_count") ?? 0
            };

            // movie_list and tv_list are optional. Entries that are null or have a blank imdb_id
            // are left out.
            var movieList = actorToken["movie_list"]?.ToObject<List<TheaterActorMediaItem>>();
            if (movieList != null)
            {
                detail.movie_list.AddRange(movieList.Where(item => item != null && !string.IsNullOrWhiteSpace(item.imdb_id)));
            }

            var tvList = actorToken["tv_list"]?.ToObject<List<TheaterActorMediaItem>>();
            if (tvList != null)
            {
                detail.tv_list.AddRange(tvList.Where(item => item != null && !string.IsNullOrWhiteSpace(item.imdb_id)));
            }

            // When this returns false, detail still holds the model built above.
            return detail.actor_id > 0 || !string.IsNullOrWhiteSpace(detail.name);
        }

        /// <summary>
        /// Code 1 with no episode_list array returns true with an empty list. Only object entries
        /// are read, and each is normalized in place before conversion.
        /// </summary>
        public static bool TryParseEpisodeList(string result, out CodeMsgModel code, out List<Episode_listItem> episodes)
        {
            episodes = new List<Episode_listItem>();

            code = JsonOperation.DeserializeObject<CodeMsgModel>(result);
            if (code == null)
            {
                code = new CodeMsgModel
                {
                    code = -1,
                    msg = result ?? string.Empty
                };
            }

            if (code.code != 1)
            {
                return false;
            }

            try
            {
                var root = NormalizeDataToken(code.data);
                if (root?["episode_list"] is JArray episodeArray)
                {
                    foreach (var item in episodeArray.OfType<JObject>())
                    {
                        // Rewrites the numeric fields so that each reaches ToObject as an integer.
                        // For example, 42.7 becomes 42, " 7 " becomes 7, and "n/a" or true becomes
                        // 0.
                        NormalizeEpisodeListItemToken(item);
                        var episode = item.ToObject<Episode_listItem>();
                        if (episode != null)
                        {
                            episodes.Add(episode);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                code.msg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Only these four fields are rewritten, and the JObject is changed in place.
        /// </summary>
        private static void NormalizeEpisodeListItemToken(JObject item)
        {
            NormalizeIntField(item, "release_time");
            NormalizeIntField(item, "runtime");
            NormalizeIntField(item, "season");
            NormalizeIntField(item, "episode");
        }

        /// <summary>
        /// A missing field stays missing and an integer stays as it is. Every other token type, a
        /// JSON null included, is replaced with ReadFlexibleInt's result.
        /// </summary>
        private static void NormalizeIntField(JObject item, string fieldName)
        {
            var token = item[fieldName];
            if (token == null || token.Type == JTokenType.Integer)
            {
                return;
            }

            item[fieldName] = ReadFlexibleInt(token);
        }

        /// <summary>
        /// A float is truncated toward zero, so 3.9 gives 3 and -3.9 gives -3. A string is parsed
        /// with invariant culture, which allows a sign and surrounding spaces, so "-5" gives -5 but
        /// "7.0" gives 0. Booleans and all other types give 0.
        /// </summary>
        private static int ReadFlexibleInt(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Integer:
                    return token.Value<int>();
                case JTokenType.Float:
                    return (int)token.Value<double>();
                case JTokenType.Boolean:
                    return 0;
                case JTokenType.String:
                    var text = token.Value<string>();
                    return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// A null payload stays null. A JToken of string type is parsed again as JSON, which
        /// handles doubly encoded data. A non-blank C# string is parsed. Anything else, a blank
        /// string included, goes through JObject.FromObject. Parse errors throw, and every caller
        /// here calls this inside a try.
        /// </summary>
        private static JToken? NormalizeDataToken(object? data)
        {
            if (data == null)
            {
                return null;
            }

            if (data is JToken token)
            {
                return token.Type == JTokenType.String ? JToken.Parse(token.ToString()) : token;
            }

            var json = data as string;
            if (json != null && !string.IsNullOrWhiteSpace(json))
            {
                return JToken.Parse(json);
            }

            return JObject.FromObject(data);
        }
    }

}
