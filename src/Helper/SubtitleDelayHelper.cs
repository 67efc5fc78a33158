/*
 * Keeps a playback delay in seconds for each subtitle id. Delays are stored locally as one JSON
 * dictionary keyed by id and are also sent to the server. Reads prefer the local value, then the
 * server's, then the caller's default. Each save writes locally at once and debounces the server
 * upload: a new save for an id cancels that id's pending upload and schedules a fresh one five
 * minutes later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using Newtonsoft.Json;

namespace ObroLio.Resources.Helper;

public static class SubtitleDelayHelper
{
    private const string StorageKey = "SubtitleDelay";
    /// <summary>
    /// Holds one pending upload per subtitle id. An entry is removed when its upload finishes or is
    /// canceled.
    /// </summary>
    private static readonly ConcurrentDictionary<int, CancellationTokenSource> PendingServerSaves = new();
    private static readonly TimeSpan ServerSaveDelay = TimeSpan.FromSeconds(300);

    public static double? GetLocalDelay(int sid)
    {
        // Ids of zero or below are never queried or stored.
        if (sid <= 0)
            return null;
        var delays = LoadLocalDelays();
        return delays.TryGetValue(sid, out var delay) ? delay : null;
    }

    public static void SaveLocalDelay(int sid, double delaySeconds)
    {
        if (sid <= 0)
            return;
        // Rewrites the whole stored dictionary with this one entry added or replaced.
        var delays = LoadLocalDelays();
        delays[sid] = delaySeconds;
        UserInfoDatabase.SetItem(StorageKey, JsonConvert.SerializeObject(delays));
    }

    public static async Task<double?> FetchServerDelayAsync(int sid)
    {
        if (sid <= 0)
            return null;
        // Any failure in the request or in reading the response gives null, so resolution falls
        // through to the default.
        try
        {
            var data = IFHandle.Analyze<SubtitleDelayQueryModel>(
                await FbInterface.Subtitle_delay_queryAsync(sid).ConfigureAwait(false), out _);
            return data?.delay;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// For example, sid 12 with no local entry and no server value gives subtitleDefaultDelay, or 0
    /// when that is null.
    /// </summary>
    public static async Task<double> ResolveDelaySecondsAsync(int sid, double? subtitleDefaultDelay = null)
    {
        if (sid <= 0)
            return subtitleDefaultDelay ?? 0;
        var local = GetLocalDelay(sid);
        if (local.HasValue)
            return local.Value;
        var server = await FetchServerDelayAsync(sid).ConfigureAwait(false);
        if (server.HasValue)
            return server.Value;
        return subtitleDefaultDelay ?? 0;
    }

    public static void PersistDelay(int sid, double delaySeconds)
    {
        if (sid <= 0)
            return;
        SaveLocalDelay(sid, delaySeconds);
        ScheduleServerSave(sid, delaySeconds);
    }

    private static void ScheduleServerSave(int sid, double delaySeconds)
    {
        // Cancels the earlier pending upload for this id, so only the latest delay is sent.
        if (PendingServerSaves.TryRemove(sid, out var previous))
        {
            previous.Cancel();
            previous.Dispose();
        }

        var cts = new CancellationTokenSource();
        PendingServerSaves[sid] = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ServerSaveDelay, cts.Token).ConfigureAwait(false);
                await FbInterface.User_subtitle_delayAsync(sid, delaySeconds).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Removes the entry only while it still maps to this token source, so a newer
                // schedule that replaced it is kept.
                PendingServerSaves.TryRemove(new KeyValuePair<int, CancellationTokenSource>(sid, cts));
                cts.Dispose();
            }
        });
    }

    private static Dictionary<int, double> LoadLocalDelays()
    {
        var json = UserInfoDatabase.GetItem(StorageKey);
        if (json != null)
        {
            var parsed = JsonConvert.DeserializeObject<Dictionary<int, double>>(json);
            if (parsed != null)
                return parsed;
        }

        return new Dictionary<int, double>();
    }
}
