/*
 * Obtains a Windows push notification channel through the Windows App SDK PushNotificationManager.
 * RequestChannelAsync creates the channel for RemoteId, traces its progress, and returns the
 * channel on success or null on failure. RequestChannel wraps it with a five-minute limit and also
 * returns null if that limit passes first.
 */
using Microsoft.Windows.PushNotifications;
using System;
using System.Threading.Tasks;

namespace ObroLio.Resources.Notifications
{
    public class PushNotificationHelper
    {
        // Use your own WNS app registration RemoteId or keep the current placeholder value
        public static readonly Guid RemoteId = new Guid("00000000-0000-0000-0000-000000000000");

        public static async Task<PushNotificationChannel> RequestChannelAsync()
        {
            var channelOperation = PushNotificationManager.Default.CreateChannelAsync(RemoteId);
            // Progress reports only trace the in-progress and retry states; they do not affect the
            // result.
            channelOperation.Progress += (sender, progress) =>
            {
                if (progress.status == PushNotificationChannelStatus.InProgress)
                {
                    System.Diagnostics.Trace.WriteLine("\nWNS Channel URI request is in progress.");
                }
                else if (progress.status == PushNotificationChannelStatus.InProgressRetry)
                {
                    System.Diagnostics.Trace.WriteLine($"\nThe WNS Channel URI request is in back-off retry mode because of a retryable error! Expect delays in acquiring it. RetryCount = {progress.retryCount}");
                }
            };
            // Awaiting the operation yields the final status, which is one of the completed states
            // handled below.
            var result = await channelOperation;
            if (result.Status == PushNotificationChannelStatus.CompletedSuccess) // CompletedSuccess
            {
                var channel = result.Channel;
                System.Diagnostics.Trace.WriteLine($"\nWNS Channel URI: {channel.Uri}");
                return channel;
            }
            else if (result.Status == PushNotificationChannelStatus.CompletedFailure) // CompletedFailure
            {
                System.Diagnostics.Trace.WriteLine($"We hit a critical non-retryable error with the WNS Channel URI request: {result.ExtendedError.Message}");
                // A non-retryable failure gives null, so callers must test the result for null
                // rather than catch an exception.
                return null;
            }
            else
            {
                System.Diagnostics.Trace.WriteLine($"Some other failure occurred: {result.ExtendedError.Message}");
                return null;
            }
        }

        public static async Task<PushNotificationChannel> RequestChannel()
        {
            Task<PushNotificationChannel> requestTask = RequestChannelAsync();
            // WhenAny finishes at whichever comes first, the request or five minutes; it does not
            // rethrow an exception from the request.
            await Task.WhenAny(requestTask, Task.Delay(TimeSpan.FromMinutes(5)));
            // Still running after the delay, faulted or cancelled all count as failure here, so an
            // exception from the request becomes a null return.
            if (requestTask.Status != TaskStatus.RanToCompletion)
            {
                requestTask.AsAsyncOperation().Cancel();
                return null;
            }
            // The task has already completed, so this returns its result without waiting; the
            // result can still be null.
            return await requestTask;
        }
    }
}
