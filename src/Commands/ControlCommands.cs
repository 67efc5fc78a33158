/*
 * Static WPF commands, bound from markup, that open a target through the shell, add drag-to-scroll
 * and wheel forwarding to controls, bring the main window forward, show the settings dialog, end
 * the process, or mark a routed event handled. The drag and wheel commands take a RoutedEventArgs
 * whose Source is the control, and they attach event handlers to that control each time they run.
 * The drag state lives in two static fields, so every ListView wired this way shares one anchor.
 * Each property builds a new command instance whenever it is read.
 */
using Downloader;
using ObroLio.Resources.Extensions;
using ObroLio.Resources.Helper;
using ObroLio.Resources.UserControls.FirstLevel.ViewModels;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Data.Sqlite;
using Microsoft.Windows.AppNotifications;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Linq;
using System.Net.Mail;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.VisualStyles;
using System.Windows.Input;

namespace ObroLio.Resources.Commands
{
    public static class ControlCommands
    {
        /// <summary>
        /// Pointer position relative to the ListView at the moment a drag is anchored, by a mouse
        /// press or by re-entry with the left button held.
        /// </summary>
        static Point Start;
        /// <summary>
        /// Scroll offset captured together with Start; MouseMove computes the new offset from this
        /// value, not from the current one.
        /// </summary>
        static double HorizontalOffset;

        /// <summary>
        /// The parameter is formatted with string interpolation, and UseShellExecute lets the shell
        /// open a path or URL in its associated program.
        /// </summary>
        public static DelegateCommand<object> ProcessStartCommand 
            => new(p => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"{p}") { UseShellExecute = true }));

        public static DelegateCommand<object> LstDargHorizontalCommand
        {
            get
            {
                // Each execution adds another set of four handlers; running it again on the same
                // ListView stacks a second set.
                return new(p =>
                {
                    if (p is RoutedEventArgs args)
                    {
                        if (args.Source is ListView lst)
                        {
                            lst.PreviewMouseDown += (sender, e) =>
                            {
                                if (sender is ListView listView)
                                {
                                    // Only the first ScrollViewer that FindChildren yields is
                                    // scrolled; without one, the press does not anchor a drag.
                                    var scrollViewer = UIHelper
                                                .FindChildren<ScrollViewer>(listView)
                                                .FirstOrDefault();
                                    if (scrollViewer != null)
                                    {
                                        Start = e.GetPosition(listView);
                                        HorizontalOffset = scrollViewer.HorizontalOffset;
                                    }
                                }
                            };
                            // Re-anchors when the pointer comes back with the button held, so the
                            // drag resumes from the entry point instead of jumping by the distance
                            // moved outside.
                            lst.MouseEnter += (sender, e) =>
                            {
                                if (e.LeftButton == MouseButtonState.Pressed) 
                                {
                                    if (sender is ListView listView)
                                    {
                                        var scrollViewer = UIHelper
                                                    .FindChildren<ScrollViewer>(listView)
                                                    .FirstOrDefault();
                                        if (scrollViewer != null)
                                        {
                                            Start = e.GetPosition(listView);
                                            HorizontalOffset = scrollViewer.HorizontalOffset;
                                        }
                                    }
                                }
                            }; 
                            lst.MouseMove += (sender, e) =>
                            {
                                if (e.LeftButton == MouseButtonState.Pressed)
                                {
                                    if (sender is ListView listView)
                                    {
                                        var scrollViewer = UIHelper
                                                    .FindChildren<ScrollViewer>(listView)
                                                    .FirstOrDefault();
                                        if (scrollViewer != null)
                                        {
                                            // Example: anchor X=100 at offset 50; moving to X=70
                                            // gives Marolis.X=-30, so the offset becomes 30+50=80
                                            // and the content follows the pointer to the left.
                                            var Marolis = e.GetPosition(listView) - Start;
                                            scrollViewer.ScrollToHorizontalOffset(-Marolis.X + HorizontalOffset);
                                        }
                                    }
                                }
                            };
                            lst.PreviewMouseWheel += (sender, e) =>
                            {
                                if (sender is ListView listView)
                                {
                                    //向ListView ScrollViewer Bubble 消息
                                    var parent = UIHelper.FindParent<ScrollViewer>(listView);
                                    // With no ScrollViewer returned, the wheel is left to the
                                    // ListView's own handling.
                                    if (parent != null)
                                    {
                                        // A bubbling MouseWheel raised on the outer ScrollViewer
                                        // scrolls the page, and marking the preview handled keeps
                                        // the list's inner viewer from consuming the wheel.
                                        var eventBubble = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                                        {
                                            RoutedEvent = UIElement.MouseWheelEvent,
                                            Source = sender,
                                        };
                                        parent.RaiseEvent(eventBubble);
                                        e.Handled = true;
                                    }
                                }
                            }; 
                        }
                    } 
                });
            }
        }

        //设置窗口显示到最上面
        public static DelegateCommand SetWindowToForegroundCommand
            => new(() =>
                   {
                       // Does nothing when no main window exists yet.
                       if (Application.Current.MainWindow != null)
                       {
                           // The window is unhidden and restored from minimized before the
                           // foreground call, because a hidden or minimized window would not come
                           // forward.
                           if (Application.Current.MainWindow.Visibility == Visibility.Hidden) //程序运行中
                           {
                               Application.Current.MainWindow.Visibility = Visibility.Visible;
                           }
                           if (Application.Current.MainWindow.WindowState == WindowState.Minimized) //窗口最小化
                           {
                               Application.Current.MainWindow.WindowState = WindowState.Normal;
                           }
                           HandyControl.Tools.WindowHelper.SetWindowToForeground(Application.Current.MainWindow); //修改窗口位置
                       }
                   });
        public static DelegateCommand SettingCommand 
            => new(() =>
            {
                if (Application.Current.MainWindow != null)
                {
                    HandyControl.Tools.WindowHelper.SetWindowToForeground(Application.Current.MainWindow);
                }
                // The dialog service comes from the static field on FileInfoMenuViewModel;
                // SettingHomeView is passed under the key "value", and the null callback ignores
                // the dialog result.
                FileInfoMenuViewModel._dialog2.ShowDialog(PrismManager.SettingView, new DialogParameters() { { "value", PrismManager.SettingHomeView } }, null);
            });
        public static DelegateCommand ExitCommand 
            => new(() =>
            {
                // Kill ends the process at once, without the normal application shutdown.
                System.Diagnostics.Process.GetCurrentProcess().Kill(); //在结束我们的私人进程
                Environment.Exit(0);
            });

        public static DelegateCommand<object> EventArgsHandleCommand
            => new(p =>
            {
                // Only a RoutedEventArgs is marked handled, and any other parameter is ignored;
                // after that, routing reaches only handlers registered for handled events.
                if(p is RoutedEventArgs e)
                {
                    e.Handled = true;
                }
            });

        //拦截Panel MouseWheel 向下传递事件
        public static DelegateCommand<object> PanelLoadedWheelInterceptCommand
        {
            get
            {
                return new(p =>
                {
                    Panel panel;
                    // Nothing is attached unless the parameter is a RoutedEventArgs whose Source
                    // is a Panel.
                    if (p is RoutedEventArgs e)
                    {
                        var s = e.Source;
                        if (s is Panel pl)
                        {
                            panel = pl;
                            // Re-raises the wheel as a bubbling MouseWheel on the panel itself.
                            // The preview event is marked handled, so children do not receive it
                            // as well.
                            panel.PreviewMouseWheel += (sender, e) =>
                            {
                                var eventBubble = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                                {
                                    RoutedEvent = UIElement.MouseWheelEvent,
                                    Source = sender,
                                };
                                // Because the event is raised on the panel itself, its ancestors
                                // receive the wheel as a bubbled MouseWheel that comes from the
                                // panel.
                                panel.RaiseEvent(eventBubble);
                                e.Handled = true;
                            };
                        }

                    }
                });
            }
        }
    }
}
