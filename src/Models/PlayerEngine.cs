/*
 * Values are set explicitly from one, so the default zero names no engine.
 */
namespace ObroLio.Resources.Models;

public enum PlayerEngine
{
    Vlc = 1,
    FFmpeg = 2,
    Mpv = 3
}
