/*
 * Presents one episode item for a season list, deriving its title, season, rating, IMDb link,
 * poster, air date, duration and watch progress from the source item and its attached files.
 * PlayFile picks the most recently played video file. The poster, duration, progress and
 * completion fall back to that file when the episode itself lacks data. Each property is
 * recomputed from Source on every read, and PlayFile re-sorts the file list each time it is used.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Prism.Mvvm;
using ObroLio.Resources.Helper;

namespace ObroLio.Resources.Models {
    public class TheaterEpisodeDisplayModel : BindableBase {
        public TheaterEpisodeDisplayModel(Episode_listItem source, int fallbackSeason) {
            Source = source;
            FallbackSeason = fallbackSeason;
        }

        public Episode_listItem Source { get; }

        public int FallbackSeason { get; }

        public int Episode => Source.episode;

        public string Title => Source.title ?? string.Empty;

        public string Description => Source.description ?? string.Empty;

        /// <summary>
        /// A titled episode reads like "3. Pilot"; without a title it becomes "E3".
        /// </summary>
        public string TitleText => !string.IsNullOrWhiteSpace(Title) ? $"{Episode}. {Title}" : $"E{Episode}";

        /// <summary>
        /// The episode item's own season comes first; the season or year it was requested under
        /// stands in only when the item gives none.
        /// </summary>
        public int Season => Source.season > 0 ? Source.season : FallbackSeason;

        public string RatingText => TheaterMediaTextHelper.FormatRating(Source.rating);

        public string EpisodeImdbUrl {
            get {
                var imdbId = Source.imdb_id?.Trim() ?? string.Empty;
                return !string.IsNullOrWhiteSpace(imdbId) ? $"https://www.imdb.com/title/{imdbId}" : string.Empty;
            }
        }

        /// <summary>
        /// Wraps each non-null video file in a new display model. The query is lazy, so file_list
        /// is read again each time the result is enumerated.
        /// </summary>
        public IEnumerable<TheaterBoundFileDisplayModel> GetBoundFiles() {
            var files = Source.file_list;
            if (files is null || files.Count == 0) {
                return Array.Empty<TheaterBoundFileDisplayModel>();
            }

            return files
                .Where(file => file is not null && file.Extension == FileExtension.Video)
                .Select(file => new TheaterBoundFileDisplayModel { File = file });
        }

        /// <summary>
        /// An absolute http poster is used first. Otherwise the play file's thumbnails are used,
        /// and only when there is no video file does it fall back to poster_small and then poster.
        /// </summary>
        public string PosterUrl {
            get {
                var raw = Source.poster?.Trim() ?? string.Empty;
                if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                    return TheaterImageUrlHelper.Resolve(Source.poster, Source.poster_small);
                }

                var playFile = PlayFile;
                if (playFile != null) {
                    return TheaterImageUrlHelper.Resolve(playFile.ThumbOnline, playFile.thumb_big, playFile.thumb, playFile.thumb_small);
                }

                return TheaterImageUrlHelper.Resolve(Source.poster_small, Source.poster);
            }
        }

        public string DefaultPosterSource => "/Resources/Images/Theater/Detail/ImdbDetailTvIcon.png";

        public string AirDateText => TheaterMediaTextHelper.FormatEpisodeReleaseDate(Source.release_date, Source.release_time);

        public string DurationText {
            get {
                var seconds = PlayFile?.video_progress?.runtime ?? Source.runtime;
                if (seconds <= 0) {
                    return string.Empty;
                }

                // Episode API runtime is often minutes.
                if (seconds > 300) {
                    return TheaterMediaTextHelper.FormatDurationSeconds(seconds);
                }

                return TheaterMediaTextHelper.FormatDurationSeconds(seconds * 60);
            }
        }

        /// <summary>
        /// Among non-null video files, the one with the latest last_time wins. Ties, including
        /// files never played (which count as 0), go to the larger file. Returns null when there
        /// are no files or no video files.
        /// </summary>
        public FileInfoModel? PlayFile {
            get {
                var files = Source.file_list;
                if (files is null || files.Count == 0) {
                    return null;
                }

                return files
                    .Where(file => file is not null && file.Extension == FileExtension.Video)
                    .OrderByDescending(file => file.video_progress?.last_time ?? 0)
                    .ThenByDescending(file => file.file_size)
                    .FirstOrDefault();
            }
        }

        public bool HasPlayableFile => PlayFile != null;

        public double Progress => ComputeEpisodeCoverProgress();

        public bool IsCompleted => GetEpisodeProgressOver() == 1;

        /// <summary>
        /// The progress bar shows only for episodes that are started but not finished; finished
        /// ones show the completed icon instead.
        /// </summary>
        public bool ShowProgress => !IsCompleted && ComputeEpisodeCoverProgress() > 0;

        public bool ShowCompletedIcon => IsCompleted;

        /// <summary>
        /// The episode's own movie_progress comes first: over == 1 returns 1, and a positive ratio
        /// is returned as it is. Only when that gives nothing is the play file's progress used,
        /// where 600 of 2400 seconds gives 0.25. A file marked over returns 0 here and is left to
        /// IsCompleted.
        /// </summary>
        private double ComputeEpisodeCoverProgress() {
            var episodeProgress = Source.movie_progress;
            if (episodeProgress is not null && episodeProgress.over == 1) {
                return 1;
            }

            if (episodeProgress is not null && episodeProgress.runtime > 0) {
                var episodeRatio = Math.Clamp((double)episodeProgress.seconds / episodeProgress.runtime, 0, 1);
                if (episodeRatio > 0) {
                    return episodeRatio;
                }
            }

            var playFile = PlayFile;
            var fileProgress = playFile?.video_progress;
            if (fileProgress is not null && fileProgress.over != 1 && fileProgress.runtime > 0) {
                return Math.Clamp((double)fileProgress.seconds / fileProgress.runtime, 0, 1);
            }

            return 0;
        }

        /// <summary>
        /// Completion is read from the episode record first and then from the play file's over
        /// flag; any value other than 1 counts as unfinished.
        /// </summary>
        private int GetEpisodeProgressOver() {
            if (Source.movie_progress?.over == 1) {
                return 1;
            }

            return PlayFile?.video_progress?.over ?? 0;
        }
    }
}
