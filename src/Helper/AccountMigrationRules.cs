/*
 * Decides from SQLite login values whether a positive-uid session should replace the protected
 * store, and whether any legacy login exists.
 */
namespace ObroLio.Resources.Helper;

internal static class AccountMigrationRules
{
    public static bool SqliteLoginShouldReplaceProtectedStore(int sqliteUid, bool sqliteHasSession)
    {
        return sqliteUid > 0 && sqliteHasSession;
    }

    public static bool SqliteHasLegacyLogin(int sqliteUid, int sqliteAccountCount)
    {
        return sqliteUid > 0 || sqliteAccountCount > 0;
    }
}
