/*
 * Reads SRT text from a URL or a local file and parses it into timed cues. Parsing first
 * normalizes the BOM, escaped and mixed line endings, and runs of blank lines. It then matches
 * each cue with one regex and parses its times leniently. Italic, bold and underline tags are
 * turned into font settings before all tags are stripped and entities decoded. A cue that fails
 * any step is dropped instead of failing the whole parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.Helper;

public class SubtitleOperation
{
    /// <summary>
    /// Matches any opening or closing tag that starts with a letter, including attributes, as in
    /// "&lt;font color=red&gt;".
    /// </summary>
    private static readonly Regex HtmlTagRegex = new(@"</?\s*[a-zA-Z][^>]*>", RegexOptions.Compiled);
    /// <summary>
    /// Expects LF-only text: an index line, start and end times around "--&gt;", then text up to a
    /// blank line or the end of input.
    /// </summary>
    private static readonly Regex CueRegex = new(
        @"(?<order>\d+)\n(?<start>[\d:,.]+)\s+-{2}>\s+(?<end>[\d:,.]+)\n(?<text>[\s\S]*?(?=\n{2,}|$))",
        RegexOptions.Compiled);

    #region 解析字幕
    /// <summary>
    /// 解析SRT文件
    /// </summary>
    /// <param name="line"></param>
    /// <returns></returns>
    public static List<SrtModel> ParseSrtLine(string line)
    {
        var result = new List<SrtModel>();
        // Null or whitespace input gives an empty list, not null.
        if (string.IsNullOrWhiteSpace(line))
            return result;

        var normalized = NormalizeSrtPayload(line);

        foreach (Match math in CueRegex.Matches(normalized))
        {
            try
            {
                // A cue whose start or end time cannot be read is skipped.
                if (!TryParseSrtTime(math.Groups["start"].Value, out var beginTime))
                    continue;
                if (!TryParseSrtTime(math.Groups["end"].Value, out var endTime))
                    continue;
                var srtModel = new SrtModel
                {
                    Order = int.Parse(math.Groups["order"].Value, CultureInfo.InvariantCulture),
                    BeginTime = beginTime,
                    EndTime = endTime,
                    Sub = math.Groups["text"].Value
                };
                ApplySubtitleMarkup(srtModel);
                result.Add(srtModel);
            }
            catch
            {
            }
        }

        return result;
    }

    private static void ApplySubtitleMarkup(SrtModel srtModel)
    {
        var text = srtModel.Sub;
        if (string.IsNullOrEmpty(text))
            return;

        // Tags are detected before stripping, so one italic tag anywhere in a cue makes the whole
        // cue italic.
        if (Regex.IsMatch(text, @"</?\s*i\s*>", RegexOptions.IgnoreCase))
            srtModel.FontStyle = FontStyles.Italic;
        if (Regex.IsMatch(text, @"</?\s*b\s*>", RegexOptions.IgnoreCase))
            srtModel.FontWeight = FontWeights.SemiBold;
        if (Regex.IsMatch(text, @"</?\s*u\s*>", RegexOptions.IgnoreCase))
            srtModel.TextDecorations = TextDecorations.Underline;

        text = HtmlTagRegex.Replace(text, string.Empty);
        // Decodes entities after tag removal, so an encoded "&lt;i&gt;" stays as visible text.
        text = WebUtility.HtmlDecode(text);
        srtModel.Sub = text.Trim();
    }


    /// <summary>
    /// 解析SRT字幕文件
    /// </summary>
    /// <param name="line"></param>
    /// <returns></returns>
    public static List<string> ParseSrtRegular(string line)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(line))
                return new List<string>();
            // Unlike ParseSrtLine, this works on the raw text, accepts CRLF, and returns each
            // whole cue block unparsed, as matched.
            var matches = (from Match math in Regex.Matches(line,
                @"(?<Order>\d+)\r?\n(?<StartTime>[\d:,.]+)\s+-{2}>\s+(?<EndTime>[\d:,.]+)\r?\n(?<Sub>[\s\S]+?(?=\r?\n\r?\n|$))")
                    select math.Value).ToList();
            return matches;
        }
        catch
        {
            return new List<string>();
        }
    }

    private static string NormalizeSrtPayload(string line)
    {
        var normalized = line.TrimStart('\uFEFF');

        // Literal backslash-n sequences become newlines only when the text has no real newline at
        // all.
        if (!normalized.Contains('\n') &&
            normalized.Contains("\\n", StringComparison.Ordinal))
        {
            normalized = normalized
                .Replace("\\r\\n", "\n", StringComparison.Ordinal)
                .Replace("\\n", "\n", StringComparison.Ordinal)
                .Replace("\\r", "\n", StringComparison.Ordinal);
        }

        // Order matters: "\n\r\n" is handled first so the blank line stays two LFs, then CRLF and
        // lone CR become LF.
        normalized = normalized
            .Replace("\n\r\n", "\n\n")
            .Replace("\r\n", "\n")
            .Replace('\r', '\n');

        // Collapses runs of three or more newlines to two, so cues are separated by exactly one
        // blank line.
        while (normalized.Contains("\n\n\n", StringComparison.Ordinal))
            normalized = normalized.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);

        return normalized;
    }

    private static bool TryParseSrtTime(string value, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Accepts '.' or ',' before the fraction and an optional hours field. "01:02:03.5" gives 1
        // h 2 min 3 s 500 ms, and "02:03,04567" gives 2 min 3 s 45 ms.
        var cleaned = value.Trim().Replace('.', ',');
        var parts = cleaned.Split(':');
        if (parts.Length < 2)
            return false;

        try
        {
            var hours = 0;
            int minutes;
            string secondsPart;
            // With more than three fields, the fields after the third are ignored.
            if (parts.Length >= 3)
            {
                hours = int.Parse(parts[0], CultureInfo.InvariantCulture);
                minutes = int.Parse(parts[1], CultureInfo.InvariantCulture);
                secondsPart = parts[2];
            }
            else
            {
                minutes = int.Parse(parts[0], CultureInfo.InvariantCulture);
                secondsPart = parts[1];
            }

            var secondsFields = secondsPart.Split(',');
            var seconds = int.Parse(secondsFields[0], CultureInfo.InvariantCulture);
            var milliseconds = 0;
            if (secondsFields.Length > 1 && secondsFields[1].Length > 0)
            {
                var fraction = secondsFields[1];
                milliseconds = fraction.Length >= 3
                    ? int.Parse(fraction[..3], CultureInfo.InvariantCulture)
                    : int.Parse(fraction.PadRight(3, '0'), CultureInfo.InvariantCulture);
            }

            // Out-of-range parts such as 75 minutes are carried into larger units by TimeSpan, not
            // rejected.
            time = new TimeSpan(0, hours, minutes, seconds, milliseconds);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 读取在线SRT文件
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public static string ReadOnlineSrtFile(string url)
    {
        try
        {
            // Any failure, from a bad URL to a network or read error, gives an empty string.
            var myRequest = WebRequest.Create(new Uri(url));
            var myResponse = myRequest.GetResponse();
            var responsestream = myResponse.GetResponseStream();
            var streamReader = new StreamReader(responsestream!, System.Text.Encoding.UTF8);
            var s = streamReader.ReadToEnd();
            return s;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 读取本地SRT文件
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public static string ReadLocalSrtFile(string url)
    {
        try
        {
            // File.ReadAllText honors a byte-order mark and otherwise reads UTF-8. Any failure
            // gives an empty string.
            var s = File.ReadAllText(url);
            return s;
        }
        catch
        {
            return string.Empty;
        }
    }

    #endregion
}
