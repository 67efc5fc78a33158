/*
 * Supplies the language list, code normalization and ordering rules for the subtitle language
 * picker. Codes are compared only after ResolveLanguageCode maps "pt-PT" to "pt" and "id" to "in",
 * so the list's own codes and the codes on items agree. BuildSidebarLanguages reorders a copy of
 * the common list around the current and last-chosen languages. The "More" entry marks where extra
 * languages are inserted.
 */
namespace ObroLio.Resources.Helper;

public static class OpenSubtitleLanguageRules
{
    public const string MoreLanguageName = "More";

    public static readonly IReadOnlyList<KeyValuePair<string, string>> CommonLanguages = new List<KeyValuePair<string, string>>
    {
        new("English", "en"),
        new("French", "fr"),
        new("German", "de"),
        new("Italian", "it"),
        new("Spanish", "es"),
        new("Arabic", "ar"),
        new("Turkish", "tr"),
        new("Russian", "ru"),
        new("Thai", "th"),
        new("Indonesian", "in"),
        new("Chinese (Simplified)", "zh-CN"),
        new("Portuguese", "pt-PT"),
        new("Hindi", "hi"),
        new("Japanese", "ja"),
        new("Korean", "ko"),
    };

    /// <summary>
    /// Null or blank input gives an empty string, so CodesEqual(null, " ") is true; other codes are
    /// only trimmed and keep their case.
    /// </summary>
    public static string ResolveLanguageCode(string? code)
    {
        if (string.Equals(code, "pt-PT", StringComparison.OrdinalIgnoreCase))
        {
            return "pt";
        }

        if (string.Equals(code, "id", StringComparison.OrdinalIgnoreCase))
        {
            return "in";
        }

        if (!string.IsNullOrWhiteSpace(code))
        {
            return code.Trim();
        }

        return string.Empty;
    }

    public static bool CodesEqual(string? left, string? right)
    {
        return ResolveLanguageCode(left).Equals(ResolveLanguageCode(right), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMoreLanguage(string? languageName)
    {
        return string.Equals(languageName, MoreLanguageName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Works on a copy, putting the current language at index 0 and the last selected one at index
    /// 1. E.g. current "ja" with last ("German", "de") gives Japanese, German, English, French,
    /// Italian and so on. A last selection that isn't in the list, such as a Dutch pair, is
    /// inserted without removing anything, so the list grows by one.
    /// </summary>
    public static List<KeyValuePair<string, string>> BuildSidebarLanguages(string currentLangCode, KeyValuePair<string, string>? lastSelected = null)
    {
        List<KeyValuePair<string, string>> sidebar = CommonLanguages.ToList();
        string currentCode = ResolveLanguageCode(currentLangCode);
        KeyValuePair<string, string> currentLanguage = sidebar.FirstOrDefault(x => CodesEqual(x.Value, currentCode));
        if (!IsEmptyPair(currentLanguage))
        {
            sidebar.Remove(currentLanguage);
            sidebar.Insert(0, currentLanguage);
        }

        // Skipped when the last selection is the current language, so that language is not listed
        // twice.
        if (lastSelected.HasValue
            && !IsEmptyPair(lastSelected.Value)
            && !CodesEqual(lastSelected.Value.Value, currentCode))
        {
            var last = lastSelected.Value;
            KeyValuePair<string, string> lastExisting = sidebar.FirstOrDefault(x => CodesEqual(x.Value, last.Value));
            if (!IsEmptyPair(lastExisting))
            {
                sidebar.Remove(lastExisting);
            }

            // Math.Min keeps the insert index valid even if the list were empty.
            sidebar.Insert(Math.Min(1, sidebar.Count), last);
        }

        return sidebar;
    }

    public static bool ItemMatchesLanguage(
        string? itemLangCode,
        string? itemLanguageName,
        string sidebarName,
        string sidebarCode)
    {
        // A code match wins; the display name is compared only as a fallback.
        if (!string.IsNullOrWhiteSpace(itemLangCode) && CodesEqual(itemLangCode, sidebarCode))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(itemLanguageName)
               && itemLanguageName.Equals(sidebarName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank name, "More" or an unknown name all fall back to "en". The common list is searched
    /// by display name before the optional country list, e.g. "Portuguese" gives "pt".
    /// </summary>
    public static string ResolveCodeFromLanguageName(string? languageName, IReadOnlyList<KeyValuePair<string, string>>? country)
    {
        if (string.IsNullOrWhiteSpace(languageName) || IsMoreLanguage(languageName))
        {
            return "en";
        }

        KeyValuePair<string, string> common = CommonLanguages.FirstOrDefault(x =>
            x.Key.Equals(languageName, StringComparison.OrdinalIgnoreCase));
        if (!IsEmptyPair(common))
        {
            return ResolveLanguageCode(common.Value);
        }

        if (country is not null)
        {
            KeyValuePair<string, string> item = country.FirstOrDefault(x =>
                x.Key.Equals(languageName, StringComparison.OrdinalIgnoreCase));
            if (!IsEmptyPair(item))
            {
                return ResolveLanguageCode(item.Value);
            }
        }

        return "en";
    }

    /// <summary>
    /// E.g. ["English", "French", "More"] gives 2; without a "More" entry the count is returned,
    /// which means append.
    /// </summary>
    public static int ResolveInsertIndexBeforeMore(IReadOnlyList<string> languageNames)
    {
        for (int i = 0; i < languageNames.Count; i++)
        {
            if (IsMoreLanguage(languageNames[i]))
            {
                return i;
            }
        }

        return languageNames.Count;
    }

    /// <summary>
    /// FirstOrDefault returns a pair with null key and value when nothing matches, and this test
    /// treats that pair as not found.
    /// </summary>
    private static bool IsEmptyPair(KeyValuePair<string, string> pair)
    {
        return string.IsNullOrEmpty(pair.Key) && string.IsNullOrEmpty(pair.Value);
    }
}
