/*
 * Small rules for the subtitle overlay: the ARGB hex a color picker starts from, whether subtitle
 * text has any visible character, and whether the subtitle surface and control bar should show.
 * Colors are parsed into ARGB bytes and written back as uppercase #AARRGGBB.
 */
using System;

namespace ObroLio.Resources.Helper;

public static class SubtitleAppearanceRules
{
    public const string DefaultVisibleBackground = "#80000000";

    /// <summary>
    /// Unparseable input falls back to the semi-transparent default when visible alpha is forced,
    /// otherwise to opaque white. A fully transparent color is also replaced when forced, so
    /// "#00FF0000" becomes "#80000000".
    /// </summary>
    public static string ResolveColorPickerInitialHex(string colorHex, bool forceVisibleAlpha)
    {
        if (!TryParseArgb(colorHex, out var a, out var r, out var g, out var b))
            return forceVisibleAlpha ? DefaultVisibleBackground : "#FFFFFFFF";

        if (forceVisibleAlpha && a == 0)
            return DefaultVisibleBackground;

        return ToHex(a, r, g, b);
    }

    /// <summary>
    /// Accepts six or eight hex digits with an optional leading '#'. Six digits get alpha FF, so
    /// "#1A2B3C" gives a=255, r=26, g=43, b=60. When parsing fails, the outputs are left as opaque
    /// black.
    /// </summary>
    private static bool TryParseArgb(string colorHex, out byte a, out byte r, out byte g, out byte b)
    {
        a = 0xFF;
        r = 0;
        g = 0;
        b = 0;
        if (string.IsNullOrWhiteSpace(colorHex))
            return false;

        var hex = colorHex.Trim();
        if (hex.StartsWith("#", StringComparison.Ordinal))
            hex = hex[1..];
        if (hex.Length == 6)
            hex = "FF" + hex;
        if (hex.Length != 8 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value))
            return false;

        a = (byte)((value >> 24) & 0xFF);
        r = (byte)((value >> 16) & 0xFF);
        g = (byte)((value >> 8) & 0xFF);
        b = (byte)(value & 0xFF);
        return true;
    }

    public static bool HasVisibleSubtitleText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Subtitle line-break and hard-space escape sequences count as spaces, so text made only
        // of them is treated as empty.
        var normalized = text
            .Replace("\\N", " ", StringComparison.Ordinal)
            .Replace("\\n", " ", StringComparison.Ordinal)
            .Replace("\\h", " ", StringComparison.Ordinal);
        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];
            if (char.IsWhiteSpace(c) || char.IsControl(c) || IsInvisibleSubtitleChar(c))
                continue;

            return true;
        }

        return false;
    }

    public static bool ShouldShowSubtitleSurface(string text, bool isPositioning)
    {
        return isPositioning || HasVisibleSubtitleText(text);
    }

    public static bool ShouldRestoreSubtitleControlBar(bool hasParsedContent)
    {
        return hasParsedContent;
    }

    /// <summary>
    /// Zero-width characters and direction marks render nothing, so they do not count as visible.
    /// </summary>
    private static bool IsInvisibleSubtitleChar(char c)
    {
        return c is '\u200B' or '\u200C' or '\u200D' or '\u200E' or '\u200F' or '\u2060' or '\uFEFF' or '\u180E';
    }

    private static string ToHex(byte a, byte r, byte g, byte b)
    {
        return $"#{a:X2}{r:X2}{g:X2}{b:X2}";
    }
}
