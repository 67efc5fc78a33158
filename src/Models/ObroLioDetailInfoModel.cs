/*
 * Defines the shapes of a file's detailed metadata: stream and container tags, EXIF-style image
 * fields with computed and thumbnail groups, a video summary with derived codec and quality
 * values, and audio track records. FileMoreInfoModel gathers these with IMDb binding and file
 * info, so one response can describe a file.
 */
using System.Collections.Generic;

namespace ObroLio.Resources.Models;

public class Tags
{
    /// <summary>
    /// Kept as text, so a rotation arrives as a string, not a number.
    /// </summary>
    public string rotate { get; set; }
    public string language { get; set; }
    public string title { get; set; }
    public string handler_name { get; set; }
    public string vendor_id { get; set; }
}

/// <summary>
/// One entry of FileDetailInfoModel.streams, pairing codec_type with its typed tag set.
/// </summary>
public class StreamsItem
{
    public string codec_type { get; set; }
    public Tags tags { get; set; }
}

/// <summary>
/// tags stays untyped: the readers take it as a JObject and walk its keys.
/// </summary>
public class Format
{
    public object tags { get; set; }
}

/// <summary>
/// Carries rotation twice, as a raw displaymatrix string and as an integer.
/// </summary>
public class Side_data_listItem
{
    public string side_data_type { get; set; }
    public string displaymatrix { get; set; }
    public int rotation { get; set; }
}

/// <summary>
/// Derived image values grouped under FileDetailInfoModel.COMPUTED. Sizes and flags are integers,
/// while aperture and comment stay text.
/// </summary>
public class COMPUTED
{
    public string html { get; set; }
    public int Height { get; set; }
    public int Width { get; set; }
    public int IsColor { get; set; }
    public int ByteOrderMotorola { get; set; }
    public string ApertureFNumber { get; set; }
    public string UserComment { get; set; }
    public string UserCommentEncoding { get; set; }
}

/// <summary>
/// JPEGInterchangeFormat and JPEGInterchangeFormatLength give the embedded JPEG's offset and byte
/// count, as in the EXIF standard. Resolutions stay text.
/// </summary>
public class THUMBNAIL
{
    public int Compression { get; set; }
    public string XResolution { get; set; }
    public string YResolution { get; set; }
    public int ResolutionUnit { get; set; }
    public int JPEGInterchangeFormat { get; set; }
    public int JPEGInterchangeFormatLength { get; set; }
    public int YCbCrPositioning { get; set; }

}

/// <summary>
/// Flat mix of container data (streams, format) and image EXIF fields. Members absent from the data
/// keep their defaults: null, or 0 for numbers. Rational values such as ExposureTime and FNumber
/// are strings, while coded values such as Flash and MeteringMode are integers.
/// </summary>
public class FileDetailInfoModel
{
    public List<StreamsItem> streams { get; set; }
    public Format format { get; set; }
    public int ImageWidth { get; set; }
    public int ImageLength { get; set; }
    public int ExifImageWidth { get; set; }
    public int ExifImageLength { get; set; }
    public string MPLength { get; set; }
    public string FileName { get; set; }
    public int FileDateTime { get; set; }
    /// <summary>
    /// An int, so it holds sizes only up to int.MaxValue bytes.
    /// </summary>
    public int FileSize { get; set; }
    public int FileType { get; set; }
    public string MimeType { get; set; }
    public string SectionsFound { get; set; }
    public COMPUTED COMPUTED { get; set; }
    public string Make { get; set; }
    public string Model { get; set; }
    public int Orientation { get; set; }
    public string XResolution { get; set; }
    public string YResolution { get; set; }
    public int ResolutionUnit { get; set; }
    public string Software { get; set; }
    public string DateTime { get; set; }
    public string Artist { get; set; }
    public int YCbCrPositioning { get; set; }
    public string Copyright { get; set; }
    public int Exif_IFD_Pointer { get; set; }
    public int GPS_IFD_Pointer { get; set; }
    public THUMBNAIL THUMBNAIL { get; set; }
    public string ExposureTime { get; set; }
    public string FNumber { get; set; }
    public int ExposureProgram { get; set; }
    public int ISOSpeedRatings { get; set; }
    public string ExifVersion { get; set; }
    public string DateTimeOriginal { get; set; }
    public string DateTimeDigitized { get; set; }
    public string ComponentsConfiguration { get; set; }
    public string CompressedBitsPerPixel { get; set; }
    public string ExposureBiasValue { get; set; }
    public int MeteringMode { get; set; }
    public int LightSource { get; set; }
    public int Flash { get; set; }
    public string FocalLength { get; set; }
    public string MakerNote { get; set; }
    public string UserComment { get; set; }
    public string SubSecTime { get; set; }
    public string SubSecTimeOriginal { get; set; }
    public string SubSecTimeDigitized { get; set; }
    public string FlashPixVersion { get; set; }
    public int ColorSpace { get; set; }
    public int InteroperabilityOffset { get; set; }
    public int SensingMethod { get; set; }
    public string FileSource { get; set; }
    public string SceneType { get; set; }
    public string CFAPattern { get; set; }
    public int CustomRendered { get; set; }
    public int ExposureMode { get; set; }
    public int WhiteBalance { get; set; }
    public int FocalLengthIn35mmFilm { get; set; }
    public int SceneCaptureType { get; set; }
    public int GainControl { get; set; }
    public int Contrast { get; set; }
    public int Saturation { get; set; }
    public int Sharpness { get; set; }
    public int SubjectDistanceRange { get; set; }
    public string GPSVersion { get; set; }
    public string InterOperabilityIndex { get; set; }
    public string InterOperabilityVersion { get; set; }
    public string LensMake { get; set; }
    public string LensModel { get; set; }



}

/// <summary>
/// Video summary: hdr and bit10 are int flags, and bitrate comes both as display text and as
/// bitrate_bytes.
/// </summary>
public class ObroLioDetailInfoModel
{
    public int fps { get; set; }
    public int hdr { get; set; }
    public int bit10 { get; set; }

    public string bitrate { get; set; }
    public long bitrate_bytes { get; set; }
    public int runtime { get; set; }
    public string codec_name { get; set; }
    /// <summary>
    /// Derived from codec_name alone with a case-sensitive match, e.g. "h265" gives 1 and "h264"
    /// gives 0. A null codec_name throws NullReferenceException.
    /// </summary>
    public int is_265
    {
        get
        {
            if (codec_name.Contains("265")) return 1;
            return 0;
        }
    }
    public int width { get; set; }
    public int height { get; set; }
    public string quality { get; set; }
    /// <summary>
    /// Tests the quality text in a fixed order and returns the first match, so "ORG" wins over all,
    /// then 8K, 4K, 2K, 1080, 720, 480 and 360. "1080P" gives OneK, while "240P" matches nothing
    /// and falls back to ORG. A null quality throws NullReferenceException.
    /// </summary>
    public VideoQualityEnum Quality
    {
        get
        {
            if (quality.Contains("ORG")) return VideoQualityEnum.ORG;
            if (quality.Contains("8K")) return VideoQualityEnum.EightK;
            if (quality.Contains("4K")) return VideoQualityEnum.FourK;
            if (quality.Contains("2K")) return VideoQualityEnum.TwoK;
            if (quality.Contains("1080")) return VideoQualityEnum.OneK;
            if (quality.Contains("720")) return VideoQualityEnum.SevenP;
            if (quality.Contains("480")) return VideoQualityEnum.FourP;
            if (quality.Contains("360")) return VideoQualityEnum.ThreeP;
            return VideoQualityEnum.ORG;
        }
    }
}


/// <summary>
/// Only bind raises change notification, so bound views follow a replaced IMDb binding. Reassigning
/// the other members notifies nothing.
/// </summary>
public class FileMoreInfoModel : Prism.Mvvm.BindableBase
{
    public int oss_fid { get; set; }
    public string type { get; set; }
    private ImdbBindInfoModel _bind;
    public ImdbBindInfoModel bind
    {
        get { return _bind; }
        set { SetProperty(ref _bind, value); }
    }
    public FileInfoUidModel file_info { get; set; }
    public FileDetailInfoModel info { get; set; }
    public ObroLioDetailInfoModel obrolio_info { get; set; }
    public List<double> bitrate_curve { get; set; }
    public List<ExifModel> exif { get; set; }
    public List<Audio_listItem> audio_list { get; set; }
}
/// <summary>
/// One audio track record linking org_oss_fid and audio_oss_fid, with its language, format, bitrate
/// and download_url. ffmpeg_info is raw text, and error is an int code.
/// </summary>
public class Audio_listItem
{
    public int id { get; set; }
    public int org_oss_fid { get; set; }
    public int audio_oss_fid { get; set; }
    public int add_time { get; set; }
    public int file_size { get; set; }
    public string hash { get; set; }
    public string hash_type { get; set; }
    public string ffmpeg_info { get; set; }
    public string lang { get; set; }
    public string format { get; set; }
    public string bitrate { get; set; }
    public string frequency { get; set; }
    public string channel { get; set; }
    public int mbp_audio_id { get; set; }
    public string map { get; set; }
    public int error { get; set; }
    public string download_url { get; set; }
}
