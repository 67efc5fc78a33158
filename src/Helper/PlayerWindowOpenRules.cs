/*
 * Chooses how to open a player window given the windows already present: visible windows of the
 * three player types are either reused or closed, and every other window is left alone. Decide
 * returns the kind, the reuse index (-1 when opening new) and the indexes to close.
 */
using System.Collections.Generic;

namespace ObroLio.Resources.Helper;

internal readonly record struct PlayerWindowCandidate(string TypeName, bool IsVisible, bool IsLoaded);

internal enum PlayerWindowOpenKind
{
    ReuseExisting,
    OpenNew,
}

internal readonly record struct PlayerWindowOpenDecision(PlayerWindowOpenKind Kind, int ReuseIndex, IReadOnlyList<int> CloseIndexes);

/// <summary>
/// 打开播放窗口时的复用/关闭裁决。
/// </summary>
internal static class PlayerWindowOpenRules
{
    public const string Vlc = "PlayerVlcWindow";
    public const string FFmpeg = "PlayerFFmpegWindow";
    public const string Mpv = "PlayerMpvWindow";

    public static bool IsPlayerWindowType(string typeName)
    {
        // Ordinal comparison against the three names; any other name, including a different
        // casing, is not a player window.
        return typeName == Vlc || typeName == FFmpeg || typeName == Mpv;
    }

    public static bool ShouldCreatePlayerView(bool hasExistingContent)
    {
        return !hasExistingContent;
    }

    /// <summary>
    /// 第一个可见且类型相同的播放窗口被复用，其余可见播放窗口均需关闭。
    /// </summary>
    public static PlayerWindowOpenDecision Decide(string requestedTypeName, IReadOnlyList<PlayerWindowCandidate> windows)
    {
        int reuseIndex = -1;
        var closeIndexes = new List<int>();
        for (int i = 0; i < windows.Count; i++)
        {
            PlayerWindowCandidate window = windows[i];
            if (!window.IsVisible || !IsPlayerWindowType(window.TypeName))
                continue;

            // Example: requesting Mpv over [visible Vlc, visible Mpv, hidden Mpv, visible Mpv]
            // reuses index 1 and closes 0 and 3, skipping the hidden one.
            if (string.Equals(window.TypeName, requestedTypeName, StringComparison.Ordinal) && reuseIndex < 0)
                reuseIndex = i;
            else
                closeIndexes.Add(i);
        }

        var kind = reuseIndex >= 0 ? PlayerWindowOpenKind.ReuseExisting : PlayerWindowOpenKind.OpenNew;
        return new PlayerWindowOpenDecision(kind, reuseIndex, closeIndexes);
    }
}
