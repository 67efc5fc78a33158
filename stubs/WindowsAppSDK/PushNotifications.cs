// Stand-in for the Windows App SDK push notifications (WNS). Push is not supported here: a channel
// request ends in CompletedFailure with no channel.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Microsoft.Windows.PushNotifications
{
    public enum PushNotificationChannelStatus
    {
        InProgress,
        InProgressRetry,
        CompletedSuccess,
        CompletedFailure
    }

    public struct PushNotificationCreateChannelStatus
    {
        public PushNotificationChannelStatus status;
        public uint retryCount;
    }

    public sealed class PushNotificationChannel
    {
        public Uri Uri { get; init; } = null!;
    }

    public sealed class PushNotificationCreateChannelResult
    {
        public PushNotificationChannel? Channel { get; init; }
        public Exception? ExtendedError { get; init; }
        public PushNotificationChannelStatus Status { get; init; }
    }

    public sealed class PushNotificationManager
    {
        public static PushNotificationManager Default { get; } = new();

        /// <summary>
        /// Always false here; the Windows App SDK returns true where the system and package support
        /// push.
        /// </summary>
        public static bool IsSupported() => false;

        public IAsyncOperationWithProgress<PushNotificationCreateChannelResult, PushNotificationCreateChannelStatus> CreateChannelAsync(Guid remoteId) =>
            new CompletedOperation<PushNotificationCreateChannelResult, PushNotificationCreateChannelStatus>(new PushNotificationCreateChannelResult
            {
                Status = PushNotificationChannelStatus.CompletedFailure,
                ExtendedError = new NotSupportedException("Push notifications are not supported in this process.")
            });
    }

    internal sealed class CompletedOperation<TResult, TProgress>(TResult result) : IAsyncOperationWithProgress<TResult, TProgress>
    {
        public AsyncOperationProgressHandler<TResult, TProgress>? Progress { get; set; }

        public void Cancel()
        {
        }

        public TaskAwaiter<TResult> GetAwaiter() => Task.FromResult(result).GetAwaiter();
    }
}
