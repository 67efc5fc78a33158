/*
 * Drives a Prism dialog for choosing theater media filters. On open it reads the movie/TV mode, a
 * filter to clone into a working copy, a country list and a category list. Every option click
 * changes the working copy, then rebuilds every section from scratch so the selection flags follow
 * the copy. Countries past the first twelve are picked in a nested dialog whose callback rebuilds
 * sections too. OK closes with Yes and a clone of the working copy; Close returns No with no
 * parameters.
 */
using ObroLio.Resources.Langs;
using ObroLio.Resources.UserControls.Theater.Models;
using ObroLio.Resources.Extensions;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    internal sealed class TheaterMediaFilterViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        /// <summary>
        /// Working copy edited by every click and by reset; it is replaced in OnDialogOpened with a
        /// clone, so edits never touch the object the caller passed in.
        /// </summary>
        private TheaterSelectedFilterModel _workingFilter = new TheaterSelectedFilterModel();
        private List<TheaterFilterCountryModel> _countries = new List<TheaterFilterCountryModel>();
        private List<string> _categories = new List<string>();
        /// <summary>
        /// Selects movie rating plus resolution sections (true) or the TV rating section (false),
        /// and the dialog heights.
        /// </summary>
        private bool _isMovie = true;

        /// <summary>
        /// Cleared and refilled on each change, so bound views see a Clear followed by fresh Adds,
        /// not in-place updates.
        /// </summary>
        public ObservableCollection<TheaterMediaFilterSectionViewModel> Sections { get; } = new ObservableCollection<TheaterMediaFilterSectionViewModel>();

        public TheaterMediaFilterViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            OptionClickCommand = new DelegateCommand<TheaterMediaFilterOptionViewModel>(HandleOptionClick);
            ResetCommand = new DelegateCommand(ResetFilter);
            OkCommand = new DelegateCommand(ConfirmFilter);
            CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
        }

        public DelegateCommand<TheaterMediaFilterOptionViewModel> OptionClickCommand { get; }
        public DelegateCommand ResetCommand { get; }
        public DelegateCommand OkCommand { get; }
        public DelegateCommand CloseCommand { get; }
        public string ResetText => Lang.TheaterFilterReset;
        public string OkText => Lang.OK;
        public string Title => string.Empty;
        /// <summary>
        /// Both heights shrink by 70 in TV mode, which shows one section fewer.
        /// </summary>
        public double DialogMaxHeight => _isMovie ? 820 : 750;
        public double ContentScrollMaxHeight => _isMovie ? 716 : 646;

        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // If the key is absent Prism yields default(bool), so false selects the TV layout.
            _isMovie = parameters.GetValue<bool>("IsMovie");
            // Cloning keeps the caller's filter untouched while options are clicked; only OK hands
            // a filter back.
            _workingFilter = parameters.GetValue<TheaterSelectedFilterModel>("Filter")?.Clone() ?? new TheaterSelectedFilterModel();
            _countries = parameters.GetValue<List<TheaterFilterCountryModel>>("Countries") ?? new List<TheaterFilterCountryModel>();
            _categories = parameters.GetValue<List<string>>("Categories") ?? new List<string>();
            // These getters depend on _isMovie, which has just changed, so bindings must be told
            // to re-read them.
            RaisePropertyChanged(nameof(DialogMaxHeight));
            RaisePropertyChanged(nameof(ContentScrollMaxHeight));
            RebuildSections();
        }

        private void ResetFilter()
        {
            // Reset clears the working copy but keeps the dialog open; nothing reaches the caller
            // until OK.
            _workingFilter = new TheaterSelectedFilterModel();
            RebuildSections();
        }

        private void ConfirmFilter()
        {
            // A second clone keeps the returned filter separate from the working copy this view
            // model still holds.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters
            {
                { "Filter", _workingFilter.Clone() }
            }));
        }

        /// <summary>
        /// Null clicks are ignored. Sort and country toggle: clicking the current choice clears it.
        /// Ratings, resolution and genre simply take the value resolved from the clicked title, and
        /// year maps the All title to null.
        /// </summary>
        private void HandleOptionClick(TheaterMediaFilterOptionViewModel? option)
        {
            if (option == null) return;
            switch (option.SectionKind)
            {
                case TheaterMediaFilterSectionKind.SortBy:
                    if (option.Tag is string sortTitle)
                    {
                        var sortType = TheaterMediaFilterCatalog.ResolveSortType(sortTitle);
                        // For example, with SortType already equal to the resolved value, a second
                        // click sets it to null.
                        _workingFilter.SortType = string.Equals(_workingFilter.SortType, sortType, StringComparison.Ordinal) ? null : sortType;
                    }
                    break;
                case TheaterMediaFilterSectionKind.MovieRating:
                    if (option.Tag is string movieRatingTitle)
                    {
                        _workingFilter.MovieRating = TheaterMediaFilterCatalog.ResolveMovieRating(movieRatingTitle);
                    }
                    break;
                case TheaterMediaFilterSectionKind.TvRating:
                    if (option.Tag is string tvRatingTitle)
                    {
                        _workingFilter.TvRating = TheaterMediaFilterCatalog.ResolveTvRating(tvRatingTitle);
                    }
                    break;
                case TheaterMediaFilterSectionKind.Resolution:
                    if (option.Tag is string resolutionTitle)
                    {
                        _workingFilter.Resolution = TheaterMediaFilterCatalog.ResolveResolution(resolutionTitle);
                    }
                    break;
                case TheaterMediaFilterSectionKind.Year:
                    if (option.Tag is string yearTitle)
                    {
                        _workingFilter.Year = string.Equals(yearTitle, Lang.TheaterFilterAll, StringComparison.Ordinal) ? null : yearTitle;
                    }
                    break;
                case TheaterMediaFilterSectionKind.Genre:
                    if (option.Tag is string genre)
                    {
                        // No toggle here: clicking the selected genre again keeps it selected.
                        _workingFilter.Genre = genre;
                    }
                    break;
                case TheaterMediaFilterSectionKind.Country:
                    if (option.Tag is TheaterFilterCountryModel country)
                    {
                        // Matching is by country name with ordinal comparison, so a different
                        // instance carrying the same name counts as the current selection.
                        var sameCountry = string.Equals(_workingFilter.Country?.country, country.country, StringComparison.Ordinal);
                        _workingFilter.Country = sameCountry ? null : country;
                    }
                    break;
                case TheaterMediaFilterSectionKind.CountryMore:
                    OpenCountryPicker();
                    // Returns early instead of rebuilding, because the picker callback rebuilds
                    // once a choice is confirmed.
                    return;
            }

            RebuildSections();
        }

        private void OpenCountryPicker()
        {
            // The nested dialog gets the full country list, not just the twelve shown here, plus
            // the current selection.
            _dialog.ShowDialog(PrismManager.TheaterFilterCountrySelectView, new DialogParameters
            {
                { "Countries", _countries },
                { "SelectedCountry", _workingFilter.Country }
            }, (result) =>
            {
                // Any result other than Yes leaves the current country as it was.
                if (result.Result != ButtonResult.Yes)
                {
                    return;
                }

                // The picker may return null, which clears the country filter.
                _workingFilter.Country = result.Parameters.GetValue<TheaterFilterCountryModel?>("SelectedCountry");
                RebuildSections();
            });
        }

        private void RebuildSections()
        {
            Sections.Clear();

            // Each option is marked selected by mapping the stored sort type back to its title and
            // comparing it to the option's title, so selection depends on that round trip being
            // exact.
            Sections.Add(BuildSection(Lang.TheaterFilterSortBy, TheaterMediaFilterSectionKind.SortBy,
                TheaterMediaFilterCatalog.SortTitles.Select(title => CreateOption(TheaterMediaFilterSectionKind.SortBy, title, title, string.Equals(TheaterMediaFilterCatalog.ResolveSortTitle(_workingFilter.SortType), title, StringComparison.Ordinal))).ToList()));

            if (_isMovie)
            {
                Sections.Add(BuildSection(Lang.TheaterFilterMovieRatings, TheaterMediaFilterSectionKind.MovieRating,
                    TheaterMediaFilterCatalog.MovieRatingTitles.Select(title => CreateOption(TheaterMediaFilterSectionKind.MovieRating, title, title, string.Equals(TheaterMediaFilterCatalog.ResolveMovieRatingDisplay(_workingFilter.MovieRating), title, StringComparison.Ordinal))).ToList()));

                // A null resolution has its display fall back to the All text, so the All option
                // shows as selected.
                Sections.Add(BuildSection(Lang.TheaterFilterResolution, TheaterMediaFilterSectionKind.Resolution,
                    TheaterMediaFilterCatalog.ResolutionTitles.Select(title => CreateOption(TheaterMediaFilterSectionKind.Resolution, title, title, string.Equals(TheaterMediaFilterCatalog.ResolveResolutionDisplay(_workingFilter.Resolution) ?? Lang.TheaterFilterAll, title, StringComparison.Ordinal))).ToList()));
            }
            else
            {
                Sections.Add(BuildSection(Lang.TheaterFilterTvRatings, TheaterMediaFilterSectionKind.TvRating,
                    TheaterMediaFilterCatalog.TvRatingTitles.Select(title => CreateOption(TheaterMediaFilterSectionKind.TvRating, title, title, string.Equals(TheaterMediaFilterCatalog.ResolveTvRatingDisplay(_workingFilter.TvRating), title, StringComparison.Ordinal))).ToList()));
            }

            Sections.Add(BuildSection(Lang.TheaterFilterYear, TheaterMediaFilterSectionKind.Year,
                TheaterMediaFilterCatalog.BuildYearTitles().Select(title => CreateOption(TheaterMediaFilterSectionKind.Year, title, title, string.Equals(TheaterMediaFilterCatalog.ResolveYearDisplay(_workingFilter.Year), title, StringComparison.Ordinal))).ToList()));

            // Genre compares case-insensitively while the other sections compare ordinally; the
            // section is left out when no categories were passed.
            if (_categories.Count > 0)
            {
                Sections.Add(BuildSection(Lang.TheaterFilterGenre, TheaterMediaFilterSectionKind.Genre,
                    _categories.Select(category => CreateOption(TheaterMediaFilterSectionKind.Genre, category, category, string.Equals(_workingFilter.Genre, category, StringComparison.OrdinalIgnoreCase))).ToList()));
            }

            if (_countries.Count > 0)
            {
                // Only the first twelve countries become flag chips, and each chip's tag is the
                // country model itself, which HandleOptionClick expects.
                var countryOptions = _countries.Take(12)
                    .Select(country => CreateOption(TheaterMediaFilterSectionKind.Country, country.country, country, string.Equals(_workingFilter.Country?.country, country.country, StringComparison.Ordinal), true, country.IconUrl))
                    .ToList();
                var moreText = BuildCountryMoreText();
                // The More chip's tag is the More label, and it shows as selected when the chosen
                // country lies beyond the twelve chips.
                countryOptions.Add(CreateOption(TheaterMediaFilterSectionKind.CountryMore, moreText, Lang.TheaterFilterMore, IsCountryMoreSelected()));
                Sections.Add(BuildSection(Lang.TheaterFilterCountry, TheaterMediaFilterSectionKind.Country, countryOptions));
            }
        }

        private static TheaterMediaFilterSectionViewModel BuildSection(string title, TheaterMediaFilterSectionKind sectionKind, List<TheaterMediaFilterOptionViewModel> options)
        {
            return new TheaterMediaFilterSectionViewModel(title, options);
        }

        private static TheaterMediaFilterOptionViewModel CreateOption(TheaterMediaFilterSectionKind sectionKind, string displayText, object? tag, bool isSelected, bool showFlag = false, string? flagUrl = null)
        {
            return new TheaterMediaFilterOptionViewModel(sectionKind, displayText, tag, isSelected, showFlag, flagUrl);
        }

        private string BuildCountryMoreText()
        {
            if (_workingFilter.Country == null)
            {
                return Lang.TheaterFilterMore;
            }

            // Index 12 or above means the country lies outside Take(12); e.g. index 11 is the
            // twelfth chip and shows as selected itself, while index 12 turns the label into "More
            // (name)". A country not in the list gives -1 and the plain label.
            var selectedIndex = _countries.FindIndex(item => string.Equals(item.country, _workingFilter.Country.country, StringComparison.Ordinal));
            if (selectedIndex > 11)
            {
                return $"{Lang.TheaterFilterMore} ({_workingFilter.Country.country})";
            }

            return Lang.TheaterFilterMore;
        }

        private bool IsCountryMoreSelected()
        {
            if (_workingFilter.Country == null)
            {
                return false;
            }

            // Uses the same index test as BuildCountryMoreText; both must stay in step with the
            // Take(12) in RebuildSections.
            return _countries.FindIndex(item => string.Equals(item.country, _workingFilter.Country.country, StringComparison.Ordinal)) > 11;
        }
    }
}
