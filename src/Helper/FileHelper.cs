/*
 * Static helpers for the client's local file work: streaming an HTTP response to disk, mapping an
 * extension string to a FileExtension category, and mapping that category or a localized folder
 * name to a pack URI icon. They also walk, measure and empty local directory trees, clean names
 * and paths of characters Windows rejects, build per-URL cache paths under the roaming folder, and
 * write logs and subtitle files. The path helpers build on one another: DownloadPathSynthetic and
 * NormalizeDownloadFilePath go through SanitizeFileName, SanitizeRelativePath and
 * SanitizeDirectoryPath. FilesDragImageGet reads the pack URIs and, for a single file, the path
 * from CacheImagePathFind. The only state shared is App.GlobalVariable.RoamingPath.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Image = System.Drawing.Image;

namespace ObroLio.Resources.Helper
{
    public static class FileHelper
    {
        /// <summary>
        /// 异步文件下载，使用http的方式比较
        /// </summary>
        /// <param name="url"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static async Task FileDownload(string url, string path)
        {
            // A path whose parent cannot be resolved, such as a bare root, gives a null Directory,
            // and the method returns without downloading. Otherwise a missing parent folder is
            // created first, because FileStream does not create directories.
            var dir = new FileInfo(path).Directory;
            if(dir is not null)
            {
                if(!dir.Exists)
                {
                    Directory.CreateDirectory(dir.FullName);
                }
            }
            else
            {
                return;
            }
            // Each call makes and disposes its own HttpClient. The body is read as a stream, so it
            // is copied in 1 KB chunks rather than held whole in memory.
            using var client = new HttpClient();
            using var response = await client.GetAsync(url);
            using var streamToReadFrom = await response.Content.ReadAsStreamAsync();
            // FileMode.Create truncates any existing file at the path, so a repeat download
            // replaces it.
            using var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write);
            byte[] bytebuffer = new byte[1024];
            int bytesRead;
            // The loop ends when ReadAsync returns 0 at end of stream; that last pass writes a
            // zero-length slice, which changes nothing.
            do
            {
                bytesRead = await streamToReadFrom.ReadAsync(bytebuffer.AsMemory(0,1024));

                await fileStream.WriteAsync(bytebuffer.AsMemory(0,bytesRead));
            } while (bytesRead > 0);
            await fileStream.FlushAsync();
            fileStream.Dispose();
        }
        /// <summary>
        /// 文件扩展名类型判定
        /// </summary>
        /// <param name="ext"></param>
        /// <returns></returns>
        public static FileExtension ExtensionDistinguish(string ext, int is_dir = 0, int is_music_list = -1)
        {
            // The flags are checked before the extension. A directory wins over everything, and
            // any is_music_list of 0 or more marks a music list, so the default -1 means not a
            // music list; for example ExtensionDistinguish("mp4", 1) returns Dir.
            if(is_dir == 1)
            {
                return FileExtension.Dir;
            }
            if (is_music_list >= 0)
            {
                return FileExtension.Musiclist;
            }
            // A null, empty or whitespace ext, such as for a file without an extension, comes out
            // as Unknown.
            if (string.IsNullOrWhiteSpace(ext))
            {
                return FileExtension.Unknown;
            }
            // ext is expected without the leading dot, and the comparisons are ordinal and
            // case-sensitive: "png" gives Image but "PNG" reaches the final Unknown. That is why a
            // few upper-case spellings such as HEIC and MOV are listed alongside the lower-case
            // ones.
            if (ext.Equals("apk"))
            {
                return FileExtension.APK;
            }
            else if (ext.Equals("zip") || ext.Equals("rar") || ext.Equals("gz") || ext.Equals("bz2") || ext.Equals("xz") || ext.Equals("tar") || ext.Equals("tar.gz") || ext.Equals("tar.bz2") || ext.Equals("tar.xz") || ext.Equals("7z"))
            {
                return FileExtension.Compress;
            }
            else if (ext.Equals("xls") || ext.Equals("xlsx"))
            {
                return FileExtension.Excel;
            }
            else if (ext.Equals("html"))
            {
                return FileExtension.Hyperlinks;
            }
            else if (ext.Equals("png") || ext.Equals("jpg") || ext.Equals("bmp") || ext.Equals("tif") || ext.Equals("jpeg") || ext.Equals("ico") || ext.Equals("HEIC") || ext.Equals("heic"))
            {
                return FileExtension.Image;
            }
            else if (ext.Equals("wav") || ext.Equals("mp3") || ext.Equals("wma") || ext.Equals("vqf") || ext.Equals("m4a") || ext.Equals("flac"))
            {
                return FileExtension.Audio;
            }
            else if (ext.Equals("pdf"))
            {
                return FileExtension.Pdf;
            }
            else if (ext.Equals("ppt") || ext.Equals("pptx"))
            {
                return FileExtension.PPT;
            }
            else if (ext.Equals("txt") || ext.Equals("cs") || ext.Equals("srt") || ext.Equals("lrc"))
            {
                return FileExtension.Txt;
            }
            else if (ext.Equals("mp4") || ext.Equals("mkv") || ext.Equals("avi") || ext.Equals("wmv") || ext.Equals("mov")  || ext.Equals("MOV") || ext.Equals("flv") || ext.Equals("avi") || ext.Equals("ts"))
            {
                return FileExtension.Video;
            }
            else if (ext.Equals("doc") || ext.Equals("docx"))
            {
                return FileExtension.Word;
            }
            else if (ext.Equals("torrent"))
            {
                return FileExtension.Torrent;
            }
            else if (ext.Equals("epub") || ext.Equals("mobi") || ext.Equals("azw3"))
            {
                return FileExtension.Epub;
            }
            else if (ext.Equals("musiclist"))
            {
                return FileExtension.Musiclist;
            }
            // Any extension not in the lists above ends here, including a dotted form such as
            // ".txt".
            return FileExtension.Unknown;
        }
        /// <summary>
        /// 文件扩展名缩略图封装
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static string FileExtensionToImage(FileExtension extension)
        {
            // Each category maps to a WPF pack URI of an icon embedded in the application. The
            // discard arm gives the Unknown icon to enum values without an icon of their own.
            return extension switch
            {
                FileExtension.Dir => $"pack://application:,,,/Resources/Images/Files/Folder.png",
                FileExtension.Unknown => $"pack://application:,,,/Resources/Images/Files/Unknown.png",
                FileExtension.APK => $"pack://application:,,,/Resources/Images/Files/APK.png",
                FileExtension.Compress => $"pack://application:,,,/Resources/Images/Files/Compress.png",
                FileExtension.Excel => $"pack://application:,,,/Resources/Images/Files/Excel.png",
                FileExtension.Hyperlinks => $"pack://application:,,,/Resources/Images/Files/Hyperlinks.png",
                FileExtension.Image => $"pack://application:,,,/Resources/Images/Files/Image.png",
                FileExtension.Audio => $"pack://application:,,,/Resources/Images/Files/Audio.png",
                FileExtension.Pdf => $"pack://application:,,,/Resources/Images/Files/Pdf.png",
                FileExtension.PPT => $"pack://application:,,,/Resources/Images/Files/PPT.png",
                FileExtension.Txt => $"pack://application:,,,/Resources/Images/Files/Txt.png",
                FileExtension.Video => $"pack://application:,,,/Resources/Images/Files/Video.png",
                FileExtension.Word => $"pack://application:,,,/Resources/Images/Files/Word.png",
                FileExtension.Torrent => $"pack://application:,,,/Resources/Images/Files/Torrent.png",
                FileExtension.Epub => $"pack://application:,,,/Resources/Images/Files/Epub.png",
                FileExtension.Musiclist => $"pack://application:,,,/Resources/Images/Files/Musiclist.png",
                _ => $"pack://application:,,,/Resources/Images/Files/Unknown.png",
            };
        }

        /// <summary>
        /// 文件扩展名缩略图封装-中
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static string FileExtensionToImageMedium(FileExtension extension)
        {
            // Same mapping as FileExtensionToImage, pointing into the Medium subfolder for the
            // larger icon set. A FileExtension value added later shows the Unknown icon in both
            // switches until it gets its own arm.
            return extension switch
            {
                FileExtension.Dir => $"pack://application:,,,/Resources/Images/Files/Medium/Folder.png",
                FileExtension.Unknown => $"pack://application:,,,/Resources/Images/Files/Medium/Unknown.png",
                FileExtension.APK => $"pack://application:,,,/Resources/Images/Files/Medium/APK.png",
                FileExtension.Compress => $"pack://application:,,,/Resources/Images/Files/Medium/Compress.png",
                FileExtension.Excel => $"pack://application:,,,/Resources/Images/Files/Medium/Excel.png",
                FileExtension.Hyperlinks => $"pack://application:,,,/Resources/Images/Files/Medium/Hyperlinks.png",
                FileExtension.Image => $"pack://application:,,,/Resources/Images/Files/Medium/Image.png",
                FileExtension.Audio => $"pack://application:,,,/Resources/Images/Files/Medium/Audio.png",
                FileExtension.Pdf => $"pack://application:,,,/Resources/Images/Files/Medium/Pdf.png",
                FileExtension.PPT => $"pack://application:,,,/Resources/Images/Files/Medium/PPT.png",
                FileExtension.Txt => $"pack://application:,,,/Resources/Images/Files/Medium/Txt.png",
                FileExtension.Video => $"pack://application:,,,/Resources/Images/Files/Medium/Video.png",
                FileExtension.Word => $"pack://application:,,,/Resources/Images/Files/Medium/Word.png",
                FileExtension.Torrent => $"pack://application:,,,/Resources/Images/Files/Medium/Torrent.png",
                FileExtension.Epub => $"pack://application:,,,/Resources/Images/Files/Medium/Epub.png",
                FileExtension.Musiclist => $"pack://application:,,,/Resources/Images/Files/Medium/Musiclist.png",
                _ => $"pack://application:,,,/Resources/Images/Files/Medium/Unknown.png",
            };
        }

        /// <summary>
        /// 文件夹缩略图
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string FileDirFileNameToImage(string fileName)
        {
            // A null fileName is compared as an empty string, so it matches none of the names and
            // gets the plain folder icon. The names come from the language resources, so a special
            // icon appears only when the folder name equals the text of the active language
            // exactly.
            if((fileName??"").Equals(Langs.Lang.FileRecent))
            {
                return $"pack://application:,,,/Resources/Images/Files/FolderRecent.png";
            }
            else if((fileName ?? "").Equals(Langs.Lang.AppName))
            {
                return $"pack://application:,,,/Resources/Images/Files/FolderFiles.png";
            }
            else if ((fileName ?? "").Equals(Langs.Lang.FileShared))
            {
                return $"pack://application:,,,/Resources/Images/Files/FolderShare.png";
            }
            else if ((fileName ?? "").Equals(Langs.Lang.FileOffline))
            {
                return $"pack://application:,,,/Resources/Images/Files/FolderOffline.png";
            }
            else if ((fileName ?? "").Equals(Langs.Lang.FileRecycle))
            {
                return $"pack://application:,,,/Resources/Images/Files/FolderRecycle.png";
            }
            else if ((fileName ?? "").Equals(Langs.Lang.FileStarred))
            {
                return $"pack://application:,,,/Resources/Images/Files/FolderStarred.png";
            }
            return $"pack://application:,,,/Resources/Images/Files/Folder.png";
        }

        /// <summary>
        /// 文件夹目录递归
        /// </summary>
        /// <param name="directoryInfo"></param>
        /// <returns></returns>
        public static List<FileInfo> DirectoryFileTraversal(DirectoryInfo directoryInfo)
        {
            // Depth-first: the files of a directory come before those of its subfolders, and each
            // subtree follows in the order GetDirectories returns it. A directory that does not
            // exist gives an empty list rather than an exception.
            var fileList = new List<FileInfo>();
            if (directoryInfo.Exists)
            {
                FileInfo[] fileInfos = directoryInfo.GetFiles();
                foreach (FileInfo fileInfo in fileInfos)
                {
                    fileList.Add(fileInfo);
                }
                DirectoryInfo[] childDirectoryInfos = directoryInfo.GetDirectories();
                foreach (DirectoryInfo childDirectoryInfo in childDirectoryInfos)
                {
                    fileList.AddRange(DirectoryFileTraversal(childDirectoryInfo));
                }
            }
            return fileList;
        }
        /// <summary>
        /// 文件夹文件大小递归
        /// </summary>
        /// <param name="directoryInfo"></param>
        /// <returns></returns>
        public static long DirectoryFileLengthTraversal(DirectoryInfo directoryInfo)
        {
            // Sums the byte length of every file below the directory, recursively. For example, a
            // folder with a 100-byte file and a subfolder holding a 50-byte file gives 150; a
            // missing directory gives 0.
            long total_size = 0;
            if (Directory.Exists(directoryInfo.FullName))
            {
                FileInfo[] fileInfos = directoryInfo.GetFiles();
                foreach (FileInfo fileInfo in fileInfos)
                {
                    total_size += fileInfo.Length;
                }
                DirectoryInfo[] childDirectoryInfos = directoryInfo.GetDirectories();
                foreach (DirectoryInfo childDirectoryInfo in childDirectoryInfos)
                {
                    total_size += DirectoryFileLengthTraversal(childDirectoryInfo);
                }
            }
            return total_size;
        }
        /// <summary>
        /// 文件夹文件删除递归
        /// </summary>
        /// <param name="directoryInfo"></param>
        public static void DirectoryFileDeleteTraversal(DirectoryInfo directoryInfo)
        {
            // Only files are removed; the folder tree itself is left in place. The directory must
            // exist, since GetFiles throws for a missing one. A file that cannot be deleted, for
            // example because it is open, is skipped silently and the walk continues.
            FileInfo[] fileInfos = directoryInfo.GetFiles();
            foreach (FileInfo fileInfo in fileInfos)
            {
                try
                {
                    fileInfo.Delete();
                }
                catch 
                { 

                }
            }
            DirectoryInfo[] childDirectoryInfos = directoryInfo.GetDirectories();
            foreach (DirectoryInfo childDirectoryInfo in childDirectoryInfos)
            {
                DirectoryFileDeleteTraversal(childDirectoryInfo);
            }
        }

        /// <summary>
        /// 文件文件夹删除递归
        /// </summary>
        /// <param name="directoryInfo"></param>
        public static void DirectoryFileFolderDeleteTraversal(DirectoryInfo directoryInfo)
        {
            // Unlike DirectoryFileDeleteTraversal this also removes subfolders, but never the
            // directory passed in.
            FileInfo[] fileInfos = directoryInfo.GetFiles();
            foreach (FileInfo fileInfo in fileInfos)
            {
                try
                {   
                    fileInfo.Delete();
                }
                catch 
                {
                    
                }
            }
            DirectoryInfo[] childDirectoryInfos = directoryInfo.GetDirectories();
            foreach (DirectoryInfo childDirectoryInfo in childDirectoryInfos)
            {
                // Each child is emptied before it is deleted, because DirectoryInfo.Delete()
                // without the recursive flag fails on a non-empty folder. If a file inside could
                // not be removed, that folder stays and the error is swallowed.
                DirectoryFileFolderDeleteTraversal(childDirectoryInfo);
                try
                {
                    childDirectoryInfo.Delete();
                }
                catch 
                {

                }
            }
        }
        /// <summary>
        /// 空文件夹递归查找
        /// </summary>
        /// <param name="directoryInfo"></param>
        /// <returns></returns>
        public static List<DirectoryInfo> DirectoryEmptyTraversal(DirectoryInfo directoryInfo)
        {
            // A directory with no entries at all is reported itself and not searched further.
            var fileList = new List<DirectoryInfo>();
            if(directoryInfo.GetFileSystemInfos().Length == 0)
            {
                fileList.Add(directoryInfo);
            }
            else
            {
                // Otherwise each subfolder is reported if empty or searched recursively, so a
                // folder counts only when it holds nothing, not even empty subfolders. For
                // example, root/a (empty) and root/b/c (empty) give [a, c]; b is not listed
                // because it holds c.
                var infos = directoryInfo.GetDirectories();
                foreach (var info in infos)
                {
                    if (info.GetFileSystemInfos().Length == 0)
                    {
                        fileList.Add(info);
                    }
                    else
                    {
                        fileList.AddRange(DirectoryEmptyTraversal(info));
                    }
                }
            }
            return fileList;
        }
        /// <summary>
        /// 判定文件是否被占用
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool IsFileLocked(FileInfo file)
        {
            // Opening with FileShare.None fails while any other handle is open on the file.
            // FileNotFoundException derives from IOException, so a missing file also reports true.
            // Other exceptions, such as UnauthorizedAccessException, are not caught and reach the
            // caller.
            try
            {
                using FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                stream.Close();
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }

            //file is not locked
            return false;
        }
        /// <summary>
        /// 创建用于存储下载路径的文件
        /// </summary>
        /// <param name="path"></param>
        public static void FileCreate(string path)
        {
            // An existing file is left untouched, content and all.
            if (!File.Exists(path))
            {
                // Only the ObroLio temp folder is created, so a path elsewhere needs its parent to
                // exist already.
                if (!Directory.Exists(Path.Combine(Path.GetTempPath(), "ObroLio")))
                {
                    Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ObroLio"));
                }
                // File.Create returns an open stream. Closing it at once leaves a zero-length file
                // and releases the handle so later writers can open it.
                File.Create(path).Close();
            }
        }

        /// <summary>
        /// 当前的Unix时间戳
        /// </summary>
        /// <returns></returns>
        public static int DateTimeNowToUnix()
        {
            // DateTime.UtcNow is used, so the result is true Unix time whatever the local time
            // zone.
            return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// 查找特殊的/、\替换成 
        /// 正确来讲在下载列表中向n.two、n.one这种文件夹，如果进入n.two再下载子文件夹的话，会变成n.two/n.one
        /// 然后生成文件夹的话 会生成n下面跟了一个./子文件夹
        /// 所以文件名这边不存在这种问题、然后刚好就变成文件名统一的这种，速度的话文件下载根据顺序Name正序排序就很理想了，在大部分情况下
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string FilePathSwitch(string path)
        {
            // Only forwards to SanitizeFileName, so any slash in the input becomes a space rather
            // than a folder separator: "n.two/n.one" becomes "n.two n.one".
            return SanitizeFileName(path);
        }

        /// <summary>
        /// 文件名清洗（单个名称）
        /// </summary>
        public static string SanitizeFileName(string? name)
        {
            // Null, empty and whitespace-only names all become an empty string, so callers must
            // handle an empty result.
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            // Each of the nine characters Windows forbids in file names is replaced by a space
            // rather than removed, and then the ends are trimmed: "a:b?" turns into "a b " and
            // then "a b".
            return name
                .Replace('\\', ' ')
                .Replace('/', ' ')
                .Replace(':', ' ')
                .Replace('*', ' ')
                .Replace('?', ' ')
                .Replace('"', ' ')
                .Replace('<', ' ')
                .Replace('>', ' ')
                .Replace('|', ' ')
                .Trim();
        }

        /// <summary>
        /// 清洗相对路径的每一段目录
        /// </summary>
        public static string SanitizeRelativePath(string? relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            // Backslashes are first turned into forward slashes so both separators split segments
            // alike. Empty and blank segments are dropped, as are segments that become empty once
            // cleaned, such as "?". For example, "\foo\ bar:1 /" yields "foo" and "bar 1", joined
            // with the platform separator as "foo\bar 1" on Windows.
            var normalized = relativePath.Replace('\\', '/');
            var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(SanitizeFileName)
                .Where(segment => !string.IsNullOrWhiteSpace(segment));

            return string.Join(Path.DirectorySeparatorChar, parts);
        }

        /// <summary>
        /// 清洗磁盘路径中目录名部分（保留盘符/根路径）
        /// </summary>
        public static string SanitizeDirectoryPath(string? directoryPath)
        {
            // Blank input, including null, is returned as given, unlike SanitizeFileName and
            // SanitizeRelativePath, which return an empty string.
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return directoryPath!;
            }

            // The root (a drive, a leading separator or a UNC share) is kept as it is, because its
            // colon or separators would otherwise be replaced. A path without a root is cleaned as
            // a relative path.
            var root = Path.GetPathRoot(directoryPath);
            if (string.IsNullOrEmpty(root))
            {
                return SanitizeRelativePath(directoryPath);
            }

            // The separators after the root are stripped so the remainder splits into clean
            // segments. A path that is only a root comes back as the root without trailing
            // separators.
            var relative = directoryPath[root.Length..].TrimStart('\\', '/');
            if (string.IsNullOrWhiteSpace(relative))
            {
                return root.TrimEnd('\\', '/');
            }

            return Path.Combine(root.TrimEnd('\\', '/'), SanitizeRelativePath(relative));
        }

        /// <summary>
        /// 规整下载文件的完整路径（目录与文件名均清洗，避免非法字符导致无法落盘）
        /// </summary>
        public static string NormalizeDownloadFilePath(string? fullPath)
        {
            // As in SanitizeDirectoryPath, null or blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return fullPath!;
            }

            // Directory and file name are cleaned separately. The name goes through
            // SanitizeFileName, so characters such as ':' or '?' in it become spaces, and the
            // directory is cleaned segment by segment. A bare name with no directory part returns
            // only the cleaned name.
            var directory = Path.GetDirectoryName(fullPath);
            var fileName = Path.GetFileName(fullPath);

            if (string.IsNullOrWhiteSpace(directory))
            {
                return SanitizeFileName(fileName);
            }

            return Path.Combine(SanitizeDirectoryPath(directory), SanitizeFileName(fileName));
        }
        /// <summary>
        /// 下载文件和文件夹路径合成
        /// </summary>
        /// <param name="paths"></param>
        /// <param name="itemPath"></param>
        /// <param name="itemName"></param>
        /// <returns></returns>
        public static string DownloadPathSynthetic(List<string> paths, string itemPath, string itemName)
        {
            // paths[0] is the base folder and paths[1] the prefix stripped from itemPath, so the
            // list must hold at least two entries. With paths ["D:\Down", "/a/b"], itemPath
            // "/a/b/c/d" and itemName "x.txt", stripping leaves "/c/d". FilePathSwitch turns its
            // slashes into spaces and trims it to "c d", and the result is "D:\Down\c d\x.txt", so
            // the subfolders collapse into one folder name.
            if (!string.IsNullOrWhiteSpace(paths[1]))
            {
                itemPath = FilePathSwitch(itemPath.Replace(paths[1], string.Empty)).Replace('/', '\\');
                // A leading backslash would make Path.Combine treat itemPath as rooted and discard
                // paths[0], so it is removed.
                if (itemPath.FirstOrDefault() == '\\')
                {
                    itemPath = itemPath.Remove(0, 1);
                }
            }
            else if (paths[1].Equals("   "))
            {
                // A prefix of exactly three spaces places the item directly under paths[0],
                // ignoring its own path.
                itemPath = string.Empty;
            }

            // A blank remainder becomes empty so Path.Combine adds no extra segment.
            if (string.IsNullOrWhiteSpace(itemPath))
            {
                itemPath = string.Empty;
            }

            return Path.Combine(paths[0], itemPath, FilePathSwitch(itemName).Replace('/', ' '));
        }
        /// <summary>
        /// 拖拽文件获取缩略图
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        public static Image FilesDragImageGet(this List<Models.FileInfoModel> files)
        {
            // More than two items get a multi-item icon, exactly two get a two-item icon and one
            // item gets its own thumbnail. An empty list returns null despite the non-nullable
            // return type.
            Image image = null!;
            var uri = "";
            if (files.Count > 2)
            {
                uri = $"pack://application:,,,/Resources/Images/Files/MulFolder.png";
                image = Image.FromStream(Application.GetResourceStream(new Uri(uri)).Stream);
            }
            else if (files.Count == 2)
            {
                uri = $"pack://application:,,,/Resources/Images/Files/TwoFolder.png";
                image = Image.FromStream(Application.GetResourceStream(new Uri(uri)).Stream);
            }
            else if (files.Count == 1)
            {
                var file = files.First();
                // file.Thumb must be a pack URI of an application resource, such as those from
                // FileExtensionToImage, because it is read with Application.GetResourceStream. A
                // cached copy of the online thumbnail, found by the hash-based path from
                // CacheImagePathFind, replaces it when that file exists on disk.
                uri = file.Thumb;
                image = Image.FromStream(Application.GetResourceStream(new Uri(uri)).Stream);
                if(!string.IsNullOrWhiteSpace(file.ThumbOnline))
                {
                    uri = CacheImagePathFind(file.ThumbOnline);
                    if(File.Exists(uri))
                    {
                        image = Image.FromFile(uri);
                    }
                }
            }
            return image;
        }

        /// <summary>
        /// 日志写入
        /// </summary>
        /// <param name="content"></param>
        public static void FileLogWrite(string content)
        {
            // Any failure while logging, such as an unwritable log file, is swallowed, so this
            // method does not throw into its caller.
            try
            {
                var path = Path.Combine(App.GlobalVariable.RoamingPath,"Log");
                if(!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                path = Path.Combine(path, "Box.log");
                // Each call appends one line made of the local time, a '+' and the content.
                content = $"{DateTime.Now}+{content}";
                File.AppendAllLines(path, new List<string>() { content });
            }
            catch
            {

            }
        }
        /// <summary>
        /// 获取缓存图片路径
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string CacheImagePathFind(string url)
        {
            // The cache name is the lowercase hex SHA-1 of the UTF-8 URL (40 characters) plus the
            // URL's extension with any query cut off, so a given URL always yields the same name.
            // For "a.jpg?x=1", Path.GetExtension returns ".jpg?x=1" and the split keeps ".jpg".
            var sb = new StringBuilder();
            using (var sha = SHA1.Create())
            {
                var result = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
                sb.Append(BitConverter.ToString(result).Replace("-", "").ToLower());
                if (Path.HasExtension(url))
                {
                    sb.Append(Path.GetExtension(url).Split('?')[0]);
                }
            }
            var name = sb.ToString();
           
            // The folder is named after the current UTC year and month in yyMM form, so the same
            // URL maps to a new path each month. The folder is not created here.
            return Path.Combine(App.GlobalVariable.RoamingPath, "Image", DateTime.UtcNow.ToString("yyMM")) + $"\\{name}"; //直接生成一个缓存文件路径
        }
        /// <summary>
        /// 获取缓存字幕路径
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string CacheSubtitlePathFind(string url)
        {
            // Named as in CacheImagePathFind but stored flat under Subtitle with no monthly
            // folder, so the path for a URL stays the same over time.
            var sb = new StringBuilder();
            using (var sha = SHA1.Create())
            {
                var result = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
                sb.Append(BitConverter.ToString(result).Replace("-", "").ToLower());
                if (Path.HasExtension(url))
                {
                    sb.Append(Path.GetExtension(url).Split('?')[0]);
                }
            }
            var name = sb.ToString();

            return Path.Combine(App.GlobalVariable.RoamingPath, "Subtitle", name) ?? ""; //直接生成一个缓存文件路径
        }

        /// <summary>
        /// 本地字幕临时缓存目录
        /// </summary>
        public static string SubtitleTmpCacheDir =>
            Path.Combine(App.GlobalVariable.RoamingPath, "Subtitle", "Subtitle_Tmp_Cache");

        /// <summary>
        /// 将字幕内容写入临时缓存
        /// </summary>
        public static string WriteSubtitleTmpCache(string srtName, string content)
        {
            // A blank name throws ArgumentException instead of writing a nameless file.
            if (string.IsNullOrWhiteSpace(srtName))
            {
                throw new ArgumentException("srt_name is required", nameof(srtName));
            }

            // Path.GetFileName drops any directory part, so a name such as "sub/x.srt" is written
            // as "x.srt" inside the cache folder.
            var safeName = Path.GetFileName(srtName);
            // Names not ending in .srt, .ass, .ssa or .vtt, compared case-insensitively, get
            // ".srt" appended: "movie.txt" becomes "movie.txt.srt".
            if (!safeName.EndsWith(".srt", StringComparison.OrdinalIgnoreCase)
                && !safeName.EndsWith(".ass", StringComparison.OrdinalIgnoreCase)
                && !safeName.EndsWith(".ssa", StringComparison.OrdinalIgnoreCase)
                && !safeName.EndsWith(".vtt", StringComparison.OrdinalIgnoreCase))
            {
                safeName += ".srt";
            }

            // CreateDirectory has no effect when the folder already exists, so it runs on every
            // call.
            Directory.CreateDirectory(SubtitleTmpCacheDir);
            var filePath = Path.Combine(SubtitleTmpCacheDir, safeName);
            // An existing file of the same name is overwritten, and null content writes an empty
            // file.
            File.WriteAllText(filePath, content ?? string.Empty);
            return filePath;
        }
    }
}
