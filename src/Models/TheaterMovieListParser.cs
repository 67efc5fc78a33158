/*
 * Parses the list, create and detail responses of the movie-list API into models. Each Try method
 * first reads the code/msg envelope; when that can't be read, it substitutes code -1 with the raw
 * text as msg. It returns false with empty outputs unless code is 1. The data field then goes
 * through NormalizeDataToken, which yields a JToken whether the data arrived as a token, a
 * JSON-encoded string or another object. Missing fields still return true with defaults, while an
 * exception during extraction is copied into code.msg and returns false.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.Models;

internal static class TheaterMovieListParser
{
    public const int HomePreviewLimit = 10;
    /// <summary>
    /// One more than the preview limit, i.e. 11.
    /// </summary>
    public const int HomeFetchLimit = HomePreviewLimit + 1;

    public static bool TryParseListResponse(string result, out CodeMsgModel code, out List<TheaterMovieListModel> lists, out int total)
    {
        lists = [];
        total = 0;
        code = JsonOperation.DeserializeObject<CodeMsgModel>(result) ?? new CodeMsgModel { code = -1, msg = result ?? string.Empty };
        if (code.code != 1)
            return false;

        try {
            JToken? payload = NormalizeDataToken(code.data);
            if (payload is JObject obj) {
                // total is read only when it is a JSON integer; a string or a missing value leaves
                // it at 0.
                if (obj["total"] is { Type: JTokenType.Integer } totalToken)
                    total = totalToken.Value<int>();
                if (obj["list"] is JArray listArr)
                    lists = listArr.ToObject<List<TheaterMovieListModel>>()?.Where(item => item != null && item!.id > 0).ToList() ?? [];
            }
            return true;
        }
        catch (Exception ex) {
            code.msg = ex.Message;
            return false;
        }
    }

    public static bool TryParseCreateResponse(string result, out CodeMsgModel code, out int playlistId)
    {
        playlistId = 0;
        code = JsonOperation.DeserializeObject<CodeMsgModel>(result) ?? new CodeMsgModel { code = -1, msg = result ?? string.Empty };
        if (code.code != 1)
            return false;

        try {
            JToken? payload = NormalizeDataToken(code.data);
            if (payload is JObject obj) {
                // playlist_id is accepted as an integer or as a numeric string, so "42" gives 42.
                // Anything else leaves 0 while still returning true.
                if (obj["playlist_id"] is { Type: JTokenType.Integer } idToken)
                    playlistId = idToken.Value<int>();
                else if (obj["playlist_id"] is { Type: JTokenType.String } strToken && int.TryParse(strToken.Value<string>(), out var parsed))
                    playlistId = parsed;
            }
            return true;
        }
        catch (Exception ex) {
            code.msg = ex.Message;
            return false;
        }
    }

    public static bool TryParseDetailResponse(string result, out CodeMsgModel code, out TheaterMovieListModel? playlist, out List<TheaterDisplayItemModel> mediaItems)
    {
        playlist = null;
        mediaItems = [];
        code = JsonOperation.DeserializeObject<CodeMsgModel>(result) ?? new CodeMsgModel { code = -1, msg = result ?? string.Empty };
        if (code.code != 1)
            return false;

        try {
            JToken? payload = NormalizeDataToken(code.data);
            // A missing playlist object counts as success, with a null playlist and no items.
            if (payload is not JObject root || root["playlist"] is not JObject playlistObj)
                return true;

            playlist = playlistObj.ToObject<TheaterMovieListModel>() ?? new TheaterMovieListModel();
            playlist.ApplyDetail(playlistObj);

            if (playlistObj["imdb_list"] is JArray imdbList && imdbList.Count > 0) {
                mediaItems = imdbList
                    .Select(token => TheaterMediaDetailParser.ParseImdbInfoToken(token))
                    .Where(media => media != null && !string.IsNullOrWhiteSpace(media.imdb_id))
                    .Select(media => TheaterDisplayItemBuilder.ApplyMovieListDetailLayout(new TheaterDisplayItemModel {
                        Kind = TheaterDisplayItemKind.Media,
                        Title = media!.title,
                        ImageUrl = media.GridPosterUrl,
                        Media = media,
                        RatingText = TheaterMediaTextHelper.FormatRating(media.rating),
                        DurationText = TheaterMediaTextHelper.BuildDurationText(media, TheaterCardLayout.CoverOnly)
                    }, media.IsMovie))
                    .ToList();
            }
            return true;
        }
        catch (Exception ex) {
            code.msg = ex.Message;
            return false;
        }
    }

    private static JToken? NormalizeDataToken(object? data)
    {
        if (data == null)
            return null;
        if (data is JToken jt)
            return jt.Type == JTokenType.String ? JToken.Parse(jt.ToString()) : jt;
        if (data is string s && !string.IsNullOrWhiteSpace(s)) {
            try { return JToken.Parse(s); }
            catch { return null; }
        }
        // A blank string falls through to FromObject and becomes a string token, which callers
        // don't match as an object, so they return true with defaults.
        try { return JToken.FromObject(data); }
        catch { return null; }
    }
}
