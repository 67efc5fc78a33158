/*
 * Extends UserInfoModel with per-member share fields, keeping read_only and owner as integers.
 */
namespace ObroLio.Resources.Models {
    public class UserInfoShareModel : UserInfoModel {
        public int has_avatar { get; set; }
        public int receive_time { get; set; }
        public int read_only { get; set; }
        public int owner { get; set; }
    }
}
