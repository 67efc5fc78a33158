// Stand-in for the Windows App SDK app notifications (toasts). An unpackaged process here has no
// notification platform: Show displays nothing and the notification keeps Id 0.
using System.Collections.Generic;

namespace Microsoft.Windows.AppNotifications
{
    public sealed class AppNotification
    {
        public uint Id { get; set; }
    }

    public sealed class AppNotificationManager
    {
        public static AppNotificationManager Default { get; } = new();

        // No toast is ever shown, so none is clicked: the event is never raised.
        public event global::Windows.Foundation.TypedEventHandler<AppNotificationManager, AppNotificationActivatedEventArgs>? NotificationInvoked
        {
            add { }
            remove { }
        }

        public void Register()
        {
        }

        public void Unregister()
        {
        }

        public void Show(AppNotification notification)
        {
        }
    }

    public sealed class AppNotificationActivatedEventArgs
    {
        public IDictionary<string, string> Arguments { get; init; } = new Dictionary<string, string>();
    }
}

namespace Microsoft.Windows.AppNotifications.Builder
{
    public sealed class AppNotificationBuilder
    {
        public AppNotificationBuilder AddArgument(string key, string value) => this;

        public AppNotificationBuilder AddText(string text) => this;

        public AppNotification BuildNotification() => new();
    }
}
