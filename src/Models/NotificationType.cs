/*
 * Six notification kinds, numbered zero to five in declaration order.
 */
namespace ObroLio.Resources.Models;

public enum NotificationType
{
    invite,
    family_invite,
    transcoding_complete,
    at,
    update,
    offline_task_success
}
