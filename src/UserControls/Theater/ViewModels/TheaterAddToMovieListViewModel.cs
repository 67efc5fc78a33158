/*
 * Dialog view model for adding one title, identified by the "ImdbId" parameter, to one of the
 * user's movie lists, or for creating a new list that holds it. On opening it fills MovieLists
 * from a "MovieLists" parameter if one is passed, and otherwise fetches the lists from the server.
 * Adding and creating both start the server call, pass it to a loading dialog, and parse that
 * dialog's "request" string; code 1 counts as success and anything else goes to ShowError.
 * IsLoading re-evaluates both list commands while a fetch runs.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ObroLio.Resources.UserControls.Theater.ViewModels
{
    internal sealed class TheaterAddToMovieListViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;
        private bool _isLoading;
        private string _imdbId = string.Empty;
        private bool _isMovie = true;

        public ObservableCollection<TheaterMovieListModel> MovieLists { get; } = new();

        public TheaterAddToMovieListViewModel(IDialogService dialog)
        {
            _dialog = dialog;

            CloseCommand = new(() => RequestClose?.Invoke(new DialogResult(ButtonResult.No)));
            // CanSelectList is the guard, so lists with no id, or a fetch in progress, disable
            // selection.
            SelectListCommand = new(async list => await AddToListAsync(list), CanSelectList);
            CreateNewCommand = new(ShowCreateDialog, () => !_isLoading);
        }

        public DelegateCommand CloseCommand { get; }

        public DelegateCommand<TheaterMovieListModel> SelectListCommand { get; }

        public DelegateCommand CreateNewCommand { get; }

        public string NewMovieListText => Lang.TheaterDetailNewMovieList;

        public string Title => string.Empty;

        public bool HasLists => MovieLists.Count > 0;

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (SetProperty(ref _isLoading, value))
                {
                    // The commands' CanExecute reads the field, so the view only updates when told
                    // here.
                    CreateNewCommand.RaiseCanExecuteChanged();
                    SelectListCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed() { }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // A missing id becomes empty, which later stops both LoadListsAsync and AddToListAsync
            // from doing anything.
            _imdbId = parameters.GetValue<string>("ImdbId") ?? string.Empty;
            // Only chooses between the movie and TV success text after a list is created.
            _isMovie = parameters.GetValue<bool>("IsMovie");

            MovieLists.Clear();
            // A preloaded list skips the fetch; as in LoadListsAsync, entries with id 0 or below
            // are dropped.
            var preLoaded = parameters.GetValue<List<TheaterMovieListModel>>("MovieLists");
            if (preLoaded is not null)
            {
                foreach (var item in preLoaded.Where(item => item.id > 0))
                    MovieLists.Add(item);
                // HasLists is computed from the collection, so its change has to be raised by
                // hand.
                RaisePropertyChanged(nameof(HasLists));
            }
            else
            {
                // Not awaited; failures are caught inside and shown through ShowError.
                _ = LoadListsAsync();
            }
        }

        private bool CanSelectList(TheaterMovieListModel? list)
            => !_isLoading && list != null && list.id > 0;

        private async Task LoadListsAsync()
        {
            if (string.IsNullOrWhiteSpace(_imdbId)) return;

            IsLoading = true;
            try
            {
                // On a failed parse the returned code is shown, and finally still clears
                // IsLoading.
                if (!TheaterMovieListParser.TryParseListResponse(
                        await FbInterface.Movie_playlist_listAsync(1, 100), out var code, out var lists, out _))
                {
                    ShowError(code);
                    return;
                }

                // Cleared again because this also runs after a list is created, and it must
                // replace the old entries rather than append.
                MovieLists.Clear();
                foreach (var item in lists.Where(item => item.id > 0))
                    MovieLists.Add(item);
                RaisePropertyChanged(nameof(HasLists));
            }
            catch (Exception ex)
            {
                // Exceptions get code -1 so they show in the same tooltip as server errors.
                ShowError(new CodeMsgModel { code = -1, msg = ex.Message });
            }
            finally
            {
                IsLoading = false;
            }
        }

        private Task AddToListAsync(TheaterMovieListModel? list)
        {
            if (list is null || list.id <= 0 || string.IsNullOrWhiteSpace(_imdbId))
                return Task.CompletedTask;

            // The add call is made while the parameters are built, so the request has already
            // started when the loading dialog opens.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                { "task", FbInterface.Movie_playlist_add_movieAsync(list.id, _imdbId) }
            }, async args =>
            {
                // Only Yes from the loading dialog is treated as a finished request; any other
                // result ends silently.
                if (args.Result != ButtonResult.Yes) return;

                IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request") ?? string.Empty, out CodeMsgModel code, "");
                if (code.code != 1)
                {
                    ShowError(code);
                    return;
                }

                // Updates the local count so the list shows the new total without a reload.
                list.IncrementMovieCount();
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                {
                    { "Msg", new CodeMsgModel
                    {
                        code = 1,
                        msg = Lang.TheaterDetailAddToMovieListSuccess
                    } },
                    { "IsConfirm", true }
                });

                // Gives the success tooltip 1.5 seconds before this dialog closes with OK.
                await Task.Delay(1500);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            });

            // Returns at once, so the command finishes before the request does.
            return Task.CompletedTask;
        }

        private void ShowCreateDialog()
        {
            _dialog.ShowDialog(PrismManager.TheaterCreateMovieListView, null, async result =>
            {
                if (result.Result != ButtonResult.OK) return;

                var name = result.Parameters.GetValue<string>("Name") ?? string.Empty;
                // Confirm already rejects blank names; this also covers a result with no "Name".
                if (string.IsNullOrWhiteSpace(name)) return;

                await CreateListAsync(name.Trim());
            });
        }

        private async Task CreateListAsync(string name)
        {
            // The new list is created with _imdbId as its only item, so no separate add call
            // follows.
            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
            {
                { "task", FbInterface.Movie_playlist_createAsync(name, string.Empty, [_imdbId], null) }
            }, async args =>
            {
                if (args.Result != ButtonResult.Yes) return;

                IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request") ?? string.Empty, out CodeMsgModel code, "");
                if (code.code != 1)
                {
                    ShowError(code);
                    return;
                }

                var successMsg = _isMovie
                    ? Lang.TheaterDetailMovieListCreatedMovie
                    : Lang.TheaterDetailMovieListCreatedTv;
                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                {
                    { "Msg", new CodeMsgModel { code = 1, msg = successMsg } },
                    { "IsConfirm", true }
                });
                // Reloads so the new list appears; unlike an add, this dialog stays open.
                await LoadListsAsync();
            });

            await Task.CompletedTask;
        }

        /// <summary>
        /// Every failure path in this class ends here and shows the code and message in a confirm
        /// tooltip.
        /// </summary>
        private void ShowError(CodeMsgModel code)
        {
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
            {
                {"Msg", code },
                {"IsConfirm", true }
            });
        }
    }
}
