/*
 * Dialog for choosing one filter country. OnDialogOpened builds the list from the "Countries"
 * parameter, sorted by country code without regard to case, moves the "All" entry to the top, and
 * marks the entry that matches "SelectedCountry". Choosing an entry closes the dialog with
 * ButtonResult.Yes and returns that country under "SelectedCountry". Closing without a choice
 * returns No.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ObroLio.Resources.Langs;
using ObroLio.Resources.UserControls.Theater.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    /// <summary>
    /// Wraps one country with a selection flag; DisplayName and IconUrl are passed through from the
    /// model.
    /// </summary>
    internal sealed class TheaterFilterCountryItemViewModel : BindableBase
    {
        private bool _isSelected;

        public TheaterFilterCountryItemViewModel(TheaterFilterCountryModel country, bool isSelected)
        {
            Country = country;
            // Sets the field directly, so no change notification is raised during construction.
            _isSelected = isSelected;
        }

        public TheaterFilterCountryModel Country { get; }
        public string DisplayName => Country.DisplayName;
        public string IconUrl => Country.IconUrl;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }

    internal sealed class TheaterFilterCountrySelectViewModel : BindableBase, IDialogAware
    {
        public ObservableCollection<TheaterFilterCountryItemViewModel> Countries { get; } = new ObservableCollection<TheaterFilterCountryItemViewModel>();

        public TheaterFilterCountrySelectViewModel()
        {
            SelectCommand = new DelegateCommand<TheaterFilterCountryItemViewModel>(item =>
            {
                if (item == null)
                {
                    return;
                }
                // The clicked item's country is returned directly; the IsSelected flags are not
                // read.
                RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters
                {
                    { "SelectedCountry", item.Country }
                }));
            });
            CloseCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
        }

        public DelegateCommand<TheaterFilterCountryItemViewModel> SelectCommand { get; }
        public DelegateCommand CloseCommand { get; }
        public string Title => Lang.TheaterFilterCountries;
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            List<TheaterFilterCountryModel> countries = parameters.GetValue<List<TheaterFilterCountryModel>>("Countries") ?? new List<TheaterFilterCountryModel>();
            TheaterFilterCountryModel selectedCountry = parameters.GetValue<TheaterFilterCountryModel>("SelectedCountry");

            Countries.Clear();
            // Sorts case-insensitively by country code. For example, "us", "AD", "All" sorts to
            // AD, All, us, and the step below turns this into All, AD, us.
            var ordered = countries.OrderBy(item => item.country, StringComparer.OrdinalIgnoreCase).ToList();
            // Only the first entry named "All", in any case, is moved to the top.
            TheaterFilterCountryModel allItem = ordered.FirstOrDefault(item => string.Equals(item.country, "All", StringComparison.OrdinalIgnoreCase));
            if (allItem != null)
            {
                ordered.Remove(allItem);
                ordered.Insert(0, allItem);
            }

            foreach (TheaterFilterCountryModel country in ordered)
            {
                // The selection match is ordinal and case-sensitive, unlike the sort; when no
                // country is selected, no entry is marked.
                bool isSelected = selectedCountry != null && string.Equals(selectedCountry.country, country.country, StringComparison.Ordinal);
                Countries.Add(new TheaterFilterCountryItemViewModel(country, isSelected));
            }
        }
    }
}
