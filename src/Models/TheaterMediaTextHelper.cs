/*
 * Turns raw media fields into display strings for theater cards and detail pages: progress
 * percentages, ratings, durations, file sizes, actor initials, release dates and relative
 * last-played text. BuildDurationText chooses between stored resume progress and the media
 * runtime, then hands the seconds to FormatDurationSeconds. Both date entry points send parsed
 * strings and Unix seconds through one private formatter that switches on the current UI language.
 * FormatRelativeTime takes its phrases from Lang resources.
 */
using System;
using System.Globalization;
using ObroLio.Resources.Langs;

namespace ObroLio.Resources.Models;

internal static class TheaterMediaTextHelper
{
    public static int FormatPlayProgressPercent(int seconds, int runtime)
    {
        // A zero or negative input returns 0 before the division, so a zero runtime never divides.
        // For example, 1800 of 5400 seconds gives 33.33, which rounds to 33. No upper clamp is
        // applied, so seconds past the runtime give more than 100.
        if (runtime <= 0 || seconds <= 0)
        {
            return 0;
        }

        // Math.Round uses banker's rounding by default, so a midpoint such as 12.5 becomes 12.
        return (int)Math.Round(seconds * 100.0 / runtime);
    }

    /// <summary>
    /// Takes a fraction, so 0.456 becomes 46. Values above 1 are not clamped.
    /// </summary>
    public static int FormatPlayProgressPercent(double progress)
    {
        if (progress <= 0)
        {
            return 0;
        }

        return (int)Math.Round(progress * 100);
    }

    public static string FormatRating(string rating)
    {
        if (string.IsNullOrWhiteSpace(rating))
        {
            return "-.-";
        }

        var normalized = rating.Trim();
        // Literal zero strings get the placeholder without parsing.
        if (normalized == "0" || normalized == "0.0")
        {
            return "-.-";
        }

        // Any other text that parses to a non-positive number, such as "-1" or "0.00", also shows
        // the placeholder. Unparseable text is returned trimmed and unchanged.
        if (double.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) && value <= 0)
        {
            return "-.-";
        }

        return normalized;
    }

    public static string BuildDurationText(TheaterMediaModel media, TheaterCardLayout layout)
    {
        if (media == null)
        {
            return string.Empty;
        }

        // Only the RecentPlay layout consults stored progress. Every other layout shows a duration
        // for movies alone.
        if (layout == TheaterCardLayout.RecentPlay)
        {
            var progress = media.movie_progress;
            if (progress != null)
            {
                // A finished item (over == 1) shows no duration at all.
                if (progress.over == 1)
                {
                    return string.Empty;
                }

                // Progress runtime is already in seconds, while media.runtime is multiplied by 60
                // as minutes. For example, a media runtime of 95 gives 5700 seconds, which
                // displays as "1:35:00".
                var resumeRuntime = progress.runtime > 0 ? progress.runtime : media.runtime * 60;
                if (resumeRuntime <= 0)
                {
                    return string.Empty;
                }

                var durationText = FormatDurationSeconds(resumeRuntime);
                // The percent prefix needs both a real progress runtime and watched seconds. A
                // ProgressPercent of 40 with 6000 seconds yields "40%/1:40:00".
                if (progress.runtime > 0 && progress.seconds > 0)
                {
                    var percent = progress.ProgressPercent;
                    if (percent > 0)
                    {
                        return $"{percent}%/{durationText}";
                    }
                }

                return durationText;
            }

            if (media.runtime > 0)
            {
                return FormatDurationSeconds(media.runtime * 60);
            }

            return string.Empty;
        }

        if (media.IsMovie && media.runtime > 0)
        {
            return FormatDurationSeconds(media.runtime * 60);
        }

        return string.Empty;
    }

    public static string FormatDurationSeconds(int totalSeconds)
    {
        if (totalSeconds <= 0)
        {
            return string.Empty;
        }

        // TotalHours is used, so hours do not wrap at a day: 90000 seconds gives "25:00:00". Under
        // an hour the output has no hour part, so 125 seconds gives "2:05".
        var ts = TimeSpan.FromSeconds(totalSeconds);
        if (ts.TotalHours >= 1)
        {
            return $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}";
        }

        return $"{ts.Minutes}:{ts.Seconds:D2}";
    }

    public static string FormatFileSize(long bytes)
    {
        if (bytes <= 0)
        {
            return string.Empty;
        }

        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unitIndex = 0;
        // Divides by 1024 until the value drops below 1024 or the TB unit is reached. Sizes beyond
        // that stay expressed in TB. For example, 1536 bytes gives 1.5 KB.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // Plain bytes show no decimals, such as "500 B". Larger units show up to two decimals with
        // trailing zeros dropped.
        return unitIndex == 0 ? $"{value:0} {units[unitIndex]}" : $"{value:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// 演职人员头像首字母（最多两个字符）。
    /// </summary>
    public static string FormatActorInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        // Names made only of separators, such as "--", produce no parts and return empty.
        var parts = name.Split(new[] { ' ', '\t', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return string.Empty;
        }

        if (parts.Length == 1)
        {
            var word = parts[0];
            if (word.Length <= 2)
            {
                return word.ToUpperInvariant();
            }

            // A single long word uses its first two characters, so "abc" gives "AB". With several
            // words, the first letter of the first two words is used, so "x_y" gives "XY".
            return $"{char.ToUpperInvariant(word[0])}{char.ToUpperInvariant(word[1])}";
        }

        return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
    }

    /// <summary>
    /// 详情页上映时间短格式（release_date 或 release_time 秒）。
    /// </summary>
    public static string FormatShortDate(string value, int fallbackUnixTime = 0)
    {
        // DateTime.TryParse here uses the current culture. The string wins over the Unix fallback,
        // the reverse of the priority in FormatEpisodeReleaseDate.
        if (!string.IsNullOrWhiteSpace(value) && DateTime.TryParse(value, out var parsed))
        {
            return FormatEpisodeReleaseDate(parsed);
        }

        if (fallbackUnixTime > 0)
        {
            // Unix seconds are converted to the machine's local time before formatting.
            var dateTime = DateTimeOffset.FromUnixTimeSeconds(fallbackUnixTime).LocalDateTime;
            return FormatEpisodeReleaseDate(dateTime);
        }

        return string.Empty;
    }

    /// <summary>
    /// 剧集详情页「上映时间」格式：英文 Sep 25, 2025；中文 2025-09-25。
    /// 优先使用 release_time，缺失时回退 release_date。
    /// </summary>
    public static string FormatEpisodeReleaseDate(string releaseDate, int releaseTime = 0)
    {
        if (releaseTime > 0)
        {
            return FormatEpisodeReleaseDate(DateTimeOffset.FromUnixTimeSeconds(releaseTime).LocalDateTime);
        }

        if (!string.IsNullOrWhiteSpace(releaseDate) &&
            DateTime.TryParse(releaseDate, out var parsed))
        {
            return FormatEpisodeReleaseDate(parsed);
        }

        return string.Empty;
    }

    private static string FormatEpisodeReleaseDate(DateTime dateTime)
    {
        // Chinese UI languages get a numeric year-month-day form. All others get an abbreviated
        // month name from CurrentUICulture, so non-English cultures show their own month
        // abbreviations.
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (string.Equals(language, "zh", StringComparison.OrdinalIgnoreCase))
        {
            return dateTime.ToString("yyyy-MM-dd", CultureInfo.CurrentUICulture);
        }

        return dateTime.ToString("MMM dd, yyyy", CultureInfo.CurrentUICulture);
    }

    /// <summary>
    /// Last played relative text (recent play UI), localized via Lang.
    /// </summary>
    public static string FormatRelativeTime(int unixSeconds)
    {
        if (unixSeconds <= 0)
        {
            return string.Empty;
        }

        // Buckets use 365-day years, 30-day months and whole days. For example, 400 days gives the
        // singular year text, 800 days gives years with 2, and 61 days gives months with 2. A
        // future timestamp makes diff negative and falls through to the today text.
        var diff = DateTimeOffset.Now - DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        if (diff.TotalDays >= 365)
        {
            var years = (int)(diff.TotalDays / 365);
            if (years > 1)
            {
                return string.Format(Lang.TheaterDetailRelativeYears, years);
            }

            return Lang.TheaterDetailRelativeYear;
        }

        if (diff.TotalDays >= 30)
        {
            var months = Math.Max(1, (int)(diff.TotalDays / 30));
            if (months > 1)
            {
                return string.Format(Lang.TheaterDetailRelativeMonths, months);
            }

            return Lang.TheaterDetailRelativeMonth;
        }

        if (diff.TotalDays >= 1)
        {
            var days = Math.Max(1, (int)diff.TotalDays);
            if (days > 1)
            {
                return string.Format(Lang.TheaterDetailRelativeDays, days);
            }

            return Lang.TheaterDetailRelativeDay;
        }

        return Lang.TheaterDetailRelativeToday;
    }
}
