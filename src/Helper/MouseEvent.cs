namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// user32 mouse_event flags under their MOUSEEVENTF_ names.
    /// </summary>
    [Flags]
    public enum MouseEvent
    {
        MOUSEEVENTF_LEFTDOWN = 0x0002,
        MOUSEEVENTF_LEFTUP = 0x0004,
        MOUSEEVENTF_RIGHTDOWN = 0x0008,
        MOUSEEVENTF_RIGHTUP = 0x0010
    }
}
