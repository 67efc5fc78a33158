/*
 * Describes a folder entry of kind ordinary or subscribed root, with names, path, thumbnails and
 * ancestor ids. Kind drives IsSubscribedRoot and IdentityKey. The computed members and IsSelected
 * are excluded from both System.Text.Json and Newtonsoft serialization, so only stored fields are
 * written.
 */
using System.Collections.Generic;
using Prism.Mvvm;
using System.Text.Json.Serialization;

namespace ObroLio.Resources.Models;

public sealed class SyncFolderModel : BindableBase
{
    /// <summary>
    /// Defaults to "ordinary". Any value other than exactly "subscribedRoot" (ordinal,
    /// case-sensitive) counts as ordinary.
    /// </summary>
    private string _kind = "ordinary";

    public string Kind
    {
        get => _kind;
        set => SetProperty(ref _kind, value);
    }

    public int Fid { get; set; }

    public int FidOriginal { get; set; }

    public int ParentFid { get; set; }

    public int ShareFid { get; set; }

    public int FromUid { get; set; }

    public int ReadOnly { get; set; }

    private long _size;

    public long Size
    {
        get { return _size; }
        set { SetProperty(ref _size, value); }
    }

    private string _name = string.Empty;

    public string Name
    {
        get { return _name; }
        set { SetProperty(ref _name, value); }
    }

    private string _localName = string.Empty;

    public string LocalName
    {
        // Falls back to Name while the stored local name is null, empty or whitespace, so setting
        // "  " reads back as Name.
        get { return string.IsNullOrWhiteSpace(_localName) ? Name : _localName; }
        set { SetProperty(ref _localName, value); }
    }

    private string _path = string.Empty;

    public string Path
    {
        get { return _path; }
        set { SetProperty(ref _path, value); }
    }

    public string Thumb { get; set; } = string.Empty;

    public string ThumbBig { get; set; } = string.Empty;

    public string ThumbSmall { get; set; } = string.Empty;

    public int IsCustomThumb { get; set; }

    [JsonIgnore, Newtonsoft.Json.JsonIgnore]
    public bool IsSubscribedRoot => string.Equals(Kind, "subscribedRoot", System.StringComparison.Ordinal);

    [JsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string IdentityKey => IsSubscribedRoot
        ? string.Format("{0}:{1}:{2}:{3}", "subscribedRoot", Fid, FidOriginal, FromUid)
        : string.Format("{0}:{1}", "ordinary", Fid);

    public List<int> AncestorFids { get; set; } = new List<int>();

    [JsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string DisplayPath
    {
        get
        {
            // Uses Path, or Name when Path is blank. It collapses " / " to "/" and strips leading
            // slashes before adding the prefix: "/Docs / Movies" becomes "/Docs/Movies", then
            // "Docs/Movies", then "FEB:/Docs/Movies".
            var value = string.IsNullOrWhiteSpace(Path) ? Name : Path;
            return "FEB:/" + value.Replace(" / ", "/").TrimStart('/');
        }
    }

    private bool _isSelected;

    [JsonIgnore, Newtonsoft.Json.JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
