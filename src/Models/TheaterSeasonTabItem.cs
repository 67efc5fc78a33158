/*
 * A selectable season tab: Season holds a season number or, when IsYear is set, a year. A value of
 * -1 is labelled with the localized unreleased text instead of a number, and IsSelected raises
 * change notifications.
 */
using Prism.Mvvm;
using ObroLio.Resources.Langs;

namespace ObroLio.Resources.Models {
    public class TheaterSeasonTabItem : BindableBase {
        private bool _isSelected;

        public TheaterSeasonTabItem(int season, bool isYear) {
            Season = season;
            IsYear = isYear;
        }

        public int Season { get; }

        public bool IsYear { get; }

        public string Label => Season == -1 ? Lang.TheaterDetailUnreleased : $"{Season}";

        public bool IsSelected {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
