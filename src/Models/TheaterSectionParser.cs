/*
 * Turns theater API response text into section lists and display items. Every public TryParse
 * entry first deserializes the text into a CodeMsgModel and reports failure unless code is 1.
 * Section responses then go through ExtractSectionArray and ParseSections. Media list responses go
 * through NormalizeDataToken and ExtractMediaListToken. Photo responses re-read the list through
 * IFHandle. Parsed items are mapped by section type in ParseItems and passed to a
 * TheaterDisplayItemBuilder layout method. Shape detection accepts data as an array, an object
 * holding list, JSON text, or any other object convertible to a token, and the class keeps no
 * state.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.Models;

/// <summary>
/// 影院区块接口解析（双层 list：区块 -> 标题/媒体）
/// </summary>
public static class TheaterSectionParser
{
    public static bool TryParseResponse(string result, out CodeMsgModel code, out List<TheaterSectionModel> sections)
    {
        sections = new List<TheaterSectionModel>();
        // When deserialization yields null, a synthetic failure with code -1 carries the raw text
        // as msg, or an empty msg if the text itself is null.
        code = JsonOperation.DeserializeObject<CodeMsgModel>(result) ?? new CodeMsgModel
        {
            code = -1,
            msg = result ?? string.Empty
        };

        if (code.code != 1) return false;

        sections = ParseSections(code.data);
        return true;
    }

    public static bool TryParseMediaListResponse(string result, out CodeMsgModel code, out List<TheaterDisplayItemModel> items)
    {
        // Plain media lists are parsed as General sections that are not TV show sections.
        return TryParseSectionMediaListResponse(result, TheaterSectionType.General, false, out code, out items);
    }

    public static bool TryParsePhotoFileListResponse(string result, out CodeMsgModel code, out List<TheaterDisplayItemModel> items)
    {
        items = new List<TheaterDisplayItemModel>();
        code = JsonOperation.DeserializeObject<CodeMsgModel>(result) ?? new CodeMsgModel
        {
            code = -1,
            msg = result ?? string.Empty
        };

        if (code.code != 1) return false;

        // The out parameter replaces the code deserialized above with whatever Analyze outputs; a
        // null file list still counts as success with no items.
        var files = IFHandle.Analyze<List<FileInfoModel>>(result, out code, "list");
        if (files == null) return true;

        // Only entries whose is_dir is exactly 1 are dropped, so any other value is treated as a
        // photo file.
        items = files
            .Where(file => file.is_dir != 1)
            .Select(file => new TheaterDisplayItemModel
            {
                Kind = TheaterDisplayItemKind.Media,
                Title = file.file_name ?? string.Empty,
                ImageUrl = TheaterImageUrlHelper.Resolve(
                    file.ThumbOnline,
                    file.thumb_big,
                    file.thumb,
                    file.thumb_small),
                CoverFileFid = file.fid_original
            })
            .Select(item =>
            {
                TheaterDisplayItemBuilder.ApplyPhotoCoverGridLayout(item);
                return item;
            })
            .ToList();

        return true;
    }

    /// <summary>
    /// 影院媒体列表（流媒体 / 最近播放等一体化入口）
    /// </summary>
    public static bool TryParseSectionMediaListResponse(
        string result,
        TheaterSectionType sectionType,
        bool isTvShowSection,
        out CodeMsgModel code,
        out List<TheaterDisplayItemModel> items)
    {
        items = new List<TheaterDisplayItemModel>();
        code = JsonOperation.DeserializeObject<CodeMsgModel>(result) ?? new CodeMsgModel
        {
            code = -1,
            msg = result ?? string.Empty
        };

        if (code.code != 1) return false;

        var listToken = ExtractMediaListToken(code.data);
        if (listToken == null) return true;

        try
        {
            // Genre lists reuse the section layout with a synthetic "genre_list" section, the same
            // type string ResolveSectionType maps to Genre; every other type gets the media list
            // layout.
            items = ParseItems(sectionType, listToken)
                .Select(item => sectionType == TheaterSectionType.Genre
                    ? TheaterDisplayItemBuilder.ApplySectionLayout(item, new TheaterSectionModel { type = "genre_list" })
                    : TheaterDisplayItemBuilder.ApplyMediaListLayout(item, sectionType, isTvShowSection))
                .ToList();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from item conversion or layout turns the call into a failure, with the
            // exception message replacing msg.
            code.msg = ex.Message;
            return false;
        }
    }

    public static TheaterSectionType ResolveSectionType(string? type)
    {
        // Unknown, null or differently cased type strings all fall back to General.
        return type switch
        {
            "recent" => TheaterSectionType.Recent,
            "genre_list" => TheaterSectionType.Genre,
            "festival" => TheaterSectionType.Festival,
            "streaming" => TheaterSectionType.Streaming,
            "watch_again" => TheaterSectionType.WatchAgain,
            "favorite" => TheaterSectionType.Favorite,
            "offline" => TheaterSectionType.Offline,
            _ => TheaterSectionType.General
        };
    }

    public static List<TheaterSectionModel> ParseSections(object? data)
    {
        var sectionArray = ExtractSectionArray(data);
        if (sectionArray == null || sectionArray.Count == 0) return new List<TheaterSectionModel>();

        var sections = new List<TheaterSectionModel>();

        foreach (var token in sectionArray)
        {
            if (token is not JObject sectionObj) continue;

            // If the object cannot be bound, an empty section is used, but its items are still
            // built from the raw "list" property of the same object.
            var section = sectionObj.ToObject<TheaterSectionModel>() ?? new TheaterSectionModel();
            var listToken = sectionObj["list"];
            section.Items = new System.Collections.ObjectModel.ObservableCollection<TheaterDisplayItemModel>(
                ParseItems(section.SectionType, listToken)
                    .Select(item => TheaterDisplayItemBuilder.ApplySectionLayout(item, section)));
            sections.Add(section);
        }

        return sections;
    }

    private static JArray? ExtractSectionArray(object? data)
    {
        if (data == null) return null;

        // Shape checks in order: a bare array is taken as the section list. For an object with a
        // list array, that list is used when its first element has a type. Otherwise the object
        // itself is wrapped as one section when it has a type. Otherwise the list is returned as
        // is.
        if (data is JArray arr) return arr;

        if (data is JObject obj)
        {
            if (obj["list"] is JArray listArr)
            {
                if (listArr.First is JObject first && first["type"] != null)
                    return listArr;

                if (obj["type"] != null)
                    return new JArray(obj);

                return listArr;
            }

            if (obj["type"] != null)
                return new JArray(obj);
        }

        // Any other token, including a JSON string value, yields no sections; only plain .NET
        // strings are parsed as JSON text below.
        if (data is JToken) return null;

        if (data is string str && !string.IsNullOrWhiteSpace(str))
        {
            try
            {
                return ExtractSectionArray(JToken.Parse(str));
            }
            catch
            {
                return null;
            }
        }

        try
        {
            // Arbitrary objects are converted to a token and checked again; conversion errors mean
            // no sections.
            return ExtractSectionArray(JToken.FromObject(data));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 影院完整媒体列表：优先返回数组主体
    /// - data 为数组 → 直接返回
    /// - data.list 为数组（全类型）→ 直接返回，如 watch/recent~
    /// - data.list 为区块结构 [{ type, name, list }] → 返回内部 list 的 TV/Movie 聚合项，如 my/stream_official~
    /// - 其他（my/homepage / watch/tool 等多层结构）→ null
    /// </summary>
    private static JToken? ExtractMediaListToken(object? data)
    {
        var data1 = NormalizeDataToken(data);
        if (data1 == null) return null;

        if (data1 is JArray directArray)
        {
            // An empty array is returned rather than null, so callers get success with zero items
            // instead of the "no list" path.
            if (directArray.Count == 0) return directArray;

            // Only the first element decides the shape: if it is a section with a string type and
            // a list array, just that first section's inner list is returned and any later
            // sections are ignored.
            if (directArray[0] is JObject sectionObj && TryUnwrapSectionList(sectionObj, out var nestedList))
                return nestedList;

            return directArray;
        }

        if (data1 is JObject dataObj)
        {
            var listArr = dataObj["list"] as JArray;
            if (listArr != null)
            {
                if (listArr.Count > 0 && listArr[0] is JObject firstSection &&
                    TryUnwrapSectionList(firstSection, out var nestedList))
                    return nestedList;
                // A list whose first element is not a section, or is empty, is returned whole as
                // the media array.
                return listArr;
            }
        }

        return null;
    }

    /// <summary>
    /// 区块影院媒体列表：data.list = [ { type, list: [PID...] } ] → 取内部 list
    /// </summary>
    private static bool TryUnwrapSectionList(JObject sectionObject, out JArray list)
    {
        // The out value is null whenever false is returned and must not be used then.
        list = null!;
        if (sectionObject["type"] is not JToken { Type: JTokenType.String }) return false;
        if (sectionObject["list"] is not JArray arr) return false;
        list = arr;
        return true;
    }

    private static JToken? NormalizeDataToken(object? data)
    {
        if (data == null) return null;

        if (data is JToken token)
        {
            // A token holding a string is treated as embedded JSON text and parsed again; other
            // tokens pass through unchanged.
            return token.Type == JTokenType.String
                ? JToken.Parse(token.ToString())
                : token;
        }

        if (data is string str && !string.IsNullOrWhiteSpace(str))
        {
            try
            {
                return JToken.Parse(str);
            }
            catch
            {
                return null;
            }
        }

        try
        {
            return JToken.FromObject(data);
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<TheaterDisplayItemModel> ParseItems(TheaterSectionType sectionType, JToken? listToken)
    {
        // A missing, non-array or empty list produces no items for every section type.
        if (listToken is not JArray listArr || listArr.Count == 0)
            return Enumerable.Empty<TheaterDisplayItemModel>();

        // The section type fixes the element model. Genre binds genres, Festival and Streaming
        // bind compilations, and every other type binds media.
        return sectionType switch
        {
            TheaterSectionType.Genre =>
                listArr.ToObject<List<TheaterGenreModel>>()?.Select(genre => new TheaterDisplayItemModel
                {
                    Kind = TheaterDisplayItemKind.Genre,
                    Title = genre.name,
                    ImageUrl = TheaterImageUrlHelper.Resolve(genre.img),
                    Subtitle = genre.mark,
                    Genre = genre
                }) ?? Enumerable.Empty<TheaterDisplayItemModel>(),

            TheaterSectionType.Festival or TheaterSectionType.Streaming =>
                listArr.ToObject<List<TheaterCompilationModel>>()?.Select(compilation => new TheaterDisplayItemModel
                {
                    Kind = TheaterDisplayItemKind.Compilation,
                    Title = compilation.name,
                    ImageUrl = TheaterImageUrlHelper.Resolve(compilation.img),
                    Subtitle = compilation.desc,
                    Compilation = compilation
                }) ?? Enumerable.Empty<TheaterDisplayItemModel>(),

            _ => listArr.ToObject<List<TheaterMediaModel>>()?.Select(media => new TheaterDisplayItemModel
            {
                Kind = TheaterDisplayItemKind.Media,
                Title = media.title,
                ImageUrl = media.GridPosterUrl,
                Subtitle = BuildMediaSubtitle(media, sectionType),
                Progress = (sectionType is TheaterSectionType.Recent or TheaterSectionType.WatchAgain)
                    ? (media.movie_progress?.Progress ?? 0)
                    : 0,
                Media = media,
                RatingText = TheaterMediaTextHelper.FormatRating(media.rating),
                DurationText = TheaterMediaTextHelper.BuildDurationText(
                    media,
                    sectionType is TheaterSectionType.Recent or TheaterSectionType.WatchAgain
                        ? TheaterCardLayout.RecentPlay
                        : TheaterCardLayout.CoverOnly)
            }) ?? Enumerable.Empty<TheaterDisplayItemModel>()
        };
    }

    private static string BuildMediaSubtitle(TheaterMediaModel media, TheaterSectionType sectionType)
    {
        // For recently played or watch-again items, the episode position is preferred. For
        // example, season 1 episode 5 of a series gives "S01E05", while movies, or a season or
        // episode of 0, fall through to the year or release date.
        if (sectionType is TheaterSectionType.Recent or TheaterSectionType.WatchAgain)
        {
            var progress = media.movie_progress;
            if (progress != null && !media.IsMovie && progress.season > 0 && progress.episode > 0)
                return $"S{progress.season:D2}E{progress.episode:D2}";

            if (media.year > 0)
                return media.year.ToString();
            if (!string.IsNullOrWhiteSpace(media.release_date))
                return media.release_date;
        }

        // Reached by all other sections, and by recent items lacking both year and release date.
        // The year is tried, then the rating unless it is "0", else the subtitle is empty.
        if (media.year > 0) return media.year.ToString();
        if (!string.IsNullOrWhiteSpace(media.rating) && media.rating != "0") return media.rating;
        return string.Empty;
    }
}
