namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// user32 mouse_event button flags; a down and an up together send a whole click.
    /// </summary>
    [Flags]
    public enum MouseEventFlags
    {
        LEFTDOWN = 0x0002,
        LEFTUP = 0x0004,
        RIGHTDOWN = 0x0008,
        RIGHTUP = 0x0010
    }
}
