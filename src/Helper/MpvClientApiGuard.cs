namespace ObroLio.Resources.Helper;

/// <summary>
/// Guards calls into the mpv client API.
/// </summary>
internal static class MpvClientApiGuard
{
    /// <summary>
    /// Calls are allowed only before disposal and while the native handle is non-zero.
    /// </summary>
    public static bool CanCall(bool disposed, nint handle) => !disposed && handle != nint.Zero;
}
