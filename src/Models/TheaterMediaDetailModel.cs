/*
 * Aggregates everything a theater media detail view shows: the media, its files, actors, related
 * media, trailers, and the last played file; collections are created once and never replaced.
 */
using System.Collections.ObjectModel;

namespace ObroLio.Resources.Models;

/// <summary>
/// 影视详情聚合数据
/// </summary>
public class TheaterMediaDetailModel
{
    public TheaterMediaModel? Media { get; set; }
    public ObservableCollection<FileInfoModel> Files { get; } = new();
    public ObservableCollection<TheaterDetailActorItem> Actors { get; } = new();
    public ObservableCollection<TheaterMediaModel> RelatedMedia { get; } = new();
    public ObservableCollection<TheaterTrailerModel> Trailers { get; } = new();
    public FileInfoModel? LastPlayFile { get; set; }
}
