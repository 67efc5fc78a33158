/*
 * Drives a separate cloud sync engine process from the UI side: it locates the engine executable,
 * starts it detached when needed, and talks to it by writing newline-separated text commands to a
 * local named pipe. Long operations such as safe folder removal and keep-local conflict resolution
 * send a command tagged with a fresh request id, then poll a JSON result file under
 * LocalApplicationData until a non-running status appears or the timeout passes. Most commands go
 * through EnsureCloudRunningAndSend, which first performs a package handover when the handover
 * rules ask for one, then tries the pipe, then starts the process and retries. Starting records a
 * desired-running marker file and a scheduled task that re-ensures the engine; an explicit stop
 * removes both before asking the engine to quit.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using ObroLio.ViewModels;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Linq;

namespace ObroLio.Resources.Commands
{
    public class AppPipe
    {
        /// <summary>
        /// Outcome of TrySafeRemoveSyncFolderAsync. Ok and BlockedPending come only from the
        /// engine's result file, and any unrecognised file status becomes Failed. NotFound comes
        /// either from the file or from a local check. EngineUnavailable is only set locally, when
        /// the engine could not be reached.
        /// </summary>
        public enum SafeRemoveSyncFolderStatus
        {
            Ok,
            NotFound,
            BlockedPending,
            Failed,
            EngineUnavailable
        }

        /// <summary>
        /// Immutable result pairing a status with a human-readable message; Message defaults to
        /// empty rather than null.
        /// </summary>
        public sealed class SafeRemoveSyncFolderResult
        {
            public SafeRemoveSyncFolderStatus Status { get; init; }

            public string Message { get; init; } = string.Empty;
        }

        /// <summary>
        /// Outcome of TryKeepLocalConflictAsync. TimedOut and EngineUnavailable are produced only
        /// by this class. The rest are mapped from the status string in the result file, and
        /// unknown strings fold into InvalidRequest.
        /// </summary>
        public enum KeepLocalConflictStatus
        {
            Ok,
            NotFound,
            UnsafeDestination,
            DestinationExists,
            MoveFailed,
            InvalidRequest,
            EngineUnavailable,
            TimedOut
        }

        /// <summary>
        /// DestinationPath is filled from the result file and stays empty for locally produced
        /// results such as a timeout or an unreachable engine.
        /// </summary>
        public sealed class KeepLocalConflictResult
        {
            public KeepLocalConflictStatus Status { get; init; }

            public string Message { get; init; } = string.Empty;

            public string DestinationPath { get; init; } = string.Empty;
        }

        /// <summary>
        /// Pipe name shared with the engine; TrySend connects to it on the local machine (".") as a
        /// write-only client.
        /// </summary>
        private const string PipeName = "FoxBoxCloudPipe";
        /// <summary>
        /// Fixed command strings, each sent as one line. ReloadMessage also makes
        /// EnsureCloudRunningAndSend write the host snapshot before sending.
        /// </summary>
        private const string StopSyncMessage = "StopSync:SyncRootProvider";
        private const string PackageHandoverMessage = "Handover:Package";
        private const string ReloadMessage = "FoxBoxConfig:Reload";
        /// <summary>
        /// Process name without extension. It is used both to detect a running engine and as a
        /// folder name when searching for the executable.
        /// </summary>
        private const string CloudProcessName = "FEBCloud";
        /// <summary>
        /// The first value is the pipe connect timeout for handover and stop commands, and the
        /// second is the poll interval for exit and result-file waits. The last bounds the wait for
        /// engine exit; 60000 / 200 gives about 300 polls.
        /// </summary>
        private const int SendTimeoutMilliseconds = 1500;
        private const int ExitPollIntervalMilliseconds = 200;
        private const int StopCloudTimeoutMilliseconds = 60000;
        /// <summary>
        /// Scheduled task name and the argument the watchdog passes to the engine; the task repeats
        /// every WatchdogIntervalMinutes minutes.
        /// </summary>
        private const string WatchdogTaskName = "FEB\\FEBCloudEnsure";
        private const string WatchdogEnsureArgument = "/ENSURE";
        private const int WatchdogIntervalMinutes = 2;

        /// <summary>
        /// Sends without ever starting the engine: one 1000 ms connect attempt, returning false if
        /// nothing is listening.
        /// </summary>
        public bool StartPipeClient(List<string> messages)
        {
            return TrySend(messages, 1000);
        }

        /// <summary>
        /// Notification after a sync-disk parent folder changes; non-positive ids are ignored. It
        /// blocks the caller for up to three 2000 ms connect attempts with 250 ms sleeps between
        /// them, roughly 6.5 s in the worst case. Every failure is swallowed.
        /// </summary>
        public static void NotifySyncDiskParentChanged(int parentFid)
        {
            if (parentFid <= 0)
            {
                return;
            }

            try
            {
                string message = $"RefreshParentFid:{parentFid}";
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (TrySend(new List<string> { message }, 2000))
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(250);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks the engine to remove a top-level sync folder and waits for its verdict. The path is
        /// normalised and stripped of trailing separators, so C:\Sync\ and C:\Sync produce the same
        /// command. The default 90000 ms timeout with 200 ms polling gives about 450 reads of the
        /// result file.
        /// </summary>
        public static async Task<SafeRemoveSyncFolderResult> TrySafeRemoveSyncFolderAsync(
            string topLevelFolderPath,
            bool force = false,
            int timeoutMilliseconds = 90000)
        {
            if (string.IsNullOrWhiteSpace(topLevelFolderPath))
            {
                return new SafeRemoveSyncFolderResult
                {
                    Status = SafeRemoveSyncFolderStatus.Failed,
                    Message = "folder path is empty"
                };
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(topLevelFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception ex)
            {
                return new SafeRemoveSyncFolderResult
                {
                    Status = SafeRemoveSyncFolderStatus.Failed,
                    Message = ex.Message
                };
            }

            // Short-circuits only when the folder is gone and no engine process exists. If the
            // engine is running, the request is still sent for a missing folder.
            if (!Directory.Exists(fullPath) && !IsCloudRunning())
            {
                return new SafeRemoveSyncFolderResult
                {
                    Status = SafeRemoveSyncFolderStatus.NotFound,
                    Message = "folder already absent"
                };
            }

            // A fresh id per request names both the command and its result file, so concurrent
            // removals never read each other's results.
            string requestId = Guid.NewGuid().ToString("N");
            string resultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FEB",
                "SafeRemove",
                requestId + ".json");
            // Clearing any existing file means whatever is read later was written in answer to
            // this request; a failed delete is ignored.
            try
            {
                if (File.Exists(resultPath))
                {
                    File.Delete(resultPath);
                }
            }
            catch
            {
            }
            // Command format is SafeRemove:<id>|<fullPath>, with an optional |force suffix. The
            // polling below looks for a result file named after the same id.
            string message = force
                ? $"SyncFolder:SafeRemove:{requestId}|{fullPath}|force"
                : $"SyncFolder:SafeRemove:{requestId}|{fullPath}";

            var pipe = new AppPipe();
            // The host snapshot is refreshed before the command is sent, as in
            // TryKeepLocalConflictAsync.
            SyncHostSnapshotWriter.TryWrite();
            // With startIfMissing the engine may be launched here. A false result means no pipe
            // connection could be made, even after starting.
            if (!pipe.EnsureCloudRunningAndSend(new List<string> { message }, startIfMissing: true))
            {
                // With no engine available, a folder that has meanwhile disappeared is reported as
                // NotFound instead of an engine error.
                if (!Directory.Exists(fullPath))
                {
                    return new SafeRemoveSyncFolderResult
                    {
                        Status = SafeRemoveSyncFolderStatus.NotFound,
                        Message = "engine unavailable; folder absent"
                    };
                }

                return new SafeRemoveSyncFolderResult
                {
                    Status = SafeRemoveSyncFolderStatus.EngineUnavailable,
                    Message = "FEBCloud did not start"
                };
            }

            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMilliseconds)
            {
                // A file counts only once it parses and has a non-empty status. "running" means
                // the request is in progress, so polling continues within the same overall
                // deadline.
                if (TryReadSafeRemoveResult(resultPath, out string status, out string resultMessage))
                {
                    if (string.Equals(status, "running", StringComparison.OrdinalIgnoreCase))
                    {
                        await Task.Delay(ExitPollIntervalMilliseconds);
                        continue;
                    }

                    // Status words are compared case-insensitively; for example "Blocked_Pending"
                    // maps to BlockedPending and "error" to Failed.
                    SafeRemoveSyncFolderStatus mapped = status.ToLowerInvariant() switch
                    {
                        "ok" => SafeRemoveSyncFolderStatus.Ok,
                        "not_found" => SafeRemoveSyncFolderStatus.NotFound,
                        "blocked_pending" => SafeRemoveSyncFolderStatus.BlockedPending,
                        _ => SafeRemoveSyncFolderStatus.Failed
                    };
                    return new SafeRemoveSyncFolderResult
                    {
                        Status = mapped,
                        Message = resultMessage
                    };
                }

                await Task.Delay(ExitPollIntervalMilliseconds);
            }

            // A timeout is reported as Failed because SafeRemoveSyncFolderStatus has no timed-out
            // value.
            return new SafeRemoveSyncFolderResult
            {
                Status = SafeRemoveSyncFolderStatus.Failed,
                Message = "timed out waiting for safe remove"
            };
        }

        /// <summary>
        /// Reads Status and Message, accepting PascalCase or camelCase property names. A missing
        /// file, a half-written file that fails to parse, or a blank status all return false, which
        /// the caller treats as not ready yet.
        /// </summary>
        private static bool TryReadSafeRemoveResult(string resultPath, out string status, out string message)
        {
            status = string.Empty;
            message = string.Empty;
            try
            {
                if (!File.Exists(resultPath))
                {
                    return false;
                }

                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(resultPath));
                var root = doc.RootElement;
                status = ReadJsonString(root, "Status", "status");
                message = ReadJsonString(root, "Message", "message");
                return !string.IsNullOrWhiteSpace(status);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the engine to export a fresh sync-conflict status snapshot and waits for it. The
        /// exported-at time of any existing snapshot is captured before sending. That baseline and
        /// the request start time go to IsSnapshotFresh on each 100 ms poll, so the default 5000 ms
        /// allows about 50 checks. Returns false if the engine cannot be reached or no fresh
        /// snapshot is seen in time.
        /// </summary>
        public static async Task<bool> RequestSyncConflictStatusAsync(int timeoutMilliseconds = 5000)
        {
            string statusPath = GetSyncConflictStatusPath();
            DateTimeOffset requestStartedUtc = DateTimeOffset.UtcNow;
            DateTimeOffset? baselineExportedAtUtc = null;
            if (File.Exists(statusPath)
                && SyncConflictSnapshotReader.TryReadExportedAtUtc(statusPath, out DateTimeOffset existingExportedAtUtc))
            {
                baselineExportedAtUtc = existingExportedAtUtc;
            }

            var pipe = new AppPipe();
            if (!pipe.EnsureCloudRunningAndSend(new List<string> { "SyncOps:Status" }, startIfMissing: true))
            {
                return false;
            }

            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMilliseconds)
            {
                if (SyncConflictSnapshotReader.IsSnapshotFresh(
                        statusPath,
                        requestStartedUtc,
                        baselineExportedAtUtc))
                {
                    return true;
                }

                await Task.Delay(100);
            }

            return false;
        }

        /// <summary>
        /// Asks the engine to resolve a conflict by keeping the local copy under destinationParent,
        /// then polls a per-request result file the same way TrySafeRemoveSyncFolderAsync does.
        /// Unlike that method, it reports a timeout as TimedOut and returns the DestinationPath
        /// read from the file.
        /// </summary>
        public static async Task<KeepLocalConflictResult> TryKeepLocalConflictAsync(
            string operationId,
            string destinationParent,
            int timeoutMilliseconds = 90000)
        {
            if (string.IsNullOrWhiteSpace(operationId)
                || string.IsNullOrWhiteSpace(destinationParent))
            {
                return new KeepLocalConflictResult
                {
                    Status = KeepLocalConflictStatus.InvalidRequest,
                    Message = "operation id or destination parent is empty"
                };
            }

            string requestId = Guid.NewGuid().ToString("N");
            string resultPath = GetKeepLocalResultPath(requestId);
            try
            {
                if (File.Exists(resultPath))
                {
                    File.Delete(resultPath);
                }
            }
            catch
            {
            }

            // Fields are joined with '|' in this order: request id, operation id, destination
            // parent. The values are sent as given, without normalising the destination path.
            string message = $"SyncConflict:KeepLocal:{requestId}|{operationId}|{destinationParent}";

            var pipe = new AppPipe();
            SyncHostSnapshotWriter.TryWrite();
            if (!pipe.EnsureCloudRunningAndSend(new List<string> { message }, startIfMissing: true))
            {
                return new KeepLocalConflictResult
                {
                    Status = KeepLocalConflictStatus.EngineUnavailable,
                    Message = "FEBCloud did not start"
                };
            }

            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMilliseconds)
            {
                if (TryReadKeepLocalResult(resultPath, out string status, out string resultMessage, out string destinationPath))
                {
                    if (string.Equals(status, "running", StringComparison.OrdinalIgnoreCase))
                    {
                        await Task.Delay(ExitPollIntervalMilliseconds);
                        continue;
                    }

                    KeepLocalConflictStatus state = MapKeepLocalStatus(status);
                    return new KeepLocalConflictResult
                    {
                        Status = state,
                        Message = resultMessage,
                        DestinationPath = destinationPath
                    };
                }

                await Task.Delay(ExitPollIntervalMilliseconds);
            }

            return new KeepLocalConflictResult
            {
                Status = KeepLocalConflictStatus.TimedOut,
                Message = "timed out waiting for keep local"
            };
        }

        /// <summary>
        /// Fixed location of the conflict status snapshot that RequestSyncConflictStatusAsync
        /// watches.
        /// </summary>
        private static string GetSyncConflictStatusPath()
        {
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(baseDir, "FEB", "OperationJournal", "status-v1.json");
        }

        /// <summary>
        /// Result files live in ConflictResolution, separate from the SafeRemove folder, one file
        /// per request id.
        /// </summary>
        private static string GetKeepLocalResultPath(string requestId)
        {
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(baseDir, "FEB", "ConflictResolution", requestId + ".json");
        }

        /// <summary>
        /// Same contract as TryReadSafeRemoveResult, plus DestinationPath. destinationPath can
        /// still be empty when status is set.
        /// </summary>
        private static bool TryReadKeepLocalResult(
            string resultPath,
            out string status,
            out string message,
            out string destinationPath)
        {
            status = string.Empty;
            message = string.Empty;
            destinationPath = string.Empty;
            try
            {
                if (!File.Exists(resultPath))
                {
                    return false;
                }

                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(resultPath));
                var root = doc.RootElement;
                status = ReadJsonString(root, "Status", "status");
                message = ReadJsonString(root, "Message", "message");
                destinationPath = ReadJsonString(root, "DestinationPath", "destinationPath");
                return !string.IsNullOrWhiteSpace(status);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Callers have already handled "running". Anything unrecognised, including an empty or new
        /// status word, becomes InvalidRequest.
        /// </summary>
        private static KeepLocalConflictStatus MapKeepLocalStatus(string rawStatus)
        {
            return rawStatus.ToLowerInvariant() switch
            {
                "ok" => KeepLocalConflictStatus.Ok,
                "not_found" => KeepLocalConflictStatus.NotFound,
                "unsafe_destination" => KeepLocalConflictStatus.UnsafeDestination,
                "destination_exists" => KeepLocalConflictStatus.DestinationExists,
                "move_failed" => KeepLocalConflictStatus.MoveFailed,
                "invalid_request" => KeepLocalConflictStatus.InvalidRequest,
                _ => KeepLocalConflictStatus.InvalidRequest
            };
        }

        /// <summary>
        /// Returns the first listed property whose value is a JSON string, so "Status" is preferred
        /// over "status". A property holding a number or null is skipped, and empty is returned
        /// when nothing matches.
        /// </summary>
        private static string ReadJsonString(System.Text.Json.JsonElement root, params string[] names)
        {
            foreach (string name in names)
            {
                if (root.TryGetProperty(name, out var value)
                    && value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    return value.GetString() ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Central send path. Returns false at once when the sync disk channel is disabled or a
        /// required package handover does not finish. Otherwise it tries a 250 ms connect. If that
        /// fails and starting is allowed, it launches the engine and retries up to 40 times, each
        /// after a 250 ms sleep, so it waits at least 10 s and up to about 20 s. It blocks the
        /// calling thread throughout.
        /// </summary>
        public bool EnsureCloudRunningAndSend(List<string> messages, bool startIfMissing = true)
        {
            if (!SyncDiskChannelRules.IsEnabled)
            {
                return false;
            }

            // Ordinal match, so only the exact reload command refreshes the snapshot before it
            // reaches the engine.
            if (messages.Contains(ReloadMessage, StringComparer.Ordinal))
            {
                SyncHostSnapshotWriter.TryWrite();
            }

            // After a handover the old engine has exited, so the first send below normally fails
            // and the start branch launches the chosen executable.
            if (!TryHandoverToPreferredPackagedProvider())
            {
                return false;
            }

            if (TrySend(messages, 250))
            {
                return true;
            }

            // With startIfMissing false, a failed first send returns false without launching
            // anything.
            if (!startIfMissing || !TryStartCloudProcess())
            {
                return false;
            }

            for (int i = 0; i < 40; i++)
            {
                System.Threading.Thread.Sleep(250);
                if (TrySend(messages, 250))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when SyncProviderHandoverRules says no handover is needed, so callers go on
        /// sending. When a handover is needed, it requires a located executable, asks the running
        /// engine to hand over, then waits up to 60 s until no engine process remains. Failure at
        /// any step returns false and aborts the caller's send.
        /// </summary>
        private static bool TryHandoverToPreferredPackagedProvider()
        {
            string executablePath = FindCloudExecutable();
            bool inPackage = TryGetPackageFamilyName(out _);
            var runningExecutables = GetRunningCloudExecutablePaths();
            if (!SyncProviderHandoverRules.ShouldHandover(inPackage, executablePath, runningExecutables))
            {
                return true;
            }

            // A needed handover with no executable to start afterwards fails before the running
            // engine is asked to stop.
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return false;
            }

            // 设为主路径的理由：已打包的 ObroLio 在退出/重装后，旧 FEBCloud
            // 可能仍在跑非打包副本；先让它交接到 AppX 版本，再拉起打包 Provider。
            MarkSyncProviderWatchdogIntent(executablePath);
            // If the handover command cannot be delivered within 1500 ms, the running engine is
            // left alone and the caller's send is abandoned.
            if (!TrySend(new List<string> { PackageHandoverMessage }, SendTimeoutMilliseconds))
            {
                return false;
            }

            return WaitForCloudExit(StopCloudTimeoutMilliseconds);
        }

        /// <summary>
        /// Collects the module path of each running engine process. A null entry stands for a
        /// process whose path could not be read, so the list length still equals the process count.
        /// A failure while enumerating yields whatever was collected, possibly an empty list.
        /// </summary>
        private static List<string> GetRunningCloudExecutablePaths()
        {
            var paths = new List<string>();
            try
            {
                foreach (Process process in Process.GetProcessesByName(CloudProcessName))
                {
                    using (process)
                    {
                        try
                        {
                            paths.Add(process.MainModule?.FileName);
                        }
                        catch
                        {
                            paths.Add(null);
                        }
                    }
                }
            }
            catch
            {
            }

            return paths;
        }

        /// <summary>
        /// Activates the current account's sync folders. Only if at least one exists does it ask
        /// the engine to reload its configuration, starting it if necessary. This runs on a
        /// thread-pool task, the caller does not wait, and the send result is discarded.
        /// </summary>
        public static void EnsureCloudForCurrentAccount()
        {
            if (!SyncDiskChannelRules.IsEnabled)
            {
                return;
            }

            if (!TryActivateCurrentAccountSyncFolders())
            {
                return;
            }

            _ = Task.Run(() =>
            {
                var pipe = new AppPipe();
                pipe.EnsureCloudRunningAndSend(new List<string> { ReloadMessage }, startIfMissing: true);
            });
        }

        /// <summary>
        /// Returns true when the stop message was delivered and the engine then exited within the
        /// timeout. It also returns true when the message could not be sent but no engine process
        /// is found. Any exception returns false.
        /// </summary>
        public static bool TryStopCloud(int timeoutMilliseconds = StopCloudTimeoutMilliseconds)
        {
            try
            {
                // 主动停止是一次显式用户意图：先删快照、意图文件和监护任务，再停服务。
                SyncHostSnapshotWriter.TryDelete();
                // With the marker gone, a watchdog run that fires during shutdown exits without
                // activating the engine, because the generated script checks for that file.
                ClearSyncProviderWatchdogIntent();
                bool sent = TrySend(new List<string> { StopSyncMessage }, SendTimeoutMilliseconds);
                if (!sent)
                {
                    // FEBCloud may already be gone or pipe busy; fall back to a process probe.
                    return !IsCloudRunning();
                }

                return WaitForCloudExit(timeoutMilliseconds);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the blocking stop, which can wait up to a minute, onto the thread pool.
        /// </summary>
        public static Task<bool> TryStopCloudAsync(int timeoutMilliseconds = StopCloudTimeoutMilliseconds)
        {
            return Task.Run(() => TryStopCloud(timeoutMilliseconds));
        }

        /// <summary>
        /// Polls every 200 ms until no engine process is found. One final check after the deadline
        /// means an exit during the last interval still counts.
        /// </summary>
        private static bool WaitForCloudExit(int timeoutMilliseconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMilliseconds)
            {
                if (!IsCloudRunning())
                {
                    return true;
                }

                Thread.Sleep(ExitPollIntervalMilliseconds);
            }

            return !IsCloudRunning();
        }

        /// <summary>
        /// Counts any process on the machine with the engine's name. An error while listing
        /// processes is treated as not running.
        /// </summary>
        private static bool IsCloudRunning()
        {
            try
            {
                return Process.GetProcessesByName(CloudProcessName).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the logged-in account's sync folders the active set and returns whether there is
        /// at least one. It requires a positive uid_org and a session key, loading them from the
        /// database first if needed. The settings object is updated in memory with the account uid,
        /// the filtered folder list and both sync uid fields.
        /// </summary>
        public static bool TryActivateCurrentAccountSyncFolders()
        {
            TryHydrateUserInfoFromDatabase();

            SettingModel setting = App.GlobalVariable.SettingConstant;
            UserInfoModel? userInfo = App.GlobalVariable.UserInfo;
            int uid = userInfo?.uid_org ?? 0;
            if (uid <= 0 || string.IsNullOrEmpty(userInfo?.session_key))
            {
                return false;
            }

            setting.SyncFoldersByUser ??= new Dictionary<string, List<SyncFolderModel>>();
            List<SyncFolderModel> activeFolders;
            // A per-account entry takes priority even when it is empty; a null entry falls through
            // to the legacy branch.
            if (setting.SyncFoldersByUser.TryGetValue(uid.ToString(), out var accountFolders)
                && accountFolders != null)
            {
                // 空列表是合法的“账号已绑定过本地盘，但无同步文件夹”状态，绝不可退化到
                // 旧 FEB_cache 条目或另一个账号的 SyncFolders；任何 fallback 都会让
                // Provider 误把历史缓存登记后在重启/换账号时注销根目录。
                activeFolders = accountFolders
                    .Where(x => x.Fid > 0)
                    .ToList();
            }
            else if (setting.SyncFolderAccountUid == uid)
            {
                // The legacy single list is used only when it was last bound to this uid. For
                // example, with SyncFolderAccountUid 42, uid 42 reuses the list while uid 43 gets
                // an empty one.
                activeFolders = (setting.SyncFolders ?? new List<SyncFolderModel>())
                    .Where(x => x.Fid > 0)
                    .ToList();
            }
            else
            {
                activeFolders = new List<SyncFolderModel>();
            }

            // Writing back rebinds the legacy list to this uid, so a later call for another uid
            // cannot reuse it through the SyncFolderAccountUid check.
            setting.SyncFolderAccountUid = uid;
            setting.SyncFolders = activeFolders;
            // userInfo is non-null here, because a null user gives uid 0 and returns earlier.
            setting.Sync_uid = userInfo!.uid_v2;
            setting.Sync_uid_org = uid.ToString();
            return activeFolders.Count > 0;
        }

        /// <summary>
        /// Loads stored user info only when the in-memory user lacks a uid or a session key. A
        /// stored record replaces it only if the record has both, and any error leaves the current
        /// value untouched.
        /// </summary>
        private static void TryHydrateUserInfoFromDatabase()
        {
            if (App.GlobalVariable.UserInfo?.uid_org > 0
                && !string.IsNullOrEmpty(App.GlobalVariable.UserInfo.session_key))
            {
                return;
            }

            try
            {
                string? stored = UserInfoDatabase.GetItem("UserInfo");
                if (stored is { Length: > 0 } && !string.IsNullOrWhiteSpace(stored))
                {
                    UserInfoModel parsed = IFHandle.Analyze<UserInfoModel>(stored, out _, "");
                    if (parsed != null
                        && parsed.uid_org > 0
                        && !string.IsNullOrEmpty(parsed.session_key))
                    {
                        App.GlobalVariable.UserInfo = parsed;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens a write-only client to the local pipe, writes each message as its own line and
        /// flushes. Connect throws on timeout, and the catch turns that, like any write error, into
        /// false. True means the lines were flushed into the pipe, not that the engine acted on
        /// them. Messages must be single-line, because the line break is the delimiter.
        /// </summary>
        private static bool TrySend(List<string> messages, int timeoutMilliseconds)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                client.Connect(timeoutMilliseconds);
                if (!client.IsConnected)
                {
                    return false;
                }

                using var writer = new StreamWriter(client, Encoding.UTF8);
                foreach (var message in messages)
                {
                    writer.WriteLine(message);
                }

                writer.Flush();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as a process has been created. Whether it is ready to accept pipe
        /// connections is left to the caller's retry loop.
        /// </summary>
        private static bool TryStartCloudProcess()
        {
            try
            {
                string? executablePath = FindCloudExecutable();
                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    return false;
                }

                string? workingDirectory = Path.GetDirectoryName(executablePath);
                // 先留下监护任务，再直接聚合拉起：即使 Provider 拉起后本进程在 Pipe 显式 Stop 前
                // 因升级/崩溃退出，2 分钟内 watchdog 也会接力。这里绝不能发送 StopSync——
                // 那属于显式 stop 路径；前台拉起也不使用 runas，避免 UAC 重新成为前提。
                MarkSyncProviderWatchdogIntent(executablePath);
                // 直接拉起走 Win32 CreateProcess + CREATE_BREAKAWAY_FROM_JOB：和任务计划一样，让 FEBCloud
                // 进程不挂在前台 UI 进程的 Job Object 下，并放入独立进程组。
                if (TryStartDetached(executablePath, workingDirectory))
                {
                    return true;
                }

                // 兜底：极端情况下 CreateProcess 不可用，再退回 Process.Start。
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                return process != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Marker file whose presence means the engine should be kept running.
        /// MarkSyncProviderWatchdogIntent writes it, the generated activation script checks it, and
        /// an explicit stop deletes it.
        /// </summary>
        private static string WatchdogDesiredRunningPath
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(localAppData, "FEB", "SyncProvider", "desired-running");
            }
        }

        /// <summary>
        /// Two independent best-effort steps: write the marker file, then create or replace the
        /// scheduled task. Each has its own catch, so a failure in one does not skip the other.
        /// </summary>
        private static void MarkSyncProviderWatchdogIntent(string cloudExecutablePath)
        {
            try
            {
                string intentPath = WatchdogDesiredRunningPath;
                Directory.CreateDirectory(Path.GetDirectoryName(intentPath)!);
                // The marker holds three lines: an ISO 8601 timestamp, the executable path and the
                // requester tag. The generated script checks only that the file exists.
                File.WriteAllText(intentPath,
                    $"{DateTimeOffset.Now:O}{Environment.NewLine}exe={cloudExecutablePath}{Environment.NewLine}via=ObroLio{Environment.NewLine}");
            }
            catch (Exception)
            {
                // 意图文件写失败不阻断拉起；最差退化为现状（无监护）。
            }

            try
            {
                // /SC MINUTE /MO 2：每 2 分钟检查一次。已打包时经 wscript 激活打包 Provider，
                // 否则直接以 /ENSURE 拉起 FEBCloud.exe。
                string runTarget;
                // Packaged mode is used only when the process has package identity and the
                // activator scripts were written. Otherwise the task targets the executable
                // directly.
                if (TryGetPackageFamilyName(out string familyName)
                    && TryWritePackagedEnsureActivator(familyName, out string activatorPath))
                {
                    // This is the same directory and file name that
                    // TryWritePackagedEnsureActivator writes the VBScript launcher to.
                    string vbsPath = Path.Combine(
                        Path.GetDirectoryName(activatorPath)!, "ActivateEnsure.vbs");
                    runTarget = $"wscript.exe //B //Nologo \"{vbsPath}\"";
                }
                else
                {
                    runTarget = $"\"{cloudExecutablePath}\" {WatchdogEnsureArgument}";
                }

                // /TR takes the whole command as one quoted argument, so inner quotes are escaped.
                // For example, "C:\App\e.exe" /ENSURE becomes "\"C:\App\e.exe\" /ENSURE".
                string quotedTarget = "\"" + runTarget.Replace("\"", "\\\"") + "\"";
                // /F overwrites an existing task of the same name, so repeated starts keep a
                // single task, and /RL LIMITED runs it without elevation. The exit code is
                // ignored.
                RunSchtasks(
                    $"/Create /TN \"{WatchdogTaskName}\" /TR {quotedTarget} " +
                    $"/SC MINUTE /MO {WatchdogIntervalMinutes} /F /RL LIMITED");
            }
            catch (Exception)
            {
                // 计划任务登记失败不影响本次 Provider 拉起。
            }
        }

        /// <summary>
        /// Package.Current throws when the process has no package identity; that case returns false
        /// with an empty name.
        /// </summary>
        private static bool TryGetPackageFamilyName(out string familyName)
        {
            try
            {
                familyName = Windows.ApplicationModel.Package.Current.Id.FamilyName;
                return !string.IsNullOrWhiteSpace(familyName);
            }
            catch
            {
                familyName = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Writes two files side by side: a PowerShell script that activates the packaged engine
        /// app, and a VBScript launcher that runs it hidden. scriptPath is assigned before the try,
        /// so the out value is set even when writing fails and false is returned.
        /// </summary>
        private static bool TryWritePackagedEnsureActivator(string packageFamilyName, out string scriptPath)
        {
            scriptPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FEB", "SyncProvider", "ActivateEnsure.ps1");
            try
            {
                string aumid = packageFamilyName + "!FEBCloud";
                // Single quotes are doubled because these values are embedded in PowerShell
                // single-quoted literals.
                string desiredPath = WatchdogDesiredRunningPath.Replace("'", "''");
                Directory.CreateDirectory(Path.GetDirectoryName(scriptPath)!);
                // The script does nothing if an engine process already runs or the marker file is
                // gone. Otherwise it compiles a small COM wrapper with Add-Type, activates the app
                // id with the /ENSURE argument, and throws on any non-zero HRESULT, so the run
                // ends in an error.
                string script = string.Join(Environment.NewLine, new[]
                {
                    "$ErrorActionPreference = 'Stop'",
                    "if (Get-Process -Name 'FEBCloud' -ErrorAction SilentlyContinue) { exit 0 }",
                    "if (-not (Test-Path -LiteralPath '" + desiredPath + "')) { exit 0 }",
                    "$aumid = '" + aumid.Replace("'", "''") + "'",
                    "$arguments = '" + WatchdogEnsureArgument + "'",
                    "Add-Type -TypeDefinition @\"",
                    "using System;",
                    "using System.Runtime.InteropServices;",
                    "public static class FebEnsureActivate {",
                    "  public enum ActivateOptions : uint { None = 0 }",
                    "  [ComImport, Guid(\"2e941141-7f97-4756-ba1d-9decde894a3d\"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]",
                    "  public interface IApplicationActivationManager {",
                    "    [PreserveSig]",
                    "    int ActivateApplication(",
                    "      [In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,",
                    "      [In, MarshalAs(UnmanagedType.LPWStr)] string arguments,",
                    "      [In] ActivateOptions options,",
                    "      [Out] out uint processId);",
                    "  }",
                    "  [ComImport, Guid(\"45BA127D-10A8-46EA-8AB7-56EA9078943C\")]",
                    "  public class ApplicationActivationManager {}",
                    "  public static int Start(string aumid, string args, out uint pid) {",
                    "    var mgr = (IApplicationActivationManager)new ApplicationActivationManager();",
                    "    return mgr.ActivateApplication(aumid, args ?? string.Empty, ActivateOptions.None, out pid);",
                    "  }",
                    "}",
                    "\"@",
                    "[uint32]$processId = 0",
                    "$hr = [FebEnsureActivate]::Start($aumid, $arguments, [ref]$processId)",
                    "if ($hr -ne 0) { throw \"ActivateApplication HRESULT=0x$($hr.ToString('X8'))\" }",
                    "Write-Output \"pid=$processId\"",
                    string.Empty
                });
                File.WriteAllText(scriptPath, script, Encoding.UTF8);

                // 计划任务经 wscript.exe 以隐藏窗口（0）、不等待（False）方式运行上面的 PowerShell 脚本。
                string vbsPath = Path.Combine(
                    Path.GetDirectoryName(scriptPath)!, "ActivateEnsure.vbs");
                // Inside a VBScript string literal a quote is written as two quotes. The script
                // path is wrapped in such doubled quotes so paths containing spaces reach
                // PowerShell as one argument.
                string cmdLine = scriptPath.Replace("\"", "\"\"");
                string vbs = "Set sh = CreateObject(\"WScript.Shell\")" + Environment.NewLine +
                    "sh.Run \"powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"\"" +
                        cmdLine + "\"\"\", 0, False" + Environment.NewLine;
                File.WriteAllText(vbsPath, vbs, Encoding.ASCII);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the marker file, then the scheduled task. The task deletion runs even if the
        /// file deletion failed, and its result is ignored.
        /// </summary>
        private static void ClearSyncProviderWatchdogIntent()
        {
            try
            {
                string intentPath = WatchdogDesiredRunningPath;
                if (File.Exists(intentPath))
                {
                    File.Delete(intentPath);
                }
            }
            catch
            {
                // 文件残留最多导致一次无害的 ensure，随后自愈。
            }

            // This literal task name matches WatchdogTaskName.
            RunSchtasks("/Delete /TN \"FEB\\FEBCloudEnsure\" /F");
        }

        /// <summary>
        /// Runs schtasks.exe hidden with output redirected and waits up to 30 s. Returns its exit
        /// code, or null if it could not start. It also returns null if it had not exited in time,
        /// because reading ExitCode of a running process throws into the catch.
        /// </summary>
        private static int? RunSchtasks(string arguments)
        {
            try
            {
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = "schtasks.exe",
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                if (proc == null)
                {
                    return null;
                }

                proc.WaitForExit(30000);
                return proc.ExitCode;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the engine process directly with CreateProcess in a new process group, outside
        /// the caller's job object and without a console window. With a null command line, the
        /// executable path itself serves as the command line, so no arguments such as /ENSURE are
        /// passed. Both returned handles are closed at once because nothing here tracks the child.
        /// A false result sends the caller to its Process.Start fallback.
        /// </summary>
        private static bool TryStartDetached(string executablePath, string workingDirectory)
        {
            // cb must hold the marshalled size of the structure for CreateProcess to accept it.
            var si = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
            const uint createNewProcessGroup = 0x00000200;
            const uint createBreakawayFromJob = 0x01000000;
            const uint createNoWindow = 0x08000000;
            uint creationFlags = createNewProcessGroup
                | createBreakawayFromJob
                | createNoWindow;

            if (!CreateProcess(
                    lpApplicationName: executablePath,
                    lpCommandLine: null,
                    lpProcessAttributes: IntPtr.Zero,
                    lpThreadAttributes: IntPtr.Zero,
                    bInheritHandles: false,
                    dwCreationFlags: creationFlags,
                    lpEnvironment: IntPtr.Zero,
                    lpCurrentDirectory: workingDirectory,
                    ref si,
                    out var pi))
            {
                return false;
            }

            if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
            if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
            return pi.dwProcessId != 0;
        }

        /// <summary>
        /// Chooses the engine executable; an environment override wins outright when it names an
        /// existing file. Otherwise candidates are gathered in order: the packaged install, fixed
        /// locations under the app base directory and its parent, then the bin tree of the first
        /// project folder found walking upward. Candidates failing CanHostResolveRuntime are
        /// dropped unless that would drop all. ChoosePreferred picks one using the base directory,
        /// packaged path, architecture segment and file write times.
        /// </summary>
        private static string? FindCloudExecutable()
        {
            // FEB_CLOUD_EXE is consulted first; the second variable is read only when the first is
            // unset.
            string? fromEnv = Environment.GetEnvironmentVariable("FEB_CLOUD_EXE")
                ?? Environment.GetEnvironmentVariable("OBROLIO_CLOUD_EXE");
            if (!string.IsNullOrWhiteSpace(fromEnv) && File.Exists(fromEnv))
            {
                return Path.GetFullPath(fromEnv);
            }

            var candidates = new List<string>();
            string? packagedExecutable = TryFindPackagedCloudExecutable();
            AddCandidate(packagedExecutable, ref candidates);

            // The trailing separator is trimmed first, because GetParent on a path ending in a
            // separator returns the base directory itself rather than its parent.
            string? baseDir = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;
            foreach (var candidate in new[]
            {
                Path.Combine(baseDir ?? AppContext.BaseDirectory, "ObroLioCloud", "FEBCloud.exe"),
                Path.Combine(baseDir ?? AppContext.BaseDirectory, "ObroLioCloud", "ObroLioCloud.exe"),
                Path.Combine(AppContext.BaseDirectory, CloudProcessName, "FEBCloud.exe"),
                Path.Combine(AppContext.BaseDirectory, "FEBCloud.exe"),
                Path.Combine(AppContext.BaseDirectory, "ObroLioCloud", "FEBCloud.exe"),
                Path.Combine(AppContext.BaseDirectory, "ObroLioCloud", "ObroLioCloud.exe"),
                Path.Combine(AppContext.BaseDirectory, "ObroLioCloud.exe")
            })
            {
                AddCandidate(candidate, ref candidates);
            }

            // The walk stops at the first ancestor that has both the project file and its bin
            // folder, whether or not that folder contained a match.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var projectDir = Path.Combine(dir.FullName, "ObroLioCloud");
                var projectFile = Path.Combine(projectDir, "ObroLioCloud.csproj");
                var buildRoot = Path.Combine(projectDir, "bin");
                if (File.Exists(projectFile) && Directory.Exists(buildRoot))
                {
                    try
                    {
                        foreach (var candidate in Directory.EnumerateFiles(buildRoot, "*.exe", SearchOption.AllDirectories))
                        {
                            var name = Path.GetFileName(candidate);
                            if (!string.Equals(name, "FEBCloud.exe", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(name, "ObroLioCloud.exe", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            AddCandidate(candidate, ref candidates);
                        }
                    }
                    catch
                    {
                    }

                    break;
                }
            }

            // For example, an x64 process yields "\x64\" on Windows; this fragment is passed to
            // ChoosePreferred.
            string architectureSegment = $"{Path.DirectorySeparatorChar}{RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}{Path.DirectorySeparatorChar}";
            var prioritisedCandidates = candidates.Where(CanHostResolveRuntime);
            if (!prioritisedCandidates.Any())
            {
                prioritisedCandidates = candidates;
            }

            return SyncCloudExecutableRules.ChoosePreferred(
                prioritisedCandidates,
                AppContext.BaseDirectory,
                packagedExecutable,
                architectureSegment,
                path => File.GetLastWriteTimeUtc(path));
        }

        /// <summary>
        /// Rejects an executable whose folder has hostfxr.dll and a runtime config that lists no
        /// includedFrameworks, when no shared\Microsoft.NETCore.App folder sits beside it. Missing
        /// files and any error count as usable, so only that one combination is rejected.
        /// </summary>
        private static bool CanHostResolveRuntime(string executablePath)
        {
            try
            {
                string? directory = Path.GetDirectoryName(executablePath);
                string hostFxrPath = Path.Combine(directory!, "hostfxr.dll");
                if (!File.Exists(hostFxrPath))
                {
                    return true;
                }

                string runtimeConfigPath = Path.Combine(
                    directory!,
                    Path.GetFileNameWithoutExtension(executablePath) + ".runtimeconfig.json");
                if (!File.Exists(runtimeConfigPath))
                {
                    return true;
                }

                string runtimeConfig = File.ReadAllText(runtimeConfigPath);
                if (runtimeConfig.Contains("includedFrameworks", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return Directory.Exists(Path.Combine(
                    directory!,
                    "shared",
                    "Microsoft.NETCore.App"));
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the first known relative path that exists in any matching installed package, in
        /// enumeration order. Any failure, including PackageManager being unavailable, gives null.
        /// </summary>
        private static string? TryFindPackagedCloudExecutable()
        {
            try
            {
                // The running package's own family name, if any, is handed on to
                // SyncProviderPackageIdentityRules.FamilyNamesToQuery.
                string? runtimeFamilyName = TryGetPackageFamilyName(out string familyName)
                    ? familyName
                    : null;
                var packageManager = new Windows.Management.Deployment.PackageManager();
                foreach (var package in EnumerateInstalledProductPackages(packageManager, runtimeFamilyName))
                {
                    string packageInstallPath = package.InstalledLocation.Path;
                    string[] knownExecutableRelativePaths =
                    {
                        Path.Combine("ObroLioCloud", "FEBCloud.exe"),
                        Path.Combine(CloudProcessName, "FEBCloud.exe"),
                        Path.Combine("ObroLioCloud", "ObroLioCloud.exe")
                    };

                    foreach (string relativePath in knownExecutableRelativePaths)
                    {
                        string candidate = Path.Combine(packageInstallPath, relativePath);
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Lazily yields installed packages for the current user; an empty user SID means the
        /// caller. Family names from SyncProviderPackageIdentityRules are queried first,
        /// deduplicated by family name, and a query that throws is skipped. Only when none of them
        /// yields a package does it scan every installed package, keeping those whose name
        /// IsProductPackageName accepts.
        /// </summary>
        private static IEnumerable<Windows.ApplicationModel.Package> EnumerateInstalledProductPackages(
            Windows.Management.Deployment.PackageManager packageManager,
            string? runtimeFamilyName)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string familyName in SyncProviderPackageIdentityRules.FamilyNamesToQuery(runtimeFamilyName))
            {
                IEnumerable<Windows.ApplicationModel.Package> query;
                try
                {
                    query = packageManager.FindPackagesForUser(string.Empty, familyName);
                }
                catch
                {
                    continue;
                }

                foreach (Windows.ApplicationModel.Package package in query)
                {
                    if (seen.Add(package.Id.FamilyName))
                    {
                        yield return package;
                    }
                }
            }

            // 按已知 family 名未找到时，退回按商品包名枚举全部已安装包。
            if (seen.Count > 0)
            {
                yield break;
            }

            IEnumerable<Windows.ApplicationModel.Package> allPackages;
            try
            {
                allPackages = packageManager.FindPackagesForUser(string.Empty);
            }
            catch
            {
                yield break;
            }

            foreach (Windows.ApplicationModel.Package package in allPackages)
            {
                if (SyncProviderPackageIdentityRules.IsProductPackageName(package.Id.Name)
                    && seen.Add(package.Id.FamilyName))
                {
                    yield return package;
                }
            }
        }

        /// <summary>
        /// Adds only files that exist, stored as full paths. A path already present, compared
        /// ignoring case, is skipped, so first-seen order is kept.
        /// </summary>
        private static void AddCandidate(string? path, ref List<string> candidates)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            string fullPath = Path.GetFullPath(path);
            if (!candidates.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(fullPath);
            }
        }

        /// <summary>
        /// CharSet.Unicode binds to the wide-character entry point, matching the Unicode
        /// StartupInfo layout below.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcess(
            string? lpApplicationName,
            string? lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string? lpCurrentDirectory,
            ref StartupInfo lpStartupInfo,
            out ProcessInformation lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Field order and sizes must mirror the Win32 STARTUPINFO structure, because it is passed
        /// by reference to CreateProcess. Only cb is set here; the rest stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public IntPtr lpReserved;
            public IntPtr lpDesktop;
            public IntPtr lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// CreateProcess fills this with the two handles the caller must close, plus the new
        /// process and thread ids.
        /// </summary>
        private struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }
    }
}
