/*
 * Keeps each key's list of selected HLS audio values in a process-wide dictionary, loaded lazily
 * from a JSON file in the download folder and rewritten after each change. The public methods load
 * first and then work under one lock, so reads and writes see a fully built cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObroLio.Resources.Helper
{
    internal static class HlsAudioSelectionStore
    {
        private static readonly object Sync = new();
        private static Dictionary<string, List<string>> _cache;

        private static string StorePath => Path.Combine(App.GlobalVariable.SettingConstant.DownloadPath, ".feb_hls_audio_selections.json");

        public static List<string> GetSelectedValues(string hlsWorkKey)
        {
            EnsureLoaded();
            // Hands back a copy so callers can't change the cached list; null means no selection
            // was saved for the key.
            lock (Sync)
                return _cache.TryGetValue(hlsWorkKey, out var values) ? new List<string>(values) : null;
        }

        public static void SetSelectedValues(string hlsWorkKey, List<string> values)
        {
            EnsureLoaded();
            lock (Sync)
            {
                // Blank entries are dropped and the rest are lowercased before storing.
                _cache[hlsWorkKey] = values
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.ToLowerInvariant())
                    .ToList();
                Persist();
            }
        }

        public static void Remove(string hlsWorkKey)
        {
            EnsureLoaded();
            lock (Sync)
            {
                if (_cache.Remove(hlsWorkKey))
                    Persist();
            }
        }

        private static void EnsureLoaded()
        {
            lock (Sync)
            {
                if (_cache != null)
                    return;

                try
                {
                    // A missing file, a JSON null, or any read or parse error all yield an empty
                    // dictionary, so _cache is never null after loading.
                    _cache = File.Exists(StorePath)
                        ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(StorePath)) ?? new Dictionary<string, List<string>>()
                        : new Dictionary<string, List<string>>();
                }
                catch
                {
                    _cache = new Dictionary<string, List<string>>();
                }
            }
        }

        /// <summary>
        /// Called only while Sync is held; any directory, serialization or write failure is
        /// ignored, and the in-memory cache stays as it is.
        /// </summary>
        private static void Persist()
        {
            try
            {
                var dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(StorePath, Newtonsoft.Json.JsonConvert.SerializeObject(_cache));
            }
            catch
            {
            }
        }
    }
}
