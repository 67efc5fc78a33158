/*
 * Backs the page that sets the order of video qualities. Each visit copies the global quality
 * list, or a default list of eight qualities when none is stored, into an observable collection
 * the user reorders by drag and drop. One command receives both the "Save" string and raw mouse
 * and drag event args: a button press records the start point, a move past the system drag
 * threshold starts a drag carrying the row's item, and a drop moves that item to the target's
 * place. "Save" writes the order back and asks the settings shell to go back; leaving any other
 * way drops the change, as the collection is rebuilt on every visit.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Mvvm;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using Prism.Commands;
using System.Windows;
using ObroLio.Resources.Models;
using System.Windows.Input;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Extensions;

namespace ObroLio.Resources.UserControls.Dialog.Setting.ViewModels
{
    class SettingQualityViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private ObservableCollection<SettingQuality> _quality;
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;

        public SettingQualityViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;
            // Captured by the command's closure, so it keeps the last button-press position,
            // relative to the window root, between calls.
            var pre = new Point();
            ActionCommand = new DelegateCommand<object>(p =>
            {
                //保存
                if (p.Equals("Save"))
                {
                    // ToList stores a new list, so later edits to the collection do not reach the
                    // saved order; the items themselves are shared.
                    App.GlobalVariable.SettingConstant.Quality = Quality.ToList();
                    _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new System.Collections.Generic.Dictionary<string, object>() { { "Journal", "GoBack" } }));
                    return;
                }

                // MouseButtonEventArgs derives from MouseEventArgs, so it must be tested first or
                // button presses would be handled as moves.
                if (p is MouseButtonEventArgs mouse)
                {
                    mouse.Handled = true;
                    pre = mouse.GetPosition(null);
                }
                else if (p is MouseEventArgs mouseevent)
                {
                    //拖拽
                    if (mouseevent.OriginalSource is FrameworkElement element)
                    {
                        var cell = element.DataContext as SettingQuality;
                        if (cell != null)
                        {
                            if (mouseevent.LeftButton == MouseButtonState.Pressed)
                            {
                                // Difference between the press point and the current point; a drag
                                // starts once either axis exceeds the system minimum distance.
                                var vec = pre - mouseevent.GetPosition(null);
                                if (System.Math.Abs(vec.X) > SystemParameters.MinimumHorizontalDragDistance ||
                                    System.Math.Abs(vec.Y) > SystemParameters.MinimumVerticalDragDistance)
                                {
                                    // Carries the SettingQuality row itself as the drag data,
                                    // which the drop branch reads back by type.
                                    DragDrop.DoDragDrop(element, cell, DragDropEffects.Move);
                                }
                            }
                        }
                    }
                }
                else if (p is DragEventArgs drag)
                {
                    //拖拽到
                    if (drag.Data.GetData(typeof(SettingQuality)) is SettingQuality order)
                    {
                        // Drops onto something that is not a quality row, or onto the dragged row
                        // itself, change nothing.
                        if (drag.OriginalSource is not FrameworkElement element)
                            return;

                        if (element.DataContext is not SettingQuality target)
                            return;

                        if (ReferenceEquals(order, target))
                            return;

                        // The target's original index is taken before removal, so the item lands
                        // before the target when moved up and after it when moved down.
                        var to = Quality.IndexOf(target);
                        // Example with A, B, C, D and A dropped on C: to is 2, removal gives B, C,
                        // D, insertion at 2 gives B, C, A, D.
                        Quality.Remove(order);
                        Quality.Insert(to, order);
                    }
                }
            });
        }

        public ObservableCollection<SettingQuality> Quality
        {
            get { return _quality; }
            set { SetProperty(ref _quality, value); }
        }

        public DelegateCommand<object> ActionCommand { get; set; }

        public bool KeepAlive
        {
            get { return false; }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SettingViewModel, new System.Collections.Generic.Dictionary<string, object>() { { "Title", "Folder Video" } }));

            // The default list is used only when the stored list is null; an empty stored list
            // gives an empty page. Defaults run from ORG down to ThreeP.
            Quality = new ObservableCollection<SettingQuality>(App.GlobalVariable.SettingConstant.Quality ?? new List<SettingQuality>()
            {
                new SettingQuality() { Quality = VideoQualityEnum.ORG },
                new SettingQuality() { Quality = VideoQualityEnum.EightK },
                new SettingQuality() { Quality = VideoQualityEnum.FourK },
                new SettingQuality() { Quality = VideoQualityEnum.TwoK },
                new SettingQuality() { Quality = VideoQualityEnum.OneK },
                new SettingQuality() { Quality = VideoQualityEnum.SevenP },
                new SettingQuality() { Quality = VideoQualityEnum.FourP },
                new SettingQuality() { Quality = VideoQualityEnum.ThreeP }
            });
        }
    }
}
