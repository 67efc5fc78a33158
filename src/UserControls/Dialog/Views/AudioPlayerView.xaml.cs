/*
 * Drives the audio player dialog's content from messages on MessageSentEvent keyed for this view.
 * A message can name the Ctr region, or give Top and Left coordinates that move the hosting Prism
 * DialogWindow and reveal Grid; Unsubscribe removes the handler. Grid_MouseMove lets the user drag
 * the dialog by its content.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using System;
using Prism.Events;
using Prism.Regions;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObroLio.Resources.UserControls.Dialog.Views
{
    /// <summary>
    /// AudioPlayerView.xaml 的交互逻辑
    /// </summary>
    public partial class AudioPlayerView : UserControl
    {
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        public AudioPlayerView(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            RegionManager.SetRegionManager(this, _regionManager);
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived,
                 ThreadOption.PublisherThread, false,
                //只监听指定Key值的
                (msg) => msg.Key.Equals(PrismManager.AudioPlayerView));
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
                // A RegionName takes precedence: when it is present, any Top and Left in the same
                // message are ignored.
                if (dicParams.GetValueOrDefault("RegionName") is string regionName)
                {
                    RegionManager.SetRegionName(Ctr, regionName);
                }
                else
                {
                    // Both values must be boxed doubles; an int or a missing entry skips the move
                    // entirely, so Grid keeps whatever visibility it had.
                    if (dicParams.GetValueOrDefault("Top") is double top)
                    {
                        if (dicParams.GetValueOrDefault("Left") is double left)
                        {
                            // The handler runs on the publisher's thread, so the window and
                            // element changes are marshalled to the UI dispatcher.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                var parent = UIHelper.FindParent<Prism.Services.Dialogs.DialogWindow>(this);
                                // If the view is not yet inside a DialogWindow, nothing is moved
                                // and Grid is not shown.
                                if (parent is not null)
                                {
                                    parent.Top = top;
                                    parent.Left = left;
                                    Grid.Visibility = Visibility.Visible;
                                }
                            }));
                        }
                    }
                }
            }
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove throws unless the left button is down, so any other mouse move is ignored.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var parent = UIHelper.FindParent<Prism.Services.Dialogs.DialogWindow>(this);
            if (parent is not null)
            {
                parent.DragMove();
            }
        }
    }
}
