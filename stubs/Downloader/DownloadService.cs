// Stand-in for the Downloader package (not served here): HTTP download in ranged chunks written at their offsets,
// with throttling, retries, pause/resume and a resumable package.
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Win32.SafeHandles;

namespace Downloader;

public class DownloadService(DownloadConfiguration options)
{
    static readonly HttpClient Http = new();

    readonly object _lock = new();
    readonly Stopwatch _clock = new();
    CancellationTokenSource _cts = new();
    CancellationTokenSource _pauseCts = new();
    TaskCompletionSource _resumed = Released();
    Task? _task;
    long _throttleBytes, _speedBytes, _speedMark;
    double _speed;

    public DownloadPackage Package { get; private set; } = new();
    public DownloadStatus Status => Package.Status;
    public bool IsBusy => _task is { IsCompleted: false };

    public event EventHandler<DownloadStartedEventArgs>? DownloadStarted;
    public event EventHandler<DownloadProgressChangedEventArgs>? DownloadProgressChanged;
    public event EventHandler<AsyncCompletedEventArgs>? DownloadFileCompleted;

    public Task DownloadFileTaskAsync(string address, string fileName) =>
        Start(new DownloadPackage { Address = address, FileName = fileName }, true);

    /// <summary>Continues a saved package from its chunks' positions, against a (possibly new) address.</summary>
    public Task DownloadFileTaskAsync(DownloadPackage package, string address)
    {
        package.Address = address;
        return Start(package, package.Chunks.Length == 0);
    }

    public void Pause()
    {
        if (Status != DownloadStatus.Running) return;
        _resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Package.Status = DownloadStatus.Paused;
        _pauseCts.Cancel(); // open requests close; each chunk asks again from its position on Resume
    }

    public void Resume()
    {
        if (Status != DownloadStatus.Paused) return;
        _pauseCts = new CancellationTokenSource();
        ResetMeters();
        Package.Status = DownloadStatus.Running;
        _resumed.TrySetResult();
    }

    public void Clear()
    {
        Cancel();
        Package = new DownloadPackage();
    }

    internal void Cancel() => _cts.Cancel();

    static TaskCompletionSource Released()
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        tcs.SetResult();
        return tcs;
    }

    async Task Start(DownloadPackage package, bool fresh)
    {
        if (_task is not null) try { await _task; } catch { } // a cleared or stopped run ends first
        Package = package;
        _cts = new CancellationTokenSource();
        _pauseCts = new CancellationTokenSource();
        _resumed = Released();
        package.Status = DownloadStatus.Created;
        var token = _cts.Token;
        await (_task = Task.Run(() => Run(package, fresh, token)));
    }

    async Task Run(DownloadPackage pkg, bool fresh, CancellationToken ct)
    {
        Exception? error = null;
        pkg.Status = DownloadStatus.Running;
        try
        {
            if (fresh) await Plan(pkg, ct);
            else if (!pkg.IsSupportDownloadInRange) fresh = true; // no ranges: the single stream starts over
            else pkg.Validate();

            string? dir = Path.GetDirectoryName(Path.GetFullPath(pkg.FileName));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var file = new FileStream(pkg.FileName, fresh ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, 1))
            {
                pkg.Storage = file;
                DownloadStarted?.Invoke(this, new DownloadStartedEventArgs(pkg.FileName, pkg.TotalFileSize));
                ResetMeters();
                if (options.ParallelDownload)
                    await Task.WhenAll(pkg.Chunks.Select(c => RunChunk(pkg, c, file.SafeFileHandle, ct)));
                else
                    foreach (var c in pkg.Chunks) await RunChunk(pkg, c, file.SafeFileHandle, ct);
                if (!pkg.IsSupportDownloadInRange) file.SetLength(pkg.Chunks[0].Position);
                file.Flush(true);
            }
            pkg.SaveProgress = 100;
            pkg.Status = DownloadStatus.Completed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            pkg.Status = DownloadStatus.Stopped;
        }
        catch (Exception ex)
        {
            error = ex;
            pkg.Status = DownloadStatus.Failed;
            if (options.ClearPackageOnCompletionWithFailure)
            {
                pkg.Chunks = [];
                try { File.Delete(pkg.FileName); } catch { }
            }
        }
        finally
        {
            pkg.Storage = null;
        }
        DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, pkg.Status == DownloadStatus.Stopped, pkg));
    }

    /// <summary>A first ranged GET tells the size and whether ranges work; the file is then cut into chunks.</summary>
    async Task Plan(DownloadPackage pkg, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, pkg.Address);
        req.Headers.Range = new RangeHeaderValue(0, 0);
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        long size;
        if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) (pkg.IsSupportDownloadInRange, size) = (false, 0);
        else
        {
            res.EnsureSuccessStatusCode();
            long? ranged = res.StatusCode == HttpStatusCode.PartialContent ? res.Content.Headers.ContentRange?.Length : null;
            pkg.IsSupportDownloadInRange = ranged > 0;
            size = ranged ?? res.Content.Headers.ContentLength ?? -1;
        }
        pkg.TotalFileSize = size;
        int count = pkg.IsSupportDownloadInRange ? (int)Math.Clamp(size, 1, Math.Max(1, options.ChunkCount)) : 1;
        long part = size / count;
        pkg.Chunks = Enumerable.Range(0, count).Select(i => new Chunk
        {
            Start = i * part,
            End = !pkg.IsSupportDownloadInRange ? -1 : i == count - 1 ? size - 1 : (i + 1) * part - 1,
        }).ToArray();
    }

    async Task RunChunk(DownloadPackage pkg, Chunk chunk, SafeFileHandle handle, CancellationToken ct)
    {
        var buffer = new byte[Math.Max(1024, options.BufferBlockSize)];
        for (int failures = 0; ;)
        {
            await _resumed.Task.WaitAsync(ct);
            if (chunk.IsDownloadCompleted) return;
            var paused = _pauseCts.Token;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, paused);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, pkg.Address);
                if (pkg.IsSupportDownloadInRange) req.Headers.Range = new RangeHeaderValue(chunk.Start + chunk.Position, chunk.End);
                else chunk.Position = 0;
                using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                res.EnsureSuccessStatusCode();
                if (pkg.IsSupportDownloadInRange && res.StatusCode != HttpStatusCode.PartialContent)
                    throw new HttpRequestException("The server ignored the range request.");
                await using var stream = await res.Content.ReadAsStreamAsync(linked.Token);
                while (!chunk.IsDownloadCompleted)
                {
                    int max = chunk.Length < 0 ? buffer.Length : (int)Math.Min(buffer.Length, chunk.Length - chunk.Position);
                    int n = await stream.ReadAsync(buffer.AsMemory(0, max), linked.Token);
                    if (n == 0)
                    {
                        if (chunk.Length < 0) return;
                        throw new IOException("The connection closed before the chunk was complete.");
                    }
                    RandomAccess.Write(handle, buffer.AsSpan(0, n), chunk.Start + chunk.Position);
                    chunk.Position += n;
                    failures = 0;
                    await OnReceived(pkg, n, linked.Token);
                }
                return;
            }
            catch (OperationCanceledException) when (paused.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // paused: wait at the top of the loop, then ask again from Position
            }
            catch (Exception) when (!ct.IsCancellationRequested && ++failures <= options.MaxTryAgainOnFailover)
            {
                await Task.Delay(500 * failures, ct);
            }
        }
    }

    void ResetMeters()
    {
        lock (_lock)
        {
            _clock.Restart();
            _throttleBytes = _speedBytes = _speedMark = 0;
        }
    }

    /// <summary>Reports progress, measures speed over half-second windows and holds back past MaximumBytesPerSecond.</summary>
    async Task OnReceived(DownloadPackage pkg, int n, CancellationToken ct)
    {
        long wait = 0;
        lock (_lock)
        {
            long now = _clock.ElapsedMilliseconds;
            _throttleBytes += n;
            _speedBytes += n;
            if (now - _speedMark >= 500 || _speed == 0)
            {
                _speed = _speedBytes * 1000.0 / Math.Max(1, now - _speedMark);
                if (now - _speedMark >= 500) (_speedBytes, _speedMark) = (0, now);
            }
            long received = pkg.ReceivedBytesSize;
            pkg.SaveProgress = pkg.TotalFileSize > 0 ? received * 100.0 / pkg.TotalFileSize : 0;
            DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs
            {
                ProgressPercentage = pkg.SaveProgress,
                BytesPerSecondSpeed = _speed,
                ReceivedBytesSize = received,
            });
            if (options.MaximumBytesPerSecond > 0) wait = _throttleBytes * 1000 / options.MaximumBytesPerSecond - now;
        }
        if (wait > 0) await Task.Delay((int)wait, ct);
    }
}
