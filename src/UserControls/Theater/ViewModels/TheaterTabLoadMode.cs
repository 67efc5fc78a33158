/*
 * Three load modes; an unset value equals Initial, the zero member.
 */
namespace ObroLio.Resources.UserControls.Theater.ViewModels;

internal enum TheaterTabLoadMode
{
    Initial,
    Refresh,
    Silent
}
