/*
 * Three subtitle kinds; an unset value equals Subtitle, the zero member.
 */
namespace ObroLio.Resources.Models;

public enum SubtitleType
{
    Subtitle,
    OpenSubtitle,
    LocalSubtitle
}
