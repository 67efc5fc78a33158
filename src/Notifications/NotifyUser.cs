/*
 * Static hooks for toast and notification events; every method body is empty, so any call has no
 * effect.
 */
namespace ObroLio.Resources.Notifications
{
    internal class NotifyUser
    {
        public static void CouldNotSendToast()
        {
        }

        public static void ToastSentSuccessfully()
        {
        }

        public static void AppLaunchedFromNotification()
        {
        }

        public static void NotificationReceived()
        {
        }

        public static void UnrecognizedToastOriginator()
        {
        }
    }
}
