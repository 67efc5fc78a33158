/*
 * Small data shapes for server payloads, each carrying one to three values. Decrypt exposes public
 * fields rather than properties.
 */
namespace ObroLio.Resources.Models
{
    public class Decrypt
    {
        public string app_key;
        public string encrypt_data;
        public string verify;
    }
    public class UserGetUsernameModel
    {
        public string username { get; set; }
    }
    public class ResetPasswordModel
    {
        public string email { get; set; }
    }
    public class FileIsExists
    {
        public int exists { get; set; }
    }
    public class FileAddReturn
    {
        public int fid { get; set; }
        public string db_name { get; set; }
    }
    public class InfoCheck_from_to
    {
        public int to_dir_is_sub { get; set; }
        public int from_dir_is_sub { get; set; }
    }
}
