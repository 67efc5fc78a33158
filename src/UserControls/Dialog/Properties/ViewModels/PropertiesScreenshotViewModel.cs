/*
 * A dialog view model that lets the user choose a cover image for a file, either the online
 * thumbnail, an IMDB poster or a fresh frame grabbed from the video. OnDialogOpened builds the
 * Screenshot list of ScreenClass entries and starts one frame-shot request per video slot that
 * lacks the current thumbnail. Each finished request fills the first video entry still marked
 * Loading. RescreenCommand clears those slots and requests new frames the same way.
 * StateSwitchCommand closes the dialog and returns the selected entry's image path when it differs
 * from the current thumbnail.
 */
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ObroLio.Resources.UserControls.Dialog.Properties.ViewModels
{
    class PropertiesScreenshotViewModel : BindableBase, IDialogAware
    {
        public string Title { get; set; } = string.Empty;
        public PropertiesScreenshotViewModel()
        {
            StateSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // The command parameter is a string from the view; "Close" ends the dialog with No
                // and returns no value.
                if (p.Equals("Close"))
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
                else if (p.Equals("Save"))
                {
                    // Save uses the entry the view marked IsSelected; if none is selected, or its
                    // image is still blank, nothing happens and the dialog stays open.
                    var ss = Screenshot?.FirstOrDefault(x => x.IsSelected);
                    if (ss is not null && !string.IsNullOrWhiteSpace(ss.ImageSource))
                    {
                        // Picking the image that is already the file's thumbnail closes with No,
                        // so the caller sees no change.
                        if (ss.ImageSource.Equals(FileInfo.ThumbOnline))
                        {
                            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                        }
                        else
                        {
                            // The caller reads the chosen path from the "value" parameter.
                            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters()
                            {
                                { "value",ss.ImageSource }
                            }));
                        }
                    }
                }
            });

            // Re-shoots every video slot except the one holding the current thumbnail, so that
            // entry keeps its image.
            RescreenCommand = new DelegateCommand<object>(async (p) =>
            {
                if (Screenshot is not null)
                {
                    var sslist = Screenshot.Where(x => x.Type.Equals("Screenshots from video") && !x.ImageSource.Equals(FileInfo.ThumbOnline));
                    foreach (var item in sslist)
                    {
                        // Awaiting Task.Run only waits for the request to start; the frame itself
                        // arrives later in the continuation, so the loop does not wait for each
                        // frame.
                        await Task.Run(() =>
                        {
                            item.ImageSource = "";
                            item.Loading=true;
                            FbInterface.Video_frame_shotAsync(FileInfo.fid).ContinueWith(t =>
                            {
                                // A path that does not exist on disk is ignored, and its slot
                                // keeps its spinner.
                                if (File.Exists(t.Result))
                                {
                                    // The result goes to the first video slot still Loading, not
                                    // necessarily to the item that started the request, so frames
                                    // fill the slots in the order they finish.
                                    var ss = Screenshot?.FirstOrDefault(x => x.Type.Equals("Screenshots from video") && x.Loading);
                                    if (ss is not null)
                                    {
                                        ss.Loading = false;
                                        ss.ImageSource = t.Result;
                                    }
                                }
                            });
                        });
                    }
                }
            });
        }

        private FileInfoModel _fileInfo;
        public FileInfoModel FileInfo
        {
            get { return _fileInfo; }
            set { SetProperty(ref _fileInfo, value); }
        }

        private List<ScreenClass> _screenshot;
        /// <summary>
        /// OnDialogOpened replaces the whole list; the commands then change its items in place
        /// through their bound properties.
        /// </summary>
        public List<ScreenClass> Screenshot { get { return _screenshot; } set { SetProperty(ref _screenshot, value); } }

        #region Command
        public DelegateCommand<object> StateSwitchCommand { get; set; }
        public DelegateCommand<object> RescreenCommand { get; set; }
        #endregion

        #region Interface Event
        public event Action<IDialogResult> RequestClose;
        #endregion

        #region Interface Method
        public bool CanCloseDialog()
        {
            // The dialog can always be closed.
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            var list = new List<ScreenClass>();
            var info = parameters.GetValue<ImdbInfoModel>("info");
            if (info is not null && !string.IsNullOrWhiteSpace(info.poster))
            {
                list.Add(new ScreenClass
                {
                    Type = "Cover from IMDB",
                    ImageSource = info.poster
                });
            }
            var fi = parameters.GetValue<FileInfoModel>("value");
            // If the caller passes no "value", the FileInfo already set on the view model is kept.
            if (fi is not null)
            {
                FileInfo = fi;
            }
            // The first video slot is preselected: it shows the current online thumbnail, or stays
            // empty and not loading when there is none.
            if (!string.IsNullOrWhiteSpace(FileInfo.ThumbOnline))
            {
                list.Add(new ScreenClass
                {
                    Type = "Screenshots from video",
                    ImageSource = FileInfo.ThumbOnline,
                    IsSelected = true
                });
            }
            else
            {
                list.Add(new ScreenClass { Type = "Screenshots from video", Loading = false, IsSelected = true });
            }
            // Five more video placeholders start with Loading set, so each frame-shot result has a
            // slot to land in.
            list.Add(new ScreenClass { Type = "Screenshots from video", Loading = true });
            list.Add(new ScreenClass { Type = "Screenshots from video", Loading = true });
            list.Add(new ScreenClass { Type = "Screenshots from video", Loading = true });
            list.Add(new ScreenClass { Type = "Screenshots from video", Loading = true });
            list.Add(new ScreenClass { Type = "Screenshots from video", Loading = true });
            Screenshot = list;
            // Entries whose image already equals the thumbnail are skipped. The query is only run
            // by the foreach below, after the list is assigned.
            var sslist = Screenshot.Where(x => x.Type.Equals("Screenshots from video") && !string.Equals(FileInfo.ThumbOnline, x.ImageSource));
            foreach (var item in sslist)
            {
                FbInterface.Video_frame_shotAsync(FileInfo.fid).ContinueWith(t =>
                {
                    if (File.Exists(t.Result))
                    {
                        // Same fill rule as the rescreen command: the first video entry still
                        // Loading takes the new frame path.
                        var ss = Screenshot?.FirstOrDefault(x => x.Type.Equals("Screenshots from video") && x.Loading);
                        if (ss is not null)
                        {
                            ss.Loading = false;
                            ss.ImageSource = t.Result;
                        }
                    }
                });
            }
        }
        #endregion
    }

    public class ScreenClass : BindableBase
    {
        private bool _loading;
        public bool Loading
        {
            get { return _loading; }
            set { SetProperty(ref _loading, value); }
        }

        private string _imageSource = string.Empty;
        public string ImageSource
        {
            get { return _imageSource; }
            // A null value is stored as an empty string, so callers can call ImageSource.Equals
            // and IsNullOrWhiteSpace without a null check.
            set { SetProperty(ref _imageSource, value ?? string.Empty); }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        private string _type;
        public string Type
        {
            get { return _type; }
            set { SetProperty(ref _type, value); }
        }
    }
}
