/*
 * Two plain event-argument classes carry progress and completion data for an HLS download; they
 * hold only values set by whoever raises the events.
 */
using System;
using System.Net.Http;

namespace ObroLio.Resources.Helper
{
    public class HLSDownloadProgressEventArgs : EventArgs
    {
        public double ProgressPercentage { get; set; }
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
        /// <summary>
        /// Nullable, so it stays null unless a value is set.
        /// </summary>
        public long? KnownAudioBytes { get; set; }
    }

    public class HLSDownloadCompletedEventArgs : EventArgs
    {
        public bool Success { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Message { get; set; } = string.Empty;
        public bool IsLinkExpired { get; set; }
        public bool IsCancelledByUser { get; set; }
    }

}
