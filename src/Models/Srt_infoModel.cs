/*
 * Pairs a subtitle's details with its sid string and its file URL.
 */
namespace ObroLio.Resources.Models
{
    public class Srt_infoModel
    {
        public SubtitleItemModel srt_info { get; set; }
        public string sid { get; set; }
        public string srt_url {  get; set; }
    }
}
