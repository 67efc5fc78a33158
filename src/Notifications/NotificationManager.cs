using ObroLio.Notifications;
using Microsoft.Windows.AppNotifications;

namespace ObroLio.Resources.Notifications
{
    /// <summary>
    /// Registers the process for toast activation, so a toast clicked while the app runs reaches
    /// the main window. A click that launches the app is read by App from the activation
    /// arguments instead.
    /// </summary>
    internal class NotificationManager
    {
        private bool _isRegistered;

        public void Init()
        {
            // The handler is attached before Register so no click in between is lost.
            AppNotificationManager.Default.NotificationInvoked += OnNotificationInvoked;
            AppNotificationManager.Default.Register();
            _isRegistered = true;
        }

        public void Unregister()
        {
            if (!_isRegistered)
                return;

            AppNotificationManager.Default.NotificationInvoked -= OnNotificationInvoked;
            AppNotificationManager.Default.Unregister();
            _isRegistered = false;
        }

        private void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
        {
            // The server's toasts carry their payload under "content"; any other toast did not
            // come from this app.
            if (args.Arguments.ContainsKey(Common.contentTag))
            {
                ToastWithText.NotificationReceived(args);
            }
        }
    }
}
