/*
 * Parses an ignored-files response into FileInfoModel items from the data object's list array. It
 * returns false, with the reason in code, when the response reports failure, has no data object or
 * cannot be read.
 */
using System;
using System.Collections.Generic;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using Newtonsoft.Json.Linq;

namespace ObroLio.Resources.Models {
    internal static class TheaterIgnoredListParser {
        public static bool TryParseResponse(string result, out CodeMsgModel code, out List<FileInfoModel> files) {
            files = new List<FileInfoModel>();
            // A response that deserializes to null becomes code -1 with the raw text as its
            // message; any code other than 1 fails.
            code = JsonOperation.DeserializeObject<CodeMsgModel>(result) ?? new CodeMsgModel {
                code = -1,
                msg = result ?? string.Empty
            };

            if (code.code != 1) {
                return false;
            }

            try {
                if (NormalizeDataToken(code.data) is not JObject dataObj) {
                    return false;
                }

                // A missing or non-array list still returns true with no files.
                AppendFiles(dataObj["list"], files);
                return true;
            } catch (Exception ex) {
                code.msg = ex.Message;
                return false;
            }
        }

        private static void AppendFiles(JToken? token, List<FileInfoModel> files) {
            if (token is not JArray arr) {
                return;
            }

            foreach (var item in arr) {
                // Null entries, and entries that convert to null, are skipped.
                var file = item?.ToObject<FileInfoModel>();
                if (file == null) {
                    continue;
                }

                files.Add(file);
            }
        }

        /// <summary>
        /// A data field holding a JSON string is parsed here; a malformed one throws into the
        /// caller's catch.
        /// </summary>
        private static JToken? NormalizeDataToken(object? data) {
            if (data is JObject token) {
                return token;
            }

            if (data is string text && !string.IsNullOrWhiteSpace(text)) {
                return JToken.Parse(text);
            }

            return null;
        }
    }
}
