/*
 * Decides what a subtitle preview shows: which URL to load, whether the parsed content of the
 * playing subtitle can be reused, and whether text looks like SRT. A process-wide flag, set and
 * cleared atomically, lets only one preview error dialog open at a time.
 */
using System;
using System.Threading;

namespace ObroLio.Resources.Helper;

public static class SubtitlePreviewContentRules
{
    public static string ResolvePreviewUrl(string itemUrl, string orgUrl, bool previewOriginal)
    {
        var url = previewOriginal ? orgUrl : itemUrl;
        return string.IsNullOrWhiteSpace(url) ? null : url.Trim();
    }

    public static bool CanReusePlayingContent(int? playingSid, int previewSid, bool previewOriginal, bool hasParsedContent)
    {
        // Reuse needs a non-original preview of the same positive id that is playing, with its
        // content already parsed.
        if (previewOriginal || !hasParsedContent || previewSid <= 0 || !playingSid.HasValue)
            return false;

        return playingSid.Value == previewSid;
    }

    public static bool IsUsableSrtText(string text)
    {
        return !string.IsNullOrWhiteSpace(text) && text.Contains("-->", StringComparison.Ordinal);
    }

    public static bool ShouldReportPreviewFailure(bool isCanceled)
    {
        return !isCanceled;
    }

    private static int _previewErrorDialog;

    public static bool TryAcquirePreviewErrorDialog()
    {
        // Succeeds only for the caller that moves the flag from 0 to 1.
        return Interlocked.CompareExchange(ref _previewErrorDialog, 1, 0) == 0;
    }

    public static void ReleasePreviewErrorDialog()
    {
        Interlocked.Exchange(ref _previewErrorDialog, 0);
    }

    public static void ResetPreviewErrorDialogForTests()
    {
        Interlocked.Exchange(ref _previewErrorDialog, 0);
    }
}
