// Stand-in for the Downloader package (not served here): the download state that the program saves with Json.NET and resumes from.
using Newtonsoft.Json;

namespace Downloader;

public enum DownloadStatus { None, Created, Running, Stopped, Paused, Completed, Failed }

public class DownloadConfiguration
{
    public int BufferBlockSize { get; set; } = 8192;
    public int MaxTryAgainOnFailover { get; set; } = 5;
    public long MaximumBytesPerSecond { get; set; }
    public int ChunkCount { get; set; } = 1;
    public bool ParallelDownload { get; set; }
    public bool ClearPackageOnCompletionWithFailure { get; set; }
}

/// <summary>A byte range of the file; Position counts the bytes of it already written to disk.</summary>
public class Chunk
{
    public long Start { get; set; }
    public long End { get; set; } // -1: size unknown, read until the stream ends
    public long Position { get; set; }

    internal long Length => End < 0 ? -1 : End - Start + 1;
    internal bool IsDownloadCompleted => Length >= 0 && Position >= Length;
}

public class DownloadPackage
{
    public string Address { get; set; } = "";
    public long TotalFileSize { get; set; }
    public string FileName { get; set; } = "";
    public Chunk[] Chunks { get; set; } = [];
    public bool IsSupportDownloadInRange { get; set; }
    public double SaveProgress { get; set; }
    public DownloadStatus Status { get; set; }

    [JsonIgnore]
    public long ReceivedBytesSize => Chunks.Sum(c => c.Position);

    internal FileStream? Storage;

    public void Flush()
    {
        try { Storage?.Flush(true); } catch (ObjectDisposedException) { }
    }

    /// <summary>Keeps each chunk's position within what the file on disk can hold.</summary>
    public void Validate()
    {
        long onDisk = File.Exists(FileName) ? new FileInfo(FileName).Length : 0;
        foreach (var c in Chunks)
        {
            long max = Math.Max(0, onDisk - c.Start);
            if (c.Length >= 0) max = Math.Min(max, c.Length);
            c.Position = Math.Clamp(c.Position, 0, max);
        }
    }
}

public class DownloadStartedEventArgs(string fileName, long totalBytes) : EventArgs
{
    public string FileName { get; } = fileName;
    public long TotalBytesToReceive { get; } = totalBytes;
}

public class DownloadProgressChangedEventArgs : EventArgs
{
    public double ProgressPercentage { get; init; }
    public double BytesPerSecondSpeed { get; init; }
    public long ReceivedBytesSize { get; init; }
}
