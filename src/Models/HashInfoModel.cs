/*
 * Carries the server's upload data for one file, which UploadService passes to the block request,
 * to each chunk upload and to the final file registration.
 */
namespace ObroLio.Resources.Models
{
    public class HashInfoModel
    {
        public int oss_fid { get; set; }
        public string hash { get; set; }
        /// <summary>
        /// UploadService overwrites this after the server reply, choosing md5 or oss2 by file size.
        /// </summary>
        public string hash_type { get; set; }
        public int tfid { get; set; }
        public int chunk_size { get; set; }
        public int chunk_count { get; set; }
        public string path { get; set; }
        public string api_query { get; set; }
        public string api_chunk { get; set; }
        public int server_id { get; set; }
        public string server_path { get; set; }
    }
}
