/*
 * Pairs a favorites display item with its media, substituting an empty TheaterMediaModel when the
 * item has none, and keeps a selection flag that raises change notifications.
 */
using Prism.Mvvm;

namespace ObroLio.Resources.Models {
    public class TheaterFavoriteDisplayModel : BindableBase {
        private bool _isSelected;

        public TheaterFavoriteDisplayModel(TheaterDisplayItemModel display) {
            Display = display;
            Media = display.Media ?? new TheaterMediaModel();
        }

        public TheaterDisplayItemModel Display { get; }

        public TheaterMediaModel Media { get; }

        public bool IsSelected {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
