/*
 * Lets the user pick a cover image for a music list and passes the chosen path to the music-list
 * view model. Its single command branches on its parameter. A FileInfoModel whose cached online
 * thumbnail exists is published as "thumb", with MusiclistEditView as the navigation target.
 * Lang.AppName opens the app's file picker dialog, and "Local" opens a Windows open-file dialog
 * whose file is published the same way. The picker's callback runs the command again with the
 * first picked file, so that route ends in the FileInfoModel branch. Navigating in sets the
 * parent's title to "List Cover" and loads the passed file list.
 */
using ObroLio.Resources.Models;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.Resources.UserControls.Dialog.AudioPlayer.Views;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.IO;
using PlayerAudioModel = ObroLio.Resources.Models.PlayerAudioModel;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SelectionMode = System.Windows.Controls.SelectionMode;

namespace ObroLio.Resources.UserControls.Dialog.AudioPlayer.ViewModels;

internal class MuscilistCoverViewModel : BindableBase, IRegionMemberLifetime, INavigationAware
{
    private List<FileInfoModel> _files;
    private readonly IDialogService _dialog;
    private readonly IEventAggregator _eventAggregator;

    public MuscilistCoverViewModel(IEventAggregator eventAggregator, IDialogService dialog)
    {
        _dialog = dialog;
        _eventAggregator = eventAggregator;
        // The checks run in order: FileInfoModel, then Lang.AppName, then "Local". A null or
        // unmatched parameter does nothing.
        SelectImageCommand = new DelegateCommand<object>(p =>
        {
            if (p is FileInfoModel file)
            {
                // Both checks must pass, a non-blank ThumbOnline and an existing cached file at
                // the path FileHelper resolves. Otherwise nothing is published.
                if (!string.IsNullOrWhiteSpace(file.ThumbOnline) && File.Exists(FileHelper.CacheImagePathFind(file.ThumbOnline)))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistViewModel, new Dictionary<string, object>
                    {
                        { "AudioPlayerNavigation", PrismManager.MusiclistEditView },
                        { "thumb", FileHelper.CacheImagePathFind(file.ThumbOnline) },
                    }));
                }
                // Returning here keeps a file parameter from reaching the string comparisons
                // below.
                return;
            }

            // object.Equals compares string parameters by value, so a string equal to Lang.AppName
            // matches here.
            if (p is not null && p.Equals(Lang.AppName))
            {
                _dialog.ShowDialog(PrismManager.FilesView, new DialogParameters
                {
                    {
                        "value", PrismManager.FilesSelectView
                    },
                    {"Title", "Select Image" },
                    {"Extension", FileExtension.Image},
                    {"Mode", SelectionMode.Single},
                }, (args) =>
                {
                    if (args.Result == ButtonResult.Yes)
                    {
                        var val = args.Parameters.GetValue<List<FileInfoModel>>("value");
                        // When the picker returns an empty list, FirstOrDefault yields null, and
                        // the command then matches no branch.
                        SelectImageCommand?.Execute(val.FirstOrDefault());
                    }
                });
                return;
            }

            if (p is not null && p.Equals("Local"))
            {
                var win = new OpenFileDialog
                {
                    Multiselect = false,
                    Title = "Choose Cover to upload.",
                    Filter = "All Image Files|*.png;*.jpg;*.jpeg;*.gif"
                };

                // ShowDialog returns a nullable bool, so both cancel (false) and null end the
                // command here.
                if (win.ShowDialog() != true) return;

                // With Multiselect off, a confirmed dialog has one file, so index 0 is the chosen
                // path.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistViewModel, new Dictionary<string, object>
                {
                    { "AudioPlayerNavigation", PrismManager.MusiclistEditView },
                    { "thumb", win.FileNames[0] },
                }));
            }
        });
    }

    public List<FileInfoModel> Files
    {
        get => _files;
        set => SetProperty(ref _files, value);
    }

    public DelegateCommand<object> SelectImageCommand { get; set; }
    /// <summary>
    /// With KeepAlive false, the view leaves the region on navigation away. IsNavigationTarget
    /// false makes Prism create a new instance on each navigation.
    /// </summary>
    public bool KeepAlive => false;
    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {

    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.AudioPlayerMusiclistViewModel, new Dictionary<string, object>
        {
            { "Title", "List Cover" },
        }));

        // The as cast gives null when "files" is missing or not a List<FileInfoModel>, and then
        // Files keeps its current value.
        var f = navigationContext.Parameters.GetValue<object>("files") as List<FileInfoModel>;
        if (f is not null)
        {
            Files = f;
        }
    }
}
