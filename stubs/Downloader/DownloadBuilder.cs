// Stand-in for the Downloader package (not served here): the fluent builder and the one-file download it builds.
using System.ComponentModel;

namespace Downloader;

public interface IDownload
{
    DownloadStatus Status { get; }
    long DownloadedFileSize { get; }
    event EventHandler<DownloadStartedEventArgs>? DownloadStarted;
    event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;
    event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;
    Task StartAsync();
    void Stop();
}

public class DownloadBuilder
{
    string _url = "", _directory = "", _fileName = "";

    public static DownloadBuilder New() => new();
    public DownloadBuilder WithUrl(string url) { _url = url; return this; }
    public DownloadBuilder WithUrl(Uri? url) => WithUrl(url?.AbsoluteUri ?? "");
    public DownloadBuilder WithDirectory(string? directory) { _directory = directory ?? ""; return this; }
    public DownloadBuilder WithFileName(string fileName) { _fileName = fileName; return this; }
    public IDownload Build() => new Download(_url, Path.Combine(_directory, _fileName));

    // The events come from the inner DownloadService, so handlers may read it as the sender.
    sealed class Download(string url, string path) : IDownload
    {
        readonly DownloadService _service = new(new DownloadConfiguration());

        public DownloadStatus Status => _service.Status;
        public long DownloadedFileSize => _service.Package.ReceivedBytesSize;
        public event EventHandler<DownloadStartedEventArgs>? DownloadStarted { add => _service.DownloadStarted += value; remove => _service.DownloadStarted -= value; }
        public event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged { add => _service.DownloadProgressChanged += value; remove => _service.DownloadProgressChanged -= value; }
        public event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted { add => _service.DownloadFileCompleted += value; remove => _service.DownloadFileCompleted -= value; }
        public Task StartAsync() => _service.DownloadFileTaskAsync(url, path);
        public void Stop() => _service.Cancel();
    }
}
