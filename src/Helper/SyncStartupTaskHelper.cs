// Plain stand-in: the packaged startup task is a Windows host service this build cannot reach.
using System.Threading.Tasks;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Keeps the packaged app's startup task enabled, so the app and its sync engine start with
    /// Windows.
    /// </summary>
    internal static class SyncStartupTaskHelper
    {
        /// <summary>
        /// True when the startup task is enabled.
        /// </summary>
        public static Task<bool> EnsureEnabledAsync()
        {
            // Windows.ApplicationModel.StartupTask is not in this build's Windows Runtime surface, so nothing can be enabled: reports false.
            return Task.FromResult(false);
        }
    }
}
