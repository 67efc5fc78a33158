/*
 * Describes a file's chunk layout on the server; each number in not_upload becomes one
 * ChunkService that UploadService runs.
 */
using System.Collections.Generic;

namespace ObroLio.Resources.Models
{
    public class BlockInfoModel
    {
        public int tfid { get; set; }
        public string hash { get; set; }
        public int chunk_count { get; set; }
        public string chunk_size { get; set; }
        public List<int> not_upload { get; set; }
    }
}
