namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// user32 mouse_event flags under their MOUSEEVENTF_ names.
    /// </summary>
    [Flags]
    public enum MouseEvent
    {
        MOUSEEVENTF_RIGHTDOWN = 0x0008,
        MOUSEEVENTF_RIGHTUP = 0x0010
    }
}
