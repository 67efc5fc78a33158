/*
 * Parses a favorites-list response: the section parser builds the item list, then the count and
 * cover are read from the response's data object. The count accepts a JSON integer or a numeric
 * string; anything else leaves it at 0. The cover stays empty unless it is a string.
 */
using System;
using System.Collections.Generic;
using ObroLio.Resources.Interface;
using Newtonsoft.Json.Linq;

namespace ObroLio.Resources.Models {
    internal static class TheaterFavoriteParser {
        public static bool TryParseCollectListResponse(string result, out CodeMsgModel code, out List<TheaterDisplayItemModel> items, out int count, out string cover) {
            items = new List<TheaterDisplayItemModel>();
            count = 0;
            cover = string.Empty;

            // The section parser fills code and items. When it fails, this returns false with its
            // outputs, count 0 and an empty cover.
            if (!TheaterSectionParser.TryParseSectionMediaListResponse(result, TheaterSectionType.General, false, out code, out items)) {
                return false;
            }

            try {
                if (NormalizeDataToken(code.data) is JObject dataObj) {
                    if (dataObj["count"]?.Type == JTokenType.Integer) {
                        count = dataObj["count"]!.Value<int>();
                    } else if (dataObj["count"]?.Type == JTokenType.String &&
                               int.TryParse(dataObj["count"]!.Value<string>(), out var parsedCount)) {
                        count = parsedCount;
                    }

                    if (dataObj["cover"]?.Type == JTokenType.String) {
                        cover = dataObj["cover"]!.Value<string>() ?? string.Empty;
                    }
                }

                return true;
            } catch (Exception ex) {
                // An error while reading data is reported through code.msg and the method returns
                // false, but the items already parsed stay in the output.
                code.msg = ex.Message;
                return false;
            }
        }

        public static bool TryParseCollectMeta(string result, out CodeMsgModel code, out int count, out string cover) {
            count = 0;
            cover = string.Empty;
            // Runs the same parse, discards the item list and returns the same count and cover.
            return TryParseCollectListResponse(result, out code, out _, out count, out cover);
        }

        /// <summary>
        /// Accepts data as a JToken, a JSON string or any other object. A string-typed JToken is
        /// parsed as JSON, and a failure there reaches the caller's catch. A malformed plain string
        /// gives null, and other objects are converted with FromObject, giving null on failure.
        /// </summary>
        private static JToken? NormalizeDataToken(object? data) {
            if (data is null) {
                return null;
            }

            if (data is JToken token) {
                return token.Type == JTokenType.String
                    ? JToken.Parse(token.ToString())
                    : token;
            }

            if (data is string text && !string.IsNullOrWhiteSpace(text)) {
                try {
                    return JToken.Parse(text);
                } catch {
                    return null;
                }
            }

            try {
                return JToken.FromObject(data);
            } catch {
                return null;
            }
        }
    }
}
