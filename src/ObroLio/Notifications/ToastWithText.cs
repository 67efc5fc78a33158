/*
 * Builds and shows a two-line toast tagged with its scenario number, and handles activation by
 * reading the content argument, turning underscores back into '=', Base64-decoding it and passing
 * the text to the main window's view model on the UI thread. Any failure during activation is
 * swallowed.
 */
using ObroLio.Resources.Helper;
using ObroLio.ViewModels;
using ObroLio.Views;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Threading;

namespace ObroLio.Notifications
{
    internal class ToastWithText
    {
        public const int ScenarioId = 3;
        public const string ScenarioName = "Example cloud toast notification";   //This is displayed to the user
        public static bool SendToast()
        {
            var appNotification = new AppNotificationBuilder()
               .AddArgument(Common.scenarioTag, ScenarioId.ToString())
               .AddText(ScenarioName)
               .AddText("This is an example cloud notification using XML")
               .BuildNotification();
            AppNotificationManager.Default.Show(appNotification);
            // A zero Id is treated as a failed show.
            return appNotification.Id != 0;
        }

        public static void NotificationReceived(AppNotificationActivatedEventArgs notificationActivatedEventArgs)
        {
            try
            {
                var content = notificationActivatedEventArgs.Arguments[Common.contentTag];
                // Base64 uses '=' only for padding, so this restores padding written as
                // underscores.
                content = content.Replace('_', '=');
                content = JsonEncryption.UnBase64String(content);
                // Invoke blocks until the UI thread runs this; if the main window or its
                // DataContext is another type, nothing happens.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (Application.Current.MainWindow is FebMainWindow febMainWindow)
                    {
                        if (febMainWindow.DataContext is FebMainWindowViewModel febMainWindowViewModel)
                        {
                            febMainWindowViewModel.NotificationHandle(content);
                        }
                    }
                }));
            }
            catch { }
        }



    }
}
