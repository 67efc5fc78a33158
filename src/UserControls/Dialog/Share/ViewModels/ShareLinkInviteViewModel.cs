/*
 * Creates a share link for one file and hands it on to a success view. Navigation supplies the
 * file, which is stored here, and a title for it is published to the share host view model. The
 * generate command starts the share request, hands it to the loading dialog, and parses the reply.
 * On success it copies the link to the clipboard and publishes a navigation request carrying the
 * parsed link. A failed parse, or an exception while copying or publishing, shows a tooltip
 * instead.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ObroLio.Resources.UserControls.Dialog.Share.ViewModels
{
    internal class ShareLinkInviteViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// The command is built once and reads FileInfo, Index and AccessIndex only when it runs,
        /// so it uses whatever the view has bound at that moment.
        /// </summary>
        public ShareLinkInviteViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            LinkGenerateCommand = new DelegateCommand<object>(p =>
            {
                // With no file stored, running the command does nothing; OnNavigatedTo only stores
                // a file when the "fileInfo" parameter is present.
                if (FileInfo != null)
                {
                    // File_shareAsync is called while the dialog parameters are being built, so
                    // the loading dialog receives the returned task. Index is mapped before the
                    // call: 0 gives 1, 1 gives 7, and 2 or any other value gives 0. For example,
                    // Index 1 sends 7. AccessIndex is passed through unchanged.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        {
                            "task",
                            FbInterface.File_shareAsync
                            (
                                new[] { FileInfo.fid_original },
                                FileInfo.uid_original,
                                0,
                                Index switch
                                {
                                    0 => 1,
                                    1 => 7,
                                    2 => 0,
                                    _ => 0
                                },
                                1,
                                AccessIndex,
                                0
                            )
                        }
                    }, args =>
                    {
                        // Yes is the result the loading dialog uses when its task has finished,
                        // not a cancel, so only a finished request is analysed.
                        if (args.Result == ButtonResult.Yes)
                        {
                            // A null result means parsing failed, and the out message then carries
                            // what the tooltip below shows.
                            ShareLinkModel _result = IFHandle.Analyze<ShareLinkModel>(
                                    args.Parameters.GetValue<string>("request"), out CodeMsgModel msg,
                                    "");
                            if (_result != null)
                            {
                                try
                                {
                                    // Clipboard.SetText throws on a null or empty string or when
                                    // the clipboard is busy. In that case the publish below is
                                    // skipped and the catch shows the exception text.
                                    Clipboard.SetText(_result.link);

                                    // The "value" entry is what
                                    // ShareLinkSuccessViewModel.OnNavigatedTo reads back as its
                                    // Link.
                                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(
                                        new KeyDictionary(
                                            PrismManager.ShareViewModel,
                                            new Dictionary<string, object>
                                            {
                                                {"ShareNavigation", PrismManager.ShareLinkSuccessView},
                                                {"value", _result},
                                            }));
                                }
                                catch (Exception ex)
                                {
                                    // The exception text is wrapped in a message with code 0.
                                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                    {
                                        {"Msg", new CodeMsgModel {code = 0, msg = ex.Message}}
                                    });
                                }
                            }
                            else
                            {
                                // IsConfirm is set only for a failed request; the exception
                                // tooltip above does not set it.
                                _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                                {
                                    {"Msg", msg},
                                    {"IsConfirm", true}
                                });
                            }
                        }
                    });
                }
            });
        }

        public FileInfoModel FileInfo
        {
            get => _fileInfo;
            set => SetProperty(ref _fileInfo, value);
        }

        /// <summary>
        /// Index chooses the value sent in the share call through the switch in the constructor.
        /// </summary>
        public int Index
        {
            get => _index;
            set => SetProperty(ref _index, value);
        }

        public int AccessIndex
        {
            get => _accessIndex;
            set => SetProperty(ref _accessIndex, value);
        }

        public DelegateCommand<object> LinkGenerateCommand { get; set; }

        private FileInfoModel _fileInfo;
        private int _index;
        /// <summary>
        /// AccessIndex starts at 1, so a generate without any access choice sends 1.
        /// </summary>
        private int _accessIndex = 1;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// KeepAlive false and IsNavigationTarget false make the region discard this instance and
        /// build a new one on each navigation, so no file carries over between visits.
        /// </summary>
        public bool KeepAlive => false;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// A missing "fileInfo" parameter leaves FileInfo unset and publishes no title. For
        /// example, a file named report.pdf produces the title Share "report.pdf".
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            FileInfoModel _fileInfo = navigationContext.Parameters.GetValue<FileInfoModel>("fileInfo");

            if (_fileInfo != null)
            {
                FileInfo = _fileInfo;

                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(
                    PrismManager.ShareViewModel,
                    new Dictionary<string, object> { { "Title", "Share \"" + FileInfo?.file_name + "\"" } }));
            }
        }
    }
}
