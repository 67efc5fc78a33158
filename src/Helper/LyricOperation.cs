/*
 * Turns newline-separated LRC text into timed lyric lines. Each line is split into its bracketed
 * time tag and the text after it, and lines whose tag does not parse are skipped. Returns null,
 * not an empty list, when no line parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.Helper;

public class LyricOperation
{

    #region 解析歌词
    public static List<LrcModel>? ParseLrcLine(string line)
    {
        var lrcModels = new List<LrcModel>();
        foreach (var item in line.Split('\n').ToList())
        {
            try
            {
                // The capture takes the text after the last ']' and keeps it in the result, so
                // "[01:02.50]Hi" gives res[0] "[01:02.50]" and res[1] "Hi". A bare tag gives one
                // element and empty text.
                var res = Regex.Split(item, @"([^\]]+$)");
                var lrcModel = new LrcModel()
                {
                    BeginTime = TimeSpan.ParseExact(res[0].Replace("[", "").Replace("]", ""), new[] { @"mm\:ss\.ff" }, System.Globalization.CultureInfo.InvariantCulture),
                    Sub = res.Length > 1 ? res[1] : string.Empty
                };
                lrcModels.Add(lrcModel);
            }
            catch
            {
                continue;
            }

        }
        if (!lrcModels.Any())
            return null;
        return lrcModels;
    }

    #endregion
}
