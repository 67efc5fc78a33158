/*
 * Three tip kinds, where None has value zero and is the default.
 */
namespace ObroLio.Resources.UserControls.VlcPlayer.ViewModels;

public enum TipType
{
    None,
    Hoppy,
    Opening
}
