using System.Runtime.CompilerServices;

namespace ObroLio.Resources.Helper;

/// <summary>
/// Error log of the mpv player window: exceptions go to the mpv player log beside its diagnostics.
/// </summary>
internal static class LogHelper
{
    public static void Error(Exception ex, [CallerMemberName] string caller = "") =>
        MpvPlayerDiagnostics.WriteException(caller, ex);
}
