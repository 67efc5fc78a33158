using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Keeps the packaged app's startup task enabled, so the app and its sync engine start with
    /// Windows.
    /// </summary>
    internal static class SyncStartupTaskHelper
    {
        // The id of the startup task declared in the package manifest.
        private const string TaskId = "ObroLioStartupTask";

        /// <summary>
        /// True when the startup task is enabled.
        /// </summary>
        public static async Task<bool> EnsureEnabledAsync()
        {
            var task = await StartupTask.GetAsync(TaskId);
            // Only a task that is merely off can be asked for; one turned off by the user or a policy stays off.
            var state = task.State == StartupTaskState.Disabled ? await task.RequestEnableAsync() : task.State;
            return state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
        }
    }
}
