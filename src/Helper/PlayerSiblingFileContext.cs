/*
 * Tracks the files around the currently playing file so the player can step to the next one.
 * InitializeAsync rebuilds the list with a "both" load centred on the current file, falling back
 * to that file alone. TryResolveNextFileAsync finds the current file, loads forward from the last
 * entry when it sits at the end, and turns the following entry into a playable file through
 * TvEpisodePlaybackContext.ResolvePlayableFileAsync. It then may start a background forward load.
 * Every load runs through LoadAsync, which queues on a semaphore and drops any result whose
 * generation no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.Helper;

/// <summary>
/// 播放器非剧集 next 同文件夹续播。
/// </summary>
internal sealed class PlayerSiblingFileContext
{
    /// <summary>
    /// Kept in server order: a "both" load replaces it, a "forward" load appends, and any other
    /// slide type prepends.
    /// </summary>
    private readonly List<FileInfoModel> _fileList = new();
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    /// <summary>
    /// Last entry of the list after each applied load; forward loads are anchored on it.
    /// </summary>
    private FileInfoModel? _lastFile;
    /// <summary>
    /// Set once a forward load returns nothing or cannot be parsed, which stops further forward
    /// loads until Reset.
    /// </summary>
    private bool _lastLoaded;
    private Task _preloadTask = Task.CompletedTask;
    /// <summary>
    /// Bumped by Reset; LoadAsync compares it before and after its request so a response that
    /// arrives after a reset is discarded.
    /// </summary>
    private int _generation;

    public bool HasNextFile(FileInfoModel? currentFile)
    {
        var index = FindCurrentIndex(currentFile);
        if (PlayerNextPlaybackRules.HasNextSiblingFile(index, _fileList.Count))
            return true;
        // The current file is the last entry but more may still come from _lastFile, e.g. index 4
        // in a list of 5 with _lastLoaded false reports true before any request is made.
        return index >= 0 && index >= _fileList.Count - 1 && !_lastLoaded && _lastFile != null;
    }

    public void Reset()
    {
        Interlocked.Increment(ref _generation);
        _fileList.Clear();
        _lastFile = null;
        _lastLoaded = false;
    }

    public async Task InitializeAsync(FileInfoModel? currentFile)
    {
        // Waited on before Reset so no earlier background load is still pending when the list is
        // rebuilt.
        await WaitForPreloadAsync().ConfigureAwait(false);
        Reset();
        if (currentFile is null)
            return;

        await LoadAsync(currentFile, "both").ConfigureAwait(false);
        // With the current file as the only entry, index 0 is the end, so HasNextFile stays true
        // and the next resolve tries a forward load from it.
        if (_fileList.Count == 0)
        {
            _fileList.Add(currentFile);
            _lastFile = currentFile;
        }
    }

    public async Task<FileInfoModel?> TryResolveNextFileAsync(FileInfoModel? currentFile)
    {
        if (currentFile is null)
            return null;

        // A pending background load may already have appended the entry after the current one.
        await WaitForPreloadAsync().ConfigureAwait(false);
        var index = FindCurrentIndex(currentFile);
        if (index < 0)
        {
            // The current file is not in the list, so the window is rebuilt around it.
            await LoadAsync(currentFile, "both").ConfigureAwait(false);
            index = FindCurrentIndex(currentFile);
        }

        if (index < 0)
            return null;

        if (index >= _fileList.Count - 1)
        {
            if (_lastLoaded || _lastFile is null)
                return null;

            await LoadAsync(_lastFile, "forward").ConfigureAwait(false);
            index = FindCurrentIndex(currentFile);
            // The forward load added nothing after the current file.
            if (index < 0 || index >= _fileList.Count - 1)
                return null;
        }

        var next = await TvEpisodePlaybackContext.ResolvePlayableFileAsync(_fileList[index + 1], currentFile).ConfigureAwait(false);
        if (next is null)
            return null;

        // Index + 1 becomes the new current position, so the preload threshold is measured from
        // it.
        PreloadMoreIfNeeded(index + 1);
        return next;
    }

    private int FindCurrentIndex(FileInfoModel? currentFile)
    {
        if (currentFile is null)
            return -1;

        // First entry whose fid or fid_original matches under IsSamePlayingFile; -1 when none
        // matches.
        return _fileList.FindIndex(item =>
            PlayerEpisodeHighlightRules.IsSamePlayingFile(
                currentFile.fid,
                currentFile.fid_original,
                item.fid,
                item.fid_original));
    }

    private void PreloadMoreIfNeeded(int nextIndex)
    {
        if (_lastLoaded || _lastFile is null)
            return;

        // Same threshold as episode preloading: fewer than four entries left past the next one
        // starts a forward load in the background, which the next resolve or initialise waits for.
        if (nextIndex + 3 >= _fileList.Count - 1)
            _preloadTask = LoadAsync(_lastFile, "forward");
    }

    private async Task WaitForPreloadAsync()
    {
        try
        {
            // Any exception from the background load is swallowed here.
            await _preloadTask.ConfigureAwait(false);
        }
        catch
        {
            // A failed background load leaves the list as it was.
        }
    }

    private async Task LoadAsync(FileInfoModel file, string slideType)
    {
        // fid is preferred over fid_original; when neither is positive no request is sent.
        var fid = file.fid > 0 ? file.fid : file.fid_original;
        if (fid <= 0)
            return;

        // Captured before waiting on the lock, so a Reset that happens while this load is queued
        // also discards its result.
        var generation = Volatile.Read(ref _generation);
        await _loadLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var result = await FbInterface.File_video_listAsync(fid, slideType, file.fid_share, file.from_uid,
                                                                "update_desc", 9).ConfigureAwait(false);
            if (generation != Volatile.Read(ref _generation))
                return;
            // A failed "forward" parse marks the end; a failed "both" load leaves the list as it
            // was.
            if (!TryParseVideoList(result, out var files))
            {
                if (slideType == "forward")
                    _lastLoaded = true;
                return;
            }

            if (files.Count == 0)
            {
                if (slideType == "forward")
                    _lastLoaded = true;
                return;
            }

            if (slideType == "both")
            {
                _fileList.Clear();
                _fileList.AddRange(files);
            }
            else if (slideType == "forward")
            {
                _fileList.AddRange(files);
            }
            else
            {
                _fileList.InsertRange(0, files);
            }

            // Refreshed after every applied load, prepends included, so the forward anchor stays
            // the true last entry.
            _lastFile = _fileList.LastOrDefault();
        }
        finally
        {
            _loadLock.Release();
        }
    }

    private static bool TryParseVideoList(string? result, out List<FileInfoModel> files)
    {
        // The three keys are tried in turn and the first non-null list wins, so an empty list
        // under "list" stops the chain and yields false.
        files = IFHandle.Analyze<List<FileInfoModel>>(result, out _, "list")
                ?? IFHandle.Analyze<List<FileInfoModel>>(result, out _, "file_list")
                ?? IFHandle.Analyze<List<FileInfoModel>>(result, out _, "")
                ?? [];
        return files.Count > 0;
    }
}
