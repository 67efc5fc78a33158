namespace ObroLio.Resources.Helper;

/// <summary>
/// File type from FileHelper.ExtensionDistinguish. Dir is 0: FilesSelectViewModel treats 0 as a folder.
/// </summary>
public enum FileExtension
{
    Dir,
    Video,
    Image,
    Audio,
    Musiclist,
    Epub,
    Word,
    Txt,
    Torrent,
    Pdf,
    PPT,
    Excel,
    Hyperlinks,
    Compress,
    APK,
    Unknown
}
