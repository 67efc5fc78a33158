/*
 * Lets the user step the subtitle delay one second at a time on a horizontally scrolling strip of
 * whole-second values. A property message builds a 21-item strip centred on the current delay, and
 * the list's Loaded command captures its ScrollViewer. The wheel command grows the strip at one
 * end, selects the item under the current offset and writes that value back as the delay. The
 * offset field and the strip index are tied together: each item counts as 60 offset units, and the
 * selected index is offset / 60 + 5.
 */
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels
{
    class SubtitleDelayRecommendViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        public SubtitlePropertyModel SubtitleProperty { get; set; }
        /// <summary>
        /// Captured from the ListView on load. Until then it is null, and scrolling calls are
        /// skipped.
        /// </summary>
        public ScrollViewer SVSeconds { get; set; }

        public DelegateCommand<object> UnloadedCommand { get; set; }

        public DelegateCommand<object> LstSecondsLoadedCommand { get; set; }

        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }

        public DelegateCommand<object> StartListViewWheelCommand { get; set; }

        /// <summary>
        /// Scroll position of the strip. Dividing by 60 and adding 5 gives the selected index, so
        /// 300 maps to index 10, the middle of the initial 21 items.
        /// </summary>
        private double HorizontalOffsetSeconds;
        private ObservableCollection<SubtitleDelayItemModel> _seconds;
        public ObservableCollection<SubtitleDelayItemModel> Seconds
        {
            get
            {
                return _seconds;
            }
            set
            {
                SetProperty(ref _seconds, value);
            }
        }

        public SubtitleDelayRecommendViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, option: ThreadOption.PublisherThread, keepSubscriberReferenceAlive: false,
                filter: (KeyDictionary msg) =>
                {
                    return msg.Key.Equals(PrismManager.SubtitleDelayRecommendViewModel);
                });

            UnloadedCommand = new DelegateCommand<object>((p) =>
            {
                _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });

            SubtitleFunctionSwitchCommand = new DelegateCommand<object>((p) =>
            {
                // Passes the parameter through unchanged as the name of the view to switch to.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel,
                    new Dictionary<string, object>
                    {
                        { "SubtitleSwitch",p}
                    }));
            });

            LstSecondsLoadedCommand = new DelegateCommand<object>((p) =>
            {
                if (p is RoutedEventArgs arg)
                {
                    if (arg.Source is ListView listView)
                    {
                        if (UIHelper.FindChildren<ScrollViewer>(listView).FirstOrDefault() is ScrollViewer sv)
                        {
                            SVSeconds = sv;
                            // If a property message built the strip before the list loaded, the
                            // offset and selection are set here. Otherwise the message handler
                            // sets them once the viewer exists. Starting from 0, adding 300 gives
                            // index 300/60+5 = 10, the item equal to the current delay.
                            if (Seconds != null)
                            {
                                HorizontalOffsetSeconds += 300;

                                Seconds[10].IsSelected = true;
                                SVSeconds.ScrollToHorizontalOffset(HorizontalOffsetSeconds);
                            }
                        }
                    }
                }
            });

            // Each instance has one lock object, captured by the command, so wheel steps and
            // button steps on this strip run one at a time.
            object monitor = new object();
            StartListViewWheelCommand = new DelegateCommand<object>((p) =>
            {
                lock (monitor)
                {
                    if (Seconds != null)
                    {
                        if (p is MouseWheelEventArgs e)
                        {
                            // A negative Delta lowers the delay. A value one below the first is
                            // inserted at the front, which shifts every item right, so the
                            // unchanged offset now points at a value one second lower. For delay 3
                            // the strip is -7..13 with 3 at index 10; after the insert, index 10
                            // holds 2.
                            if (e.Delta < 0)
                            {
                                Seconds.Insert(0, new SubtitleDelayItemModel { delay = Seconds.First().delay - 1 });
                                Seconds[(int)HorizontalOffsetSeconds / 60 + 5].IsSelected = true;
                            }
                            else
                            {
                                // Raising the delay appends a value one above the last and moves
                                // the offset by one item, so the index advances by one. Offset 360
                                // gives index 11, which holds 4 when the strip started at -7.
                                Seconds.Add(new SubtitleDelayItemModel { delay = Seconds.Last().delay + 1 });
                                HorizontalOffsetSeconds += 60;

                                Seconds[(int)HorizontalOffsetSeconds / 60 + 5].IsSelected = true;
                                if (SVSeconds != null)
                                {
                                    SVSeconds.ScrollToHorizontalOffset(HorizontalOffsetSeconds);
                                }
                            }

                        }
                        else
                        {
                            // Buttons send strings. "Forward" takes the same path as a downward
                            // wheel step, and any other string takes the upward one. Other
                            // parameter types change nothing here but still reach the delay update
                            // below.
                            if (p is string str)
                            {
                                if (str.Equals("Forward"))
                                {
                                    Seconds.Insert(0, new SubtitleDelayItemModel { delay = Seconds.First().delay - 1 });
                                    Seconds[(int)HorizontalOffsetSeconds / 60 + 5].IsSelected = true;
                                }
                                else
                                {
                                    Seconds.Add(new SubtitleDelayItemModel { delay = Seconds.Last().delay + 1 });
                                    HorizontalOffsetSeconds += 60;

                                    Seconds[(int)HorizontalOffsetSeconds / 60 + 5].IsSelected = true;
                                    if (SVSeconds != null)
                                    {
                                        SVSeconds.ScrollToHorizontalOffset(HorizontalOffsetSeconds);
                                    }
                                }
                            }
                        }

                        if (SubtitleProperty != null)
                        {
                            // The value under the offset becomes the delay, in seconds, on the
                            // shared property model. It is persisted by subtitle id only when the
                            // item has a positive sid.
                            var seconds = Seconds[(int)HorizontalOffsetSeconds / 60 + 5].delay;
                            SubtitleProperty.Delay = TimeSpan.FromSeconds(seconds);

                            if (SubtitleProperty.Item is SubtitleItemModel entity
                                && entity.sid > 0)
                            {
                                SubtitleDelayHelper.PersistDelay(entity.sid, seconds);
                            }
                        }
                    }
                }
            });
        }

        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is Dictionary<string, object> keyValuePairs)
            {
                if (keyValuePairs.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleProperty)
                {
                    SubtitleProperty = subtitleProperty;
                    // Builds 21 consecutive seconds, from the current delay minus 10 to plus 10.
                    // The int cast truncates fractions, so a delay of 2.7 s gives -8..12 with 2 at
                    // index 10.
                    Seconds = new ObservableCollection<SubtitleDelayItemModel>((Enumerable.Range((int)SubtitleProperty.Delay.TotalSeconds - 10, 21)).Cast<int>().Select(second => new SubtitleDelayItemModel { delay = second }));
                    if (SVSeconds != null)
                    {
                        // The offset is set, not added to, so every property message centres the
                        // rebuilt list at five items.
                        HorizontalOffsetSeconds = 300;

                        Seconds[10].IsSelected = true;
                        SVSeconds.ScrollToHorizontalOffset(HorizontalOffsetSeconds);
                    }
                }
            }
        }
    }
}
