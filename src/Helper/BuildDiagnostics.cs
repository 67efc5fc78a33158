using System.Diagnostics;

namespace ObroLio.Resources.Helper;

/// <summary>
/// Debug diagnostics hook kept for development builds.
/// Calls to it are compiled only in DEBUG builds.
/// </summary>
internal static class BuildDiagnostics
{
    /// <summary>
    /// Emit a debug diagnostic. Every call site is removed outside DEBUG builds
    /// by ConditionalAttribute.
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteLine(string message)
    {
    }

    /// <summary>
    /// Emit a formatted debug diagnostic with the same RELEASE exclusion behavior.
    /// </summary>
    [Conditional("DEBUG")]
    public static void WriteLine(string format, params object[] args)
    {
    }
}
