/*
 * Models for theater movie lists. A helper maps the sort enum to the request's sort order, sort
 * field and localized title. A bindable list model is filled from server JSON and can also act as
 * the "My Favorites" entry. A section groups lists under a group type, and a holder records a
 * chosen cover. The list model's computed properties read raw fields that raise no notifications,
 * so each method that changes those fields raises the notifications for the affected computed
 * names itself.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;

namespace ObroLio.Resources.Models
{
    internal static class TheaterMovieListDetailSortHelper
    {
        /// <summary>
        /// Only NameAsc and ReleasedAsc give "asc". Every other value, Default included, gives
        /// "desc", which GetSortBy pairs with an empty sort field for Default.
        /// </summary>
        public static string GetSort(TheaterMovieListDetailSort sort)
        {
            return sort == TheaterMovieListDetailSort.NameAsc ||
                sort == TheaterMovieListDetailSort.ReleasedAsc
                ? "asc"
                : "desc";
        }

        public static string GetSortBy(TheaterMovieListDetailSort sort)
        {
            return sort switch
            {
                TheaterMovieListDetailSort.NameAsc or TheaterMovieListDetailSort.NameDesc => "title",
                TheaterMovieListDetailSort.ReleasedDesc or TheaterMovieListDetailSort.ReleasedAsc => "released",
                _ => string.Empty
            };
        }

        /// <summary>
        /// A value outside the five known cases gives an empty title.
        /// </summary>
        public static string GetTitle(TheaterMovieListDetailSort sort)
        {
            return sort switch
            {
                TheaterMovieListDetailSort.Default => Lang.TheaterMovieListSortDefault,
                TheaterMovieListDetailSort.NameAsc => Lang.TheaterMovieListSortNameAsc,
                TheaterMovieListDetailSort.NameDesc => Lang.TheaterMovieListSortNameDesc,
                TheaterMovieListDetailSort.ReleasedDesc => Lang.TheaterMovieListSortReleasedDesc,
                TheaterMovieListDetailSort.ReleasedAsc => Lang.TheaterMovieListSortReleasedAsc,
                _ => string.Empty
            };
        }
    }

    /// <summary>
    /// The raw snake_case fields are plain auto-properties. A binding to them or to a derived
    /// property updates only when a method below calls RaisePropertyChanged.
    /// </summary>
    public class TheaterMovieListModel : BindableBase
    {
        public int id { get; set; } = 0;
        public string cover { get; set; } = string.Empty;
        public int cover_height { get; set; } = 0;
        public int cover_width { get; set; } = 0;
        public int movie_count { get; set; } = 0;
        public int uid { get; set; } = 0;
        public string name { get; set; } = string.Empty;
        public string desc { get; set; } = string.Empty;
        public string username { get; set; } = string.Empty;
        public string avatar { get; set; } = string.Empty;
        public int add_time { get; set; } = 0;
        public int last_update_time { get; set; } = 0;
        public int is_collect { get; set; } = 0;
        public int comment_count { get; set; } = 0;

        public bool IsFavoriteEntry { get; set; }

        public string CoverUrl => TheaterImageUrlHelper.Resolve(cover);
        public string AvatarUrl => TheaterImageUrlHelper.Resolve(avatar);
        public bool IsCollected => is_collect > 0;
        /// <summary>
        /// A uid of 0 never counts as mine, even if the signed-in user's uid_org is also 0.
        /// </summary>
        public bool IsMine => uid > 0 && uid == App.GlobalVariable.UserInfo.uid_org;
        public bool ShowUserInfo => uid > 0 && !IsFavoriteEntry;
        public string MovieCountText => movie_count.ToString();

        /// <summary>
        /// The favorites entry uses id -1 and leaves uid at 0, so IsMine and ShowUserInfo are both
        /// false for it.
        /// </summary>
        public static TheaterMovieListModel CreateFavoriteEntry(int count, string? cover)
        {
            return new TheaterMovieListModel
            {
                id = -1,
                IsFavoriteEntry = true,
                name = Lang.TheaterMyFavorites,
                movie_count = count,
                cover = cover ?? string.Empty
            };
        }

        /// <summary>
        /// Only MovieCountText is notified, since movie_count itself raises no change.
        /// </summary>
        public void IncrementMovieCount()
        {
            movie_count++;
            RaisePropertyChanged(nameof(MovieCountText));
        }

        /// <summary>
        /// Does nothing for ordinary lists. A null coverUrl keeps the current cover, while an empty
        /// string clears it and notifies CoverUrl.
        /// </summary>
        public void UpdateFavoriteEntry(int count, string? coverUrl = null)
        {
            if (!IsFavoriteEntry)
            {
                return;
            }

            movie_count = count;
            if (coverUrl != null)
            {
                cover = coverUrl;
                RaisePropertyChanged(nameof(CoverUrl));
            }

            RaisePropertyChanged(nameof(MovieCountText));
            RaisePropertyChanged(nameof(name));
        }

        /// <summary>
        /// Merges a partial server object. Each field is copied only when its key is present with
        /// the expected JSON type, so a missing key, a null, or a number sent as a string keeps the
        /// old value. Notifications for the derived properties are raised once, after all fields
        /// are set.
        /// </summary>
        public void ApplyDetail(JObject playlist)
        {
            if (playlist["uid"]?.Type == JTokenType.Integer)
            {
                uid = playlist["uid"]!.Value<int>();
            }

            if (playlist["username"]?.Type == JTokenType.String)
            {
                username = playlist["username"]!.Value<string>() ?? string.Empty;
            }

            if (playlist["avatar"]?.Type == JTokenType.String)
            {
                avatar = playlist["avatar"]!.Value<string>() ?? string.Empty;
            }

            if (playlist["name"]?.Type == JTokenType.String)
            {
                name = playlist["name"]!.Value<string>() ?? string.Empty;
            }

            if (playlist["desc"]?.Type == JTokenType.String)
            {
                desc = playlist["desc"]!.Value<string>() ?? string.Empty;
            }

            if (playlist["cover"]?.Type == JTokenType.String)
            {
                cover = playlist["cover"]!.Value<string>() ?? string.Empty;
            }

            if (playlist["is_collect"]?.Type == JTokenType.Integer)
            {
                is_collect = playlist["is_collect"]!.Value<int>();
            }

            if (playlist["movie_count"]?.Type == JTokenType.Integer)
            {
                movie_count = playlist["movie_count"]!.Value<int>();
            }

            RaisePropertyChanged(nameof(CoverUrl));
            RaisePropertyChanged(nameof(AvatarUrl));
            RaisePropertyChanged(nameof(IsCollected));
            RaisePropertyChanged(nameof(IsMine));
            RaisePropertyChanged(nameof(ShowUserInfo));
            RaisePropertyChanged(nameof(MovieCountText));
        }
    }

    public class TheaterMovieListSectionModel : BindableBase
    {
        private ObservableCollection<TheaterMovieListModel> _items = new();

        public TheaterMovieListSectionModel(TheaterMovieListGroupType groupType, string title)
        {
            GroupType = groupType;
            Title = title;
        }

        public TheaterMovieListGroupType GroupType { get; }
        public string Title { get; }
        public int Total { get; set; }
        /// <summary>
        /// More than 10 lists are needed to show the more link. For example, a Total of 10 hides it
        /// and 11 shows it. TotalText is blank when Total is 0 or negative.
        /// </summary>
        public bool ShowMore => Total > 10;
        public string TotalText => Total > 0 ? Total.ToString() : string.Empty;

        /// <summary>
        /// Assigning a new collection raises Items through SetProperty. Adding to or removing from
        /// the current collection is reported by ObservableCollection itself.
        /// </summary>
        public ObservableCollection<TheaterMovieListModel> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }
    }

    public sealed class TheaterMovieListCoverSelection
    {
        public string? LocalFilePath { get; set; }
        public int? CoverFid { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string? PreviewUrl { get; set; }

        /// <summary>
        /// Any one of a local file path, a cover file id or a preview URL counts as a cover. Width
        /// and Height play no part.
        /// </summary>
        public bool HasCover => !string.IsNullOrWhiteSpace(LocalFilePath) || CoverFid.HasValue || !string.IsNullOrWhiteSpace(PreviewUrl);
    }
}
