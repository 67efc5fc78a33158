/*
 * Six detail states; an unset value equals MultipleFiles, the zero member.
 */
namespace ObroLio.Resources.UserControls.FirstLevel.ViewModels;

public enum DetailState
{
    MultipleFiles,
    BaseFile,
    OrdinaryFile,
    ShareFile,
    SubFile,
    ShareSubscribe
}
