/*
 * Builds and keeps the user's ordered list of preferred audio languages, each entry a pair of
 * display name (Key) and language code (Value). BuildAllLanguages yields the catalogue: the
 * fifteen built-in defaults in fixed order, then every other code from the Country setting sorted
 * by name. NormalizeStoredPriority lays a saved order over that catalogue, drops repeated codes
 * and appends whatever is missing; the read, save and repair methods all pass through it. The list
 * lives in SettingConstant, which is written back whole as JSON under the "SettingConstant" key.
 */
using ObroLio.Resources.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.Helper
{
    internal static class AudioLanguagePriorityHelper
    {
        private const string IsSetKey = "AudioLanguagePrioritySet";

        // 默认优先顺序。
        private static readonly string[] DefaultPriorityCodes = new[]
        {
            "en", // English
            "fr", // French
            "de", // German
            "it", // Italian
            "es", // Spanish
            "ar", // Arabic
            "tr", // Turkish
            "ru", // Russian
            "th", // Thai
            "in", // Indonesian
            "zh-CN", // Chinese (Simplified)
            "pt-PT", // Portuguese
            "hi", // Hindi
            "ja", // Japanese
            "kr"  // Korean
        };

        /// <summary>
        /// Names used when Country has no entry for a code. Lookups ignore case, so a normalized
        /// code such as "zh-cn" still finds "zh-CN".
        /// </summary>
        private static readonly Dictionary<string, string> CodeNameFallback = new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "English",
            ["fr"] = "French",
            ["de"] = "German",
            ["it"] = "Italian",
            ["es"] = "Spanish",
            ["ar"] = "Arabic",
            ["tr"] = "Turkish",
            ["ru"] = "Russian",
            ["th"] = "Thai",
            ["in"] = "Indonesian",
            ["zh"] = "Chinese",
            ["zh-CN"] = "Chinese (Simplified)",
            ["zh-TW"] = "Chinese (Traditional)",
            ["pt-PT"] = "Portuguese",
            ["hi"] = "Hindi",
            ["ja"] = "Japanese",
            ["kr"] = "Korean",
            ["ko"] = "Korean"
        };

        /// <summary>
        /// True only when the stored item reads "True" in any letter case; a null item counts as
        /// not set.
        /// </summary>
        public static bool IsSet => string.Equals(UserInfoDatabase.GetItem(IsSetKey), bool.TrueString, StringComparison.OrdinalIgnoreCase);

        public static void MarkAsSet()
        {
            UserInfoDatabase.SetItem(IsSetKey, bool.TrueString);
        }

        public static List<KeyValuePair<string, string>> BuildAllLanguages()
        {
            var byCode = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Country is read as name-to-code pairs. Codes are trimmed, and for a code listed
            // twice the first name seen is kept.
            foreach (var kvp in App.GlobalVariable.SettingConstant.Country)
            {
                if (!string.IsNullOrWhiteSpace(kvp.Value))
                {
                    var trimmed = kvp.Value.Trim();
                    if (!byCode.ContainsKey(trimmed))
                        byCode[trimmed] = new KeyValuePair<string, string>(kvp.Key, trimmed);
                }
            }

            var defaults = new List<KeyValuePair<string, string>>();
            var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var code in DefaultPriorityCodes)
            {
                // A code is marked used before lookup, so a default that also appears in Country
                // is not repeated in the second pass.
                if (!usedCodes.Add(NormalizeCode(code)))
                    continue;

                // Country's pair is used when present; otherwise the fallback name, e.g. "zh-CN"
                // becomes ("Chinese (Simplified)", "zh-CN").
                if (byCode.TryGetValue(code, out var item))
                    defaults.Add(item);
                else if (CodeNameFallback.TryGetValue(code, out var name))
                    defaults.Add(new KeyValuePair<string, string>(name, code));
            }

            // The remaining Country languages follow, sorted by display name. A Country entry
            // ("Greek", "el") lands after the fifteen defaults, while ("English", "EN") was
            // already used in the first pass.
            foreach (var item in byCode.Values.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                var normalized = NormalizeCode(item.Value);
                if (usedCodes.Add(normalized))
                    defaults.Add(item);
            }

            return defaults;
        }

        public static List<KeyValuePair<string, string>> GetCurrentPriority()
        {
            var source = App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority;
            var normalized = NormalizeStoredPriority(source);
            // An empty result falls back to the full catalogue in default order.
            if (normalized.Count == 0) return BuildAllLanguages();
            return normalized;
        }

        public static List<string> GetPriorityCodes()
        {
            // Codes come back trimmed and lower-cased, so "zh-CN" is returned as "zh-cn"; blank
            // codes are skipped.
            return GetCurrentPriority()
                .Select(x => x.Value)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(NormalizeCode)
                .ToList();
        }

        public static string GetDescription()
        {
            // Display names are joined in priority order, e.g. "English > French > German > ...".
            return string.Join(" > ", GetCurrentPriority().Select(x => x.Key));
        }

        public static void SavePriority(IEnumerable<KeyValuePair<string, string>> items)
        {
            // The incoming list is normalized before storing, so the saved setting holds no
            // repeated codes and includes every catalogue language.
            var normalized = NormalizeStoredPriority(items);
            App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority = normalized;
            UserInfoDatabase.SetItem("SettingConstant", JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant));
            MarkAsSet();
        }

        public static void EnsureStoredPriorityValid()
        {
            var normalized = NormalizeStoredPriority(App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority);
            if (normalized.Count == 0) return;

            var before = App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority;
            // Rewrites only when the stored list is missing, differs in length or repeats a code;
            // a pure reordering is left alone. For example, 14 stored entries against 16 catalogue
            // languages triggers a save with two entries appended.
            if (before == null ||
                before.Count != normalized.Count ||
                HasDuplicateCodes(before))
            {
                App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority = normalized;
                UserInfoDatabase.SetItem("SettingConstant", JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant));
            }
        }

        private static List<KeyValuePair<string, string>> NormalizeStoredPriority(IEnumerable<KeyValuePair<string, string>> savedItems)
        {
            var current = BuildAllLanguages();
            // Catalogue entries looked up by lower-cased code; if two codes differ only in case,
            // the first entry wins.
            var currentByCode = current
                .GroupBy(x => NormalizeCode(x.Value), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var ordered = new List<KeyValuePair<string, string>>();
            var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (savedItems != null)
            {
                foreach (var item in savedItems)
                {
                    // Saved entries with blank codes are skipped, and a repeated code keeps its
                    // first position.
                    if (string.IsNullOrWhiteSpace(item.Value)) continue;
                    var code = NormalizeCode(item.Value);
                    if (!seenCodes.Add(code)) continue;

                    // A catalogue code takes the catalogue's current pair, which replaces a stale
                    // saved name. A code known only to CodeNameFallback, such as "ko", gets that
                    // name. Any other code keeps its saved name with the lower-cased code, and is
                    // dropped if that name is blank.
                    if (currentByCode.TryGetValue(code, out var currentItem))
                    {
                        ordered.Add(currentItem);
                    }
                    else if (CodeNameFallback.TryGetValue(code, out var fallbackName))
                    {
                        ordered.Add(new KeyValuePair<string, string>(fallbackName, code));
                    }
                    else if (!string.IsNullOrWhiteSpace(item.Key))
                    {
                        ordered.Add(new KeyValuePair<string, string>(item.Key, code));
                    }
                }
            }

            // Each catalogue language the saved list lacked is appended in catalogue order, so the
            // result covers the whole catalogue.
            foreach (var item in current)
            {
                var code = NormalizeCode(item.Value);
                if (seenCodes.Add(code))
                    ordered.Add(item);
            }

            return ordered;
        }

        private static bool HasDuplicateCodes(IEnumerable<KeyValuePair<string, string>> items)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (string.IsNullOrWhiteSpace(item.Value)) continue;
                var code = NormalizeCode(item.Value);
                if (!seen.Add(code)) return true;
            }
            return false;
        }

        private static string NormalizeCode(string code)
        {
            // Callers screen out null and blank values first, because Trim would throw on null.
            return code.Trim().ToLowerInvariant();
        }
    }
}
