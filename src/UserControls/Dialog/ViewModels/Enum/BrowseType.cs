namespace ObroLio.Resources.UserControls.Dialog.ViewModels.Enum
{
    /// <summary>
    /// Steps of the image browser; the names are the command parameters.
    /// </summary>
    public enum BrowseType
    {
        Previous,
        Next
    }
}
