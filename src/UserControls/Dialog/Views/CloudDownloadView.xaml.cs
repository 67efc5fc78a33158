/*
 * Hosts the cloud download dialog's region and decides how to close the dialog when asked.
 * Messages on MessageSentEvent under this view's key may name the Ctr region, detach the handler
 * via Unsubscribe, or carry TxtUrl to request closing. The dialog is not closed here; instead,
 * RequestClose is published to the view model's key. When the TxtUrl text box holds text, the
 * AskAboutView dialog first asks the user whether to discard it.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// CloudDownloadView.xaml 的交互逻辑
    /// </summary>
    public partial class CloudDownloadView : UserControl
    {
        /// <summary>
        /// Used only to show the discard confirmation before closing.
        /// </summary>
        private readonly IDialogService _dialog;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        public CloudDownloadView(IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialog)
        {
            InitializeComponent();
            _dialog = dialog;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            RegionManager.SetRegionManager(this, _regionManager);
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
                ThreadOption.PublisherThread, false,
               //只监听指定Key值的
               (msg) => msg.Key.Equals(PrismManager.CloudDownloadView));

        }
        
        private void OnMessageReceived(KeyDictionary message)
        {

            if (message.Value is Dictionary<string, object> dicParams)
            {
                if (dicParams.ContainsKey("Unsubscribe"))
                {
                    _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
                    return;
                }
                if (dicParams.GetValueOrDefault("RegionName") is string regionName)
                {
                    RegionManager.SetRegionName(Ctr, regionName);
                }
                else
                {
                    // The value of the TxtUrl entry is not read; its presence means the dialog
                    // should close, and the text is taken from the live control instead.
                    if (dicParams.ContainsKey("TxtUrl"))
                    {
                        // The text box is located by name among this view's descendant TextBoxes,
                        // and the first match is used.
                        var control = UIHelper.FindChildren<TextBox>(this)
                            .FirstOrDefault(x => x.Name.Equals("TxtUrl"));
                        if(control is not null)
                        {
                            // Whitespace-only input counts as empty, so "   " closes without
                            // asking.
                            if (!string.IsNullOrWhiteSpace(control.Text))
                            {
                                _dialog.ShowDialog(PrismManager.AskAboutView,
                               new DialogParameters
                               {
                                        { "value", "Are you Discard the entered content?" }
                               },
                               (args) =>
                               {
                                   // Any answer other than Yes leaves the dialog open with its
                                   // text unchanged.
                                   if (args.Result == ButtonResult.Yes)
                                   {
                                       // ButtonResult.No is passed as the close result the view
                                       // model should report.
                                       _eventAggregator.GetEvent<MessageSentEvent>()
                                            .Publish(new KeyDictionary(PrismManager.CloudDownloadViewModel,
                                                new Dictionary<string, object>
                                                {
                                                                    { "RequestClose", ButtonResult.No },//自定义一个关闭按钮
                                                }));
                                   }
                               });
                            }
                            else
                            {
                                // Empty input is discarded without a prompt.
                                _eventAggregator.GetEvent<MessageSentEvent>()
                                 .Publish(new KeyDictionary(PrismManager.CloudDownloadViewModel,
                                     new Dictionary<string, object>
                                     {
                                        { "RequestClose", ButtonResult.No },//自定义一个关闭按钮
                                     }));
                            }
                        }
                        else
                        {
                            // If no TxtUrl control is found, there is nothing to lose, so the
                            // close request is sent at once.
                            _eventAggregator.GetEvent<MessageSentEvent>()
                    .Publish(new KeyDictionary(PrismManager.CloudDownloadViewModel,
                        new Dictionary<string, object>
                        {
                            { "RequestClose", ButtonResult.No },//自定义一个关闭按钮
                        }));
                        }
                        
                    }
                    
                }
            }
        }
    }
}
