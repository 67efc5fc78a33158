/*
 * Holds one EXIF entry as a key paired with an untyped value.
 */
namespace ObroLio.Resources.Models;

public class ExifModel
{
    public string key { get; set; }
    public object value { get; set; }
}
