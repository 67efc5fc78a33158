/*
 * Keeps the signed-in user and the list of known accounts in memory and mirrors them to one
 * protected file, account.dat, under the roaming path. Every public method takes SyncRoot and
 * calls LoadUnlockedIfNeeded first. The first call of any kind therefore decrypts the file, merges
 * login rows that DataBaseHelper reads from SQLite, rewrites the file and deletes those rows.
 * Writers change CurrentUser and Accounts, then call PersistAccount, which serializes both as an
 * AccountState, protects the text with LocalDataProtector and replaces the file through a temp
 * copy. Callers only ever receive strings built by IFHandle.Standard from deep copies, never the
 * cached objects.
 */
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Protected local account store. Sensitive login material never rests in SQLite.
    /// The external UserInfoModel envelope remains for backward compatibility with
    /// existing callers, but no private field crosses the disk boundary.
    /// </summary>
    internal static class AccountStore
    {
        /// <summary>
        /// Written into every AccountState; TryReadAccount rejects a file whose version differs,
        /// and LoadUnlockedIfNeeded then clears local sign-in state.
        /// </summary>
        private const int CurrentVersion = 1;
        /// <summary>
        /// Guards _loaded, CurrentUser and Accounts; the private helpers below expect the caller to
        /// already hold it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Set in a finally block, so a load that failed and cleared everything is not attempted
        /// again while the process runs.
        /// </summary>
        private static bool _loaded;
        private static UserInfoModel CurrentUser { get; set; }
        /// <summary>
        /// Keyed in practice by uid_org: UpsertAccountUnlocked replaces the entry with the same
        /// uid_org instead of adding a second one.
        /// </summary>
        private static List<UserInfoModel> Accounts { get; } = new List<UserInfoModel>();

        private static string AccountDir => App.GlobalVariable.RoamingPath;

        private static string AccountPath => Path.Combine(AccountDir, "account.dat");

        public static void Load()
        {
            lock (SyncRoot) LoadUnlockedIfNeeded();
        }

        public static string GetCurrentEnvelope()
        {
            lock (SyncRoot)
            {
                LoadUnlockedIfNeeded();
                // Returns null when nobody is signed in; otherwise it formats a copy, so changes
                // made by the caller cannot reach the cache.
                return CurrentUser is null ? null : IFHandle.Standard(CloneUser(CurrentUser));
            }
        }

        public static void SaveCurrentFromEnvelope(string value)
        {
            lock (SyncRoot)
            {
                LoadUnlockedIfNeeded();
                // An empty or whitespace value signs the current user out but keeps the saved
                // account list; if that list is also empty, PersistAccount deletes the file.
                if (string.IsNullOrWhiteSpace(value))
                {
                    CurrentUser = null;
                    PersistAccount();
                    return;
                }

                UserInfoModel parsed = TryParseUser(value);
                // Input that cannot be parsed, or that has no positive uid_org, is ignored without
                // touching memory or disk.
                if (parsed is null || parsed.uid_org <= 0) return;
                CurrentUser = CloneUser(parsed);
                UpsertAccountUnlocked(parsed);
                PersistAccount();
            }
        }

        public static void UpsertAccountFromEnvelope(string name, string value)
        {
            lock (SyncRoot)
            {
                LoadUnlockedIfNeeded();
                UserInfoModel parsed = TryParseUser(value);
                if (parsed is null || parsed.uid_org <= 0) return;
                // A positive numeric name overrides the uid_org in the payload. For example, name
                // "42" stores the account under 42 whatever the JSON says. Any other name leaves
                // the payload's id unchanged.
                if (int.TryParse(name, out int key) && key > 0) parsed.uid_org = key;
                UpsertAccountUnlocked(parsed);
                PersistAccount();
            }
        }

        public static void DeleteAccount(string name)
        {
            lock (SyncRoot)
            {
                LoadUnlockedIfNeeded();
                if (!int.TryParse(name, out int uid) || uid <= 0) return;
                // Removing the signed-in user's uid also signs that user out before the file is
                // rewritten.
                Accounts.RemoveAll(x => x.uid_org == uid);
                if (CurrentUser?.uid_org == uid) CurrentUser = null;
                PersistAccount();
            }
        }

        public static List<string> GetAccountEnvelopes()
        {
            lock (SyncRoot)
            {
                LoadUnlockedIfNeeded();
                List<string> values = new List<string>(Accounts.Count);
                foreach (UserInfoModel account in Accounts)
                    values.Add(IFHandle.Standard(CloneUser(account)));
                return values;
            }
        }

        private static void LoadUnlockedIfNeeded()
        {
            // Later calls return here at once; the work below runs on the first call only, whether
            // it succeeds or fails.
            if (_loaded) return;
            DataBaseHelper.EnsureSchema();
            ResetMemory();
            try
            {
                // Recorded before any merge, so that a first run without account.dat still writes
                // one when SQLite held a login.
                bool hadProtectedStore = File.Exists(AccountPath);
                if (hadProtectedStore)
                {
                    // If an existing file fails to decrypt, parse or match the version, the load
                    // is treated as an error, and the catch below turns that into a full sign-out
                    // and deletion.
                    if (!TryReadAccount(out AccountState state))
                        throw new CryptographicException("The protected account cache cannot be decrypted.");
                    ApplyAccount(state);
                }

                // Merge the legacy SQLite login once, then persist the unified
                // protected document and remove the old SQLite secret copy.
                if (OverlayLegacySqliteIfPresent() || !hadProtectedStore)
                {
                    // Nothing is written when there is nothing to keep. Otherwise the new file is
                    // read back to prove it decrypts before memory is replaced with its contents.
                    if (CurrentUser is not null || Accounts.Count > 0)
                    {
                        PersistAccount();
                        if (!TryReadAccount(out AccountState migrated))
                            throw new CryptographicException("The migrated account cache could not be verified.");
                        ApplyAccount(migrated);
                    }
                }
                // Runs on every first load that gets this far, not only after a merge; any failure
                // inside it is swallowed by DeleteLegacySqliteAuthRows.
                DeleteLegacySqliteAuthRows();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. ClearUnlocked then empties memory and
                // deletes account.dat, its temp file and the SQLite login rows.
                ApiV2Diagnostics.Write("AccountStore.Load failed; local sign-in state was cleared: {0}", ex.Message);
                ClearUnlocked();
            }
            finally
            {
                _loaded = true;
            }
        }

        private static bool OverlayLegacySqliteIfPresent()
        {
            UserInfoModel legacyCurrent = TryParseUser(DataBaseHelper.ReadLegacyEncryptedValue("UserInfo", "UserInfo"));
            List<UserInfoModel> legacyAccounts = DataBaseHelper.ReadLegacyEncryptedTable("UserList");
            // Returns false when AccountMigrationRules reports no SQLite login, which leaves the
            // protected state as loaded and skips the rewrite.
            if (!AccountMigrationRules.SqliteHasLegacyLogin(legacyCurrent?.uid_org ?? 0, legacyAccounts.Count))
                return false;

            // Existing accounts found only in SQLite are retained. The legacy
            // current login replaces the protected one only when the migration
            // rules allow it.
            foreach (UserInfoModel account in legacyAccounts)
                if (account.uid_org > 0) UpsertAccountUnlocked(account);

            // The rule receives only the legacy uid and whether a session_key is present. When it
            // agrees, the SQLite login becomes current even if account.dat already had one.
            if (AccountMigrationRules.SqliteLoginShouldReplaceProtectedStore(
                    legacyCurrent?.uid_org ?? 0,
                    !string.IsNullOrEmpty(legacyCurrent?.session_key)))
            {
                CurrentUser = CloneUser(legacyCurrent);
                UpsertAccountUnlocked(CurrentUser);
                ApiV2Diagnostics.Write("AccountStore: overlaid SQLite login uid_org={0}", CurrentUser.uid_org);
                return true;
            }
            // Otherwise the legacy login only fills an empty current slot. True is still returned
            // so that the caller rewrites the file with the accounts merged above.
            if (CurrentUser is null && legacyCurrent?.uid_org > 0)
            {
                CurrentUser = CloneUser(legacyCurrent);
                UpsertAccountUnlocked(CurrentUser);
            }
            return true;
        }

        private static void UpsertAccountUnlocked(UserInfoModel user)
        {
            UserInfoModel clone = CloneUser(user);
            // Linear search by uid_org; a match is replaced in place, which keeps list order, and
            // a new uid is appended at the end.
            int index = Accounts.FindIndex(x => x.uid_org == clone.uid_org);
            if (index >= 0) Accounts[index] = clone;
            else Accounts.Add(clone);
        }

        private static void PersistAccount()
        {
            // With no current user and no accounts, the disk is emptied as well: the file and any
            // leftover temp file are removed instead of writing an empty document.
            if (CurrentUser is null && Accounts.Count == 0)
            {
                TryDelete(AccountPath);
                TryDelete(AccountPath + ".tmp");
                return;
            }

            Directory.CreateDirectory(AccountDir);
            string plain = JsonConvert.SerializeObject(new AccountState
            {
                version = CurrentVersion,
                user = CurrentUser is null ? null : CloneUser(CurrentUser),
                accounts = CloneAccounts(),
            });
            string protectedValue = LocalDataProtector.ProtectString(plain, "AccountState");
            string tempPath = AccountPath + ".tmp";
            try
            {
                // A temp file in the same directory keeps replacement atomic.
                File.WriteAllText(tempPath, protectedValue, Encoding.UTF8);
                File.Move(tempPath, AccountPath, overwrite: true);
            }
            finally
            {
                // After a successful move this finds no temp file and does nothing. After a failed
                // write or move it removes the partial file, and the exception still reaches the
                // caller.
                TryDelete(tempPath);
            }
        }

        private static bool TryReadAccount(out AccountState state)
        {
            state = new AccountState();
            try
            {
                // Every failure here ends as false rather than an exception, including a missing
                // file, failed unprotection or bad JSON.
                if (!LocalDataProtector.TryUnprotectString(File.ReadAllText(AccountPath, Encoding.UTF8), "AccountState", out string plain))
                    return false;
                AccountState loaded = JsonConvert.DeserializeObject<AccountState>(plain);
                // A null document also fails this check, because a null version never equals
                // CurrentVersion.
                if (loaded?.version != CurrentVersion) return false;
                state = loaded;
                // A document saved with "accounts": null gets an empty list, so ApplyAccount can
                // loop over it.
                state.accounts ??= new List<UserInfoModel>();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void ApplyAccount(AccountState state)
        {
            // A stored user without a positive uid_org yields no current user. Accounts pass
            // through UpsertAccountUnlocked: null entries and non-positive ids are dropped, and
            // for duplicate ids the last one wins.
            CurrentUser = state.user is null || state.user.uid_org <= 0 ? null : CloneUser(state.user);
            Accounts.Clear();
            foreach (UserInfoModel account in state.accounts)
                if (account?.uid_org > 0) UpsertAccountUnlocked(account);
        }

        private static UserInfoModel TryParseUser(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // The IFHandle format is tried first. If it yields no positive uid_org, the same
                // text is read as plain JSON, so both envelope and raw user JSON are accepted.
                UserInfoModel parsed = IFHandle.Analyze<UserInfoModel>(json, out _, "");
                if (parsed?.uid_org > 0) return parsed;
                UserInfoModel raw = JsonConvert.DeserializeObject<UserInfoModel>(json);
                return raw?.uid_org > 0 ? raw : null;
            }
            catch
            {
                return null;
            }
        }

        private static UserInfoModel CloneUser(UserInfoModel user)
        {
            // Deep copy made by a JSON round trip, so only members that Newtonsoft.Json serializes
            // carry over; a null result throws instead of storing null.
            return JsonConvert.DeserializeObject<UserInfoModel>(JsonConvert.SerializeObject(user))
                ?? throw new JsonSerializationException("Unable to copy the cached user.");
        }

        private static List<UserInfoModel> CloneAccounts()
        {
            List<UserInfoModel> copy = new List<UserInfoModel>(Accounts.Count);
            foreach (UserInfoModel account in Accounts) copy.Add(CloneUser(account));
            return copy;
        }

        private static void ResetMemory()
        {
            CurrentUser = null;
            Accounts.Clear();
        }

        private static void ClearUnlocked()
        {
            ResetMemory();
            TryDelete(AccountPath);
            TryDelete(AccountPath + ".tmp");
            DeleteLegacySqliteAuthRows();
        }

        private static void DeleteLegacySqliteAuthRows()
        {
            try { DataBaseHelper.DeleteLegacyAuthRows(); }
            catch { /* Non-auth database compatibility must not block login. */ }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { /* Best effort cleanup of local temporary files. */ }
        }

        private sealed class AccountState
        {
            /// <summary>
            /// Because of these initializers, a document with no version field deserializes as
            /// CurrentVersion and passes TryReadAccount's check; a missing accounts field becomes
            /// an empty list.
            /// </summary>
            public int version { get; set; } = CurrentVersion;
            public UserInfoModel user { get; set; }
            public List<UserInfoModel> accounts { get; set; } = new List<UserInfoModel>();
        }
    }
}
