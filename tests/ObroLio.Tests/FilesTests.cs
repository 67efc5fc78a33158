using ObroLio.Resources.Helper;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;

namespace ObroLio.Tests;

/// <summary>
/// FileInfoModel holds a WPF Thickness and cannot load here, so the list getters (Extension, Thumb,
/// ThumbMedium) and FileParentListHelper are covered through the FileHelper rules they call.
/// </summary>
public class FilesTests
{
    [Fact]
    public void Extension_FlagsWinThenExactSpellingsDecide()
    {
        // A set flag beats the spelling: is_dir 1 and is_music_list 0 both override "mp4".
        Assert.Equal(FileExtension.Dir, FileHelper.ExtensionDistinguish("mp4", is_dir: 1));
        Assert.Equal(FileExtension.Musiclist, FileHelper.ExtensionDistinguish("mp4", is_music_list: 0));
        Assert.Equal(FileExtension.Video, FileHelper.ExtensionDistinguish("mkv"));
        // A two-part extension such as "tar.gz" is matched as one listed spelling.
        Assert.Equal(FileExtension.Compress, FileHelper.ExtensionDistinguish("tar.gz"));
        Assert.Equal(FileExtension.Image, FileHelper.ExtensionDistinguish("HEIC"));
        Assert.Equal(FileExtension.Musiclist, FileHelper.ExtensionDistinguish("musiclist"));
        // Case-sensitive: only the listed spellings match.
        Assert.Equal(FileExtension.Unknown, FileHelper.ExtensionDistinguish("PNG"));
        // Blank and null input give Unknown rather than throwing.
        Assert.Equal(FileExtension.Unknown, FileHelper.ExtensionDistinguish(" "));
        Assert.Equal(FileExtension.Unknown, FileHelper.ExtensionDistinguish(null!));
    }

    [Fact]
    public void DirectorySize_SumsNestedFilesAndMissingFolderIsZero()
    {
        var root = Directory.CreateTempSubdirectory("files-tests");
        try
        {
            File.WriteAllBytes(Path.Combine(root.FullName, "a.bin"), new byte[10]);
            var sub = root.CreateSubdirectory("sub");
            File.WriteAllBytes(Path.Combine(sub.FullName, "b.bin"), new byte[5]);
            sub.CreateSubdirectory("empty");

            // 10 bytes at the top plus 5 in "sub" gives 15; the empty folder adds nothing.
            Assert.Equal(15, FileHelper.DirectoryFileLengthTraversal(root));
            // Only files are counted, not the folders that hold them.
            Assert.Equal(2, FileHelper.DirectoryFileTraversal(root).Count);
            Assert.Equal("empty", Assert.Single(FileHelper.DirectoryEmptyTraversal(root)).Name);
        }
        finally
        {
            root.Delete(true);
        }
        // The folder is gone by now, so a missing folder gives 0 and an empty list rather than
        // throwing.
        Assert.Equal(0, FileHelper.DirectoryFileLengthTraversal(root));
        Assert.Empty(FileHelper.DirectoryFileTraversal(root));
    }

    [Fact]
    public void SortOrder_MapsTypeAndDirectionToTheListKey()
    {
        Assert.Equal("update_desc", new FileInfoSortModel { Type = 3, Scending = 1 }.Order);
        Assert.Equal("ext_asc", new FileInfoSortModel { Type = 2, Scending = 0 }.Order);
        // An unmapped Type gives "name_asc" even with Scending 1.
        Assert.Equal("name_asc", new FileInfoSortModel { Type = 9, Scending = 1 }.Order);
    }

    [Fact]
    public void Thumbnails_FollowExtensionAndRootPageName()
    {
        Assert.Equal("pack://application:,,,/Resources/Images/Files/Video.png", FileHelper.FileExtensionToImage(FileExtension.Video));
        Assert.Equal("pack://application:,,,/Resources/Images/Files/Medium/Folder.png", FileHelper.FileExtensionToImageMedium(FileExtension.Dir));
        // A value outside the enum falls back to the Unknown image in both sizes.
        Assert.EndsWith("/Files/Unknown.png", FileHelper.FileExtensionToImage((FileExtension)99));
        Assert.EndsWith("/Files/Medium/Unknown.png", FileHelper.FileExtensionToImageMedium((FileExtension)99));

        // A root folder (fid 0) is drawn by the page it names.
        Assert.EndsWith("/FolderRecycle.png", FileHelper.FileDirFileNameToImage(Lang.FileRecycle));
        Assert.EndsWith("/FolderFiles.png", FileHelper.FileDirFileNameToImage(Lang.AppName));
        Assert.EndsWith("/Files/Folder.png", FileHelper.FileDirFileNameToImage("Other"));
        // A null name gets the plain folder image, like any name that is not a root page.
        Assert.EndsWith("/Files/Folder.png", FileHelper.FileDirFileNameToImage(null!));
    }
}
