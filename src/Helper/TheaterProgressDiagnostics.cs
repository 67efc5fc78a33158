/*
 * Holds logging hooks for saving and resuming watch progress. Each public method carries
 * Conditional("DEBUG"), so in builds without that symbol the compiler drops both the calls and the
 * evaluation of their arguments.
 */
using System.Diagnostics;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json;

namespace ObroLio.Resources.Helper;

/// <summary>观影记录续播链路诊断（仅 Debug）。</summary>
internal static class TheaterProgressDiagnostics
{
    [Conditional("DEBUG")]
    public static void LogHomeItemPlay(TheaterSectionType? sectionType, TheaterMediaModel? media)
    {
        // A null media returns before its progress is read.
        if (media == null) return;
        _ = media.movie_progress;
    }

    [Conditional("DEBUG")]
    public static void LogApplyMediaPlay(FileInfoModel? fileInfo)
    {
    }

    [Conditional("DEBUG")]
    public static void LogApplyTheaterProgress(FileInfoModel fileInfo, TheaterPlayProgressModel? theaterProgress, TheaterMediaModel? media)
    {
    }

    [Conditional("DEBUG")]
    public static void LogSaveProgress(FileInfoModel? fileInfo, int fid, int runtime, int seconds,
        int shareFid, int fromUid, string imdbId, string movieResult, string theaterResult)
    {
        _ = TryReadApiCode(movieResult);
        _ = TryReadApiCode(theaterResult);
    }

    [Conditional("DEBUG")]
    public static void LogContinuePlaySkipped(TheaterMediaModel? media, string reason)
    {
        if (media == null) return;
        _ = media.movie_progress;
    }

    [Conditional("DEBUG")]
    public static void LogSaveSkipped(FileInfoModel? fileInfo, string reason)
    {
    }

    /// <summary>
    /// Returns the response's code. It returns -1 when the text is blank, fails to deserialize as
    /// CodeMsgModel, or deserializes to null. The bare catch keeps any parse error from escaping a
    /// logging call.
    /// </summary>
    private static int TryReadApiCode(string response)
    {
        if (string.IsNullOrWhiteSpace(response)) return -1;
        try
        {
            return JsonConvert.DeserializeObject<CodeMsgModel>(response)?.code ?? -1;
        }
        catch
        {
            return -1;
        }
    }
}
