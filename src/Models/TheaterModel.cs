/*
 * Holds theater data shapes: a language and title pair, a trailer that works out its cover image,
 * actor entries with a "more" placeholder, and an actor's titles, which convert into
 * TheaterMediaModel. Image URLs go through TheaterImageUrlHelper, and CoverUrl stays empty until
 * ApplyCoverFromMedia runs.
 */
using System;

namespace ObroLio.Resources.Models
{
    public class TheaterLangItem
    {
        public string lang { get; set; } = string.Empty;

        public string title { get; set; } = string.Empty;

    }

    public class TheaterTrailerModel
    {
        public string url { get; set; } = string.Empty;

        public string img { get; set; } = string.Empty;

        public string CoverUrl { get; private set; } = string.Empty;

        /// <summary>
        /// Picks the cover in up to two steps. An absolute img, one that starts with "http" in any
        /// case or with "//", is resolved on its own; otherwise the media's BannerUrl is taken.
        /// Only when that leaves a blank result are img and the media images passed to Resolve
        /// together.
        /// </summary>
        public void ApplyCoverFromMedia(TheaterMediaModel? media)
        {
            var trimmedImg = img?.Trim() ?? string.Empty;

            // If img is an absolute URL (http:// or //), use it.
            if (trimmedImg.StartsWith("http", System.StringComparison.OrdinalIgnoreCase) ||
                trimmedImg.StartsWith("//", System.StringComparison.Ordinal))
            {
                CoverUrl = TheaterImageUrlHelper.Resolve(trimmedImg);
            }
            else
            {
                // img is empty or a filename — fall back to the media banner.
                CoverUrl = media?.BannerUrl ?? string.Empty;
            }

            // Ultimate fallback: if CoverUrl is still empty, resolve media poster/backends.
            if (string.IsNullOrWhiteSpace(CoverUrl))
            {
                // The candidates are passed in this order: img, banner, poster, poster_big,
                // backends, backend, poster_small; a null media passes null for each of them.
                CoverUrl = TheaterImageUrlHelper.Resolve(
                    trimmedImg,
                    media?.banner,
                    media?.poster,
                    media?.poster_big,
                    media?.backends,
                    media?.backend,
                    media?.poster_small);
            }
        }
    }

    public class TheaterDetailActorItem
    {
        public int actor_id { get; set; }

        public string name { get; set; } = string.Empty;

        public string role { get; set; } = string.Empty;

        public string avatar { get; set; } = string.Empty;

        public string avatar_big { get; set; } = string.Empty;

        public bool IsMoreItem { get; set; }

        public string AvatarUrl => TheaterImageUrlHelper.Resolve(avatar, avatar_big);

        /// <summary>
        /// False for the placeholder, whatever its avatar fields hold.
        /// </summary>
        public bool HasAvatar => !IsMoreItem && !string.IsNullOrWhiteSpace(AvatarUrl);

        public string InitialsText => TheaterMediaTextHelper.FormatActorInitials(name);

        /// <summary>
        /// A null, empty or whitespace-only role becomes an empty string, and any other role is
        /// returned as is.
        /// </summary>
        public string RoleText => string.IsNullOrWhiteSpace(role)
            ? string.Empty
            : role;

        public static TheaterDetailActorItem CreateMoreItem()
        {
            return new TheaterDetailActorItem
            {
                IsMoreItem = true
            };
        }
    }

    public class TheaterActorMediaItem
    {
        public string imdb_id { get; set; } = string.Empty;

        public string poster { get; set; } = string.Empty;

        public string poster_big { get; set; } = string.Empty;

        public string title { get; set; } = string.Empty;

        public int type { get; set; }

        public string PosterUrl => TheaterImageUrlHelper.Resolve(poster, poster_big);

        public bool IsMovie => type == 1;

        /// <summary>
        /// Copies only imdb_id, title, the two posters and type; every other TheaterMediaModel
        /// member keeps its default.
        /// </summary>
        public TheaterMediaModel ToTheaterMediaModel()
        {
            return new TheaterMediaModel
            {
                imdb_id = imdb_id,
                title = title,
                poster = poster,
                poster_big = poster_big,
                type = type
            };
        }
    }
}
