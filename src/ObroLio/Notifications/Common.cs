/*
 * Key names shared by toast arguments and activation handling.
 */
namespace ObroLio.Notifications
{
    internal class Common
    {
        public const string scenarioTag = "scenarioId";
        public const string contentTag = "content";
    }
}
