/*
 * Matches entries in a quality menu against the quality a download chose, so the menu can show the
 * right item as selected. FindMatchingListItemForDownload tries a series of fallbacks in order: a
 * full match against the stored quality snapshot, then the snapshot's sort value, then the quality
 * label, then the playback tier. Matches is the core test. It first requires that both sides agree
 * on the original-quality flag and on tier. It then accepts on the same existing file, the same
 * m3u8 URL, or the same non-Auto qly. ApplySelection uses the same test to set IsSelected across a
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.Helper;

/// <summary>
/// 匹配下载项与清晰度菜单项；比较清晰度名时忽略末尾「+」与大小写差异。
/// </summary>
internal static class DownloadQualityMatcher
{
    private static bool IsOriginal(QualityItemModel item) => HlsDownloadHelper.IsOrgChoice(item);

    /// <summary>
    /// Blank or null input on either side never matches. Otherwise labels match after normalizing,
    /// so " 1080P+ " equals "1080p".
    /// </summary>
    internal static bool QualityLabelsEquivalent(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;

        return NormalizeQualityLabel(left).Equals(NormalizeQualityLabel(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trimming both before and after handles a gap before the plus, e.g. "720p +" becomes "720p ",
    /// then "720p".
    /// </summary>
    private static string NormalizeQualityLabel(string quality) => quality.Trim().TrimEnd('+').Trim();

    /// <summary>
    /// 恢复清晰度菜单中的当前选中项：优先按画质快照匹配，其次按 sort，否则按清晰度名与清晰度档位匹配。
    /// </summary>
    public static QualityItemModel? FindMatchingListItemForDownload(IEnumerable<QualityItemModel> list, DownloadModel download)
    {
        if (list == null)
            return null;

        var snap = download.QualitySnapshot;
        if (snap != null)
        {
            // The download file path is passed through so that an item pointing at the same file
            // on disk can match.
            var matched = FindMatchingListItem(list, snap, download.PathFileInfo);
            if (matched != null)
                return matched;

            // A sort value of zero or below is treated as unset and skipped.
            if (snap.sort > 0)
            {
                matched = list.FirstOrDefault(item => item.sort == snap.sort);
                if (matched != null)
                    return matched;
            }
        }

        var selectedQuality = !string.IsNullOrWhiteSpace(download.SelectedQuality)
            ? download.SelectedQuality
            : snap?.quality;

        if (string.IsNullOrWhiteSpace(selectedQuality))
            return null;

        // With no snapshot, any download that is not m3u8 is assumed to be original quality.
        var targetIsOrg = snap != null ? IsOriginal(snap) : !download.IsM3u8Download;
        var byLabel = list.FirstOrDefault(item =>
            IsOriginal(item) == targetIsOrg
            && QualityLabelsEquivalent(item.quality, selectedQuality));

        if (byLabel != null)
            return byLabel;

        // The label is wrapped in a temporary item only to reuse its tier parsing; Auto is too
        // vague to pick an item by.
        var tier = new QualityItemModel { quality = selectedQuality }.PlaybackQualityTier;
        if (tier == VideoQualityEnum.Auto)
            return null;

        // The tier fallback only applies to non-original targets; for an original target this
        // always yields null.
        return list.FirstOrDefault(item =>
            !IsOriginal(item)
            && !targetIsOrg
            && item.PlaybackQualityTier == tier);
    }

    /// <summary>
    /// 判断菜单项是否对应下载时选中的清晰度。
    /// </summary>
    public static bool Matches(QualityItemModel qualityItem, QualityItemModel downloadQuality, string? downloadFilePath = null)
    {
        if (downloadQuality == null || qualityItem == null)
            return false;

        // These two gates must pass before any of the identity checks below are tried.
        if (IsOriginal(qualityItem) != IsOriginal(downloadQuality))
            return false;

        if (qualityItem.PlaybackQualityTier != downloadQuality.PlaybackQualityTier)
            return false;

        // Both paths must exist on disk and be equal ignoring case; a missing file falls through
        // to the URL check.
        if (!string.IsNullOrWhiteSpace(qualityItem.download_url)
            && !string.IsNullOrWhiteSpace(downloadFilePath)
            && File.Exists(qualityItem.download_url)
            && File.Exists(downloadFilePath)
            && qualityItem.download_url.Equals(downloadFilePath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(qualityItem.m3u8_url)
            && !string.IsNullOrWhiteSpace(downloadQuality.m3u8_url)
            && qualityItem.m3u8_url == downloadQuality.m3u8_url)
        {
            return true;
        }

        // A shared Auto qly is too vague, so it never matches here.
        if (qualityItem.qly == downloadQuality.qly && qualityItem.qly != VideoQualityEnum.Auto)
        {
            if (!IsOriginal(qualityItem)
                && !string.IsNullOrWhiteSpace(qualityItem.file_name)
                && !string.IsNullOrWhiteSpace(downloadQuality.file_name)
                && !qualityItem.file_name.Equals(downloadQuality.file_name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return MatchesNonOrgQualityLabel(qualityItem, downloadQuality);
        }

        return false;
    }

    private static bool MatchesNonOrgQualityLabel(QualityItemModel qualityItem, QualityItemModel downloadQuality)
    {
        if (IsOriginal(qualityItem))
            return true;

        // A missing label on either side is not treated as a conflict.
        if (string.IsNullOrWhiteSpace(qualityItem.quality) || string.IsNullOrWhiteSpace(downloadQuality.quality))
            return true;

        return QualityLabelsEquivalent(qualityItem.quality, downloadQuality.quality);
    }

    public static QualityItemModel? FindMatchingListItem(
        IEnumerable<QualityItemModel> list,
        QualityItemModel reference,
        string? downloadFilePath = null)
    {
        if (list == null || reference == null)
            return null;

        // When several items match, the first one in list order wins.
        return list.FirstOrDefault(item => Matches(item, reference, downloadFilePath));
    }

    public static void ApplySelection(IEnumerable<QualityItemModel> list, QualityItemModel reference)
    {
        if (list == null)
            return;

        var match = FindMatchingListItem(list, reference);
        // Every other item is cleared, so when nothing matches, no item stays selected.
        foreach (var item in list)
            item.IsSelected = match != null && ReferenceEquals(item, match);
    }
}
