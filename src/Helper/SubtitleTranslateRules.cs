/*
 * Rules around subtitle translation. An atomic process-wide flag allows one active translation at
 * a time. Other rules decide when picking a language or opening a subtitle should start a
 * translation, and choose the source id, source language and initial target language. A subtitle
 * counts as already translated when it carries a source URL or a source language, and its source
 * fields then point back to the original.
 */
using System;
using System.Threading;

namespace ObroLio.Resources.Helper;

public static class SubtitleTranslateRules
{
    public static bool CanStartTranslate(bool isTranslating)
    {
        return !isTranslating;
    }

    public static bool CanShowTranslateError(bool isShowingError)
    {
        return !isShowingError;
    }

    /// <summary>
    /// 0 while idle and 1 while a translation runs. TryBeginTranslate claims it, and EndTranslate
    /// or ResetTranslateSession clears it.
    /// </summary>
    private static int _activeTranslate;

    public static bool TryBeginTranslate()
    {
        return Interlocked.CompareExchange(ref _activeTranslate, 1, 0) == 0;
    }

    public static void EndTranslate()
    {
        Interlocked.Exchange(ref _activeTranslate, 0);
    }

    public static void ResetTranslateSession()
    {
        Interlocked.Exchange(ref _activeTranslate, 0);
    }

    public static bool ShouldTranslateOnLanguagePicked(bool isSelecting, string currentTo, string selectedKey)
    {
        // Starts a translation only while a language is being picked and the pick is non-blank and
        // differs from the current target, compared case-sensitively.
        if (!isSelecting || string.IsNullOrWhiteSpace(selectedKey))
            return false;
        return !string.Equals(selectedKey, currentTo, StringComparison.Ordinal);
    }

    /// <summary>
    /// 判断字幕是否为翻译后的结果（同一源字幕的衍生版本）。
    /// 播放器记忆的翻译字幕没有 AddItemType 标记，需通过这两个服务器字段识别。
    /// </summary>
    public static bool IsTranslatedSubtitle(string orgUrl, string orgLanguage = null)
    {
        return !string.IsNullOrWhiteSpace(orgUrl) || !string.IsNullOrWhiteSpace(orgLanguage);
    }

    /// <summary>
    /// 解析翻译源 SID：翻译后字幕入参始终以原始字幕 SID 为源。
    /// </summary>
    public static int ResolveSourceSid(int itemSid, int orgSid, bool alreadyTranslated)
    {
        // A translated subtitle without a positive source id gives 0 rather than its own id.
        if (alreadyTranslated)
            return orgSid > 0 ? orgSid : 0;
        return itemSid;
    }

    /// <summary>
    /// 解析翻译源语言。翻译字幕的 sublang 表示目标语言，
    /// 此时需用 orglanguagecode 作为真正的源语言。
    /// </summary>
    public static string ResolveSourceLang(string itemLang, string orgLang, bool alreadyTranslated)
    {
        // A blank source language on a translated subtitle falls back to the item's own language.
        if (alreadyTranslated && !string.IsNullOrWhiteSpace(orgLang))
            return orgLang;
        return itemLang;
    }

    public static string ResolveInitialTargetLanguage(bool alreadyTranslated, string currentLanguage, string preferredLanguage)
    {
        if (alreadyTranslated && !string.IsNullOrWhiteSpace(currentLanguage))
            return currentLanguage;
        return preferredLanguage;
    }

    /// <summary>
    /// SID 0 表示客户端自带的本地字幕样式（无云端翻译能力），调用翻译接口必定失败。
    /// 已经是翻译后的字幕（存在源字幕引用）无需再自动翻译一遍。
    /// </summary>
    public static bool ShouldAutoTranslateOnOpen(
        string sourceLanguage,
        string targetLanguage,
        int sid = 1,
        bool alreadyTranslated = false)
    {
        // Checks run in order. Source "en", target "EN", sid 5 gives false because the languages
        // match ignoring case. A source of "Offline" never translates.
        if (alreadyTranslated)
            return false;
        if (sid <= 0)
            return false;
        if (string.IsNullOrWhiteSpace(sourceLanguage) || string.IsNullOrWhiteSpace(targetLanguage))
            return false;
        if (string.Equals(sourceLanguage, "Offline", StringComparison.OrdinalIgnoreCase))
            return false;
        return !string.Equals(sourceLanguage, targetLanguage, StringComparison.OrdinalIgnoreCase);
    }

    public static string ResolveErrorMessage(string apiMessage, string fallback)
    {
        if (string.IsNullOrWhiteSpace(apiMessage))
            return fallback;
        var trimmed = apiMessage.Trim();
        // API messages containing "Faild" in any case are replaced by the fallback. Other messages
        // are returned trimmed.
        if (trimmed.Contains("Faild", StringComparison.OrdinalIgnoreCase))
            return fallback;
        return trimmed;
    }
}
