/*
 * Holds details of a subtitle file: its source model, title, language and path, all set only at
 * initialization.
 */
using ObroLio.Resources.Models;

namespace ObroLio.Resources.Helper;

/// <summary>
/// 字幕文件信息。
/// </summary>
public sealed class DownloadSubtitleFileItem
{
    public SubtitleItemModel? Source { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Language { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;
}
