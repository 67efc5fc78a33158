/*
 * Describes IMDb title records and the records that tie them to files. ImdbBindInfoModel pairs a
 * binding record with title info, and FileInfoUidModel pairs a file with a uid.
 */
namespace ObroLio.Resources.Models;

public class ImdbInfoModel
{
    public int uid { get; set; }
    public string imdb_id { get; set; }
    public int dateline { get; set; }
    public int id { get; set; }
    public int type { get; set; }
    public string title { get; set; }
    public int season { get; set; }
    public int episode { get; set; }
    public string parent_imdb_id { get; set; }
    public string description { get; set; }
    public string poster { get; set; }
    public int year { get; set; }
    public string rating { get; set; }
    public int update_time { get; set; }
    public int runtime { get; set; }
    public string cats { get; set; }
    public string release_date { get; set; }
    public string content_rating { get; set; }
    public string writer { get; set; }
    public string director { get; set; }
    public string actors { get; set; }
    public int add_time { get; set; }
    /// <summary>
    /// Same type as its holder, so a parent record can carry its own parent, as deep as the data
    /// nests.
    /// </summary>
    public ImdbInfoModel parent_imdb_info { get; set; }
}

public class ImdbBindInfoModel
{
    public ImdbInfoModel bind { get; set; }
    public ImdbInfoModel imdb_info { get; set; }
}

public class FileInfoUidModel
{
    public FileInfoModel file { get; set; }
    public int uid { get; set; }
}
