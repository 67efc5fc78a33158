/*
 * Builds and sends requests to the server API, one static method per server operation. Each method
 * fills a Dictionary<string, object> whose module key names the operation and whose other keys use
 * the server's field names. Optional keys are added only when their condition holds, and the
 * dictionary goes to an IFHandle helper. Almost every method returns the reply string unparsed;
 * Video_frame_shotAsync returns a local file path instead. Shared settings are read from
 * App.GlobalVariable, including page sizes, the IsChina flag, the selected server group, the
 * channel url, the user and the device. The upload helpers pass HashInfoModel and BlockInfoModel
 * values whose fields carry target urls, hashes and chunk sizes from one request to the next.
 */
using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using Newtonsoft.Json;
using RestSharp;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;

namespace ObroLio.Resources.Interface;

/// <summary>
/// Every member is a static async wrapper. Apart from the success check in File_addAsync, none of
/// them parses the reply, so callers must inspect the returned string to tell success from an
/// error. Methods that take a url pass it to IFHandle as the target. The others leave that argument
/// out and use whatever endpoint IFHandle applies when none is given. Most shared-folder calls
/// follow one pattern: share_fid and from_uid are added together only when share_fid is nonzero.
/// </summary>
public static class FbInterface
{
    // ServerVariable is an instance member of App.GlobalVariable, read here unqualified
    private static ServerVariableModel ServerVariable => App.GlobalVariable.ServerVariable;
    #region 用户相关
    /// <summary>
    /// 检查账号是否可用
    /// </summary>
    public static async Task<string> User_get_usernameAsync(string name, string url)
    {
        // env is chosen by an exact string comparison of url with ServerVariable.api_test. A match
        // sends "test". Any other url sends "release", including one that differs only in letter
        // case or a trailing slash. The account calls that take a url repeat this rule, so the
        // environment follows whichever base url the caller passes.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_get_username" }, { "username", name }, { "env", url == ServerVariable.api_test ? "test" : "release" } }, url);
    }

    /// <summary>
    /// 账号注册
    /// </summary>
    public static async Task<string> User_reg_googleAsync(string username, string id_token, string url)
    {
        // Registration always sends type "google" together with the id_token and the chosen
        // username, so this method registers only through that provider. The url is used twice: as
        // the request target and as the input to the env test.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_reg_google" }, { "type", "google" }, { "id_token", id_token }, { "username", username }, { "env", url == ServerVariable.api_test ? "test" : "release" } }, url);
    }

    /// <summary>
    /// Google账号登录 
    /// </summary>
    public static async Task<string> User_login_googleAsync(string id_token, string url)
    {
        // Login sends only the id_token, with no username or type, unlike the registration call
        // above. The caller picks the server by passing url explicitly, and the same url decides
        // env.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_login_google" }, { "id_token", id_token }, { "env", url == ServerVariable.api_test ? "test" : "release" } }, url);
    }

    /// <summary>
    /// 账号登录 - 国内
    /// </summary>
    public static async Task<string> User_login_chinaAsync(string username, string password, string url)
    {
        // This is an alias that forwards to User_login_passwordAsync with isChina fixed to true.
        // That switches the module to user/login_china and keeps the username, password and env
        // fields unchanged.
        return await User_login_passwordAsync(username, password, url, true);
    }

    /// <summary>
    /// Shared password login: isChina only switches the module name between user/login_china and
    /// user/login_password_v2. Every other field is identical, so a change to this payload affects
    /// both login paths at once.
    /// </summary>
    public static async Task<string> User_login_passwordAsync(string username, string password, string url, bool isChina)
    {
        // No trimming or validation is done here. Empty or whitespace username and password
        // strings are sent as they are, and the server decides the outcome.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", isChina ? "user/login_china" : "user/login_password_v2" }, { "username", username }, { "password", password }, { "env", url == ServerVariable.api_test ? "test" : "release" } }, url);
    }

    /// <summary>
    /// 前端错误信息反馈
    /// </summary>
    public static async Task<string> Request_statusAsync(object traffic, string url)
    {
        // The traffic argument goes under request_id exactly as passed, with no conversion. Its
        // shape is whatever the caller supplies, and the key name differs from the parameter name.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "request_status" }, { "request_id", traffic }, { "env", url == ServerVariable.api_test ? "test" : "release" } }, url);
    }

    /// <summary>
    /// 用户设置
    /// </summary>
    public static async Task<string> User_settingAsync(string key, string val)
    {
        // Each call stores one setting as a key/value pair of strings, so callers must turn
        // numbers or flags into text first. No url or env is sent here, unlike the account calls
        // above.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_setting" }, { "key", key }, { "val", val } });
    }

    /// <summary>
    /// 获取用户信息
    /// </summary>
    public static async Task<string> User_infoAsync()
    {
        // The payload carries only the module name. Any user identity in the request comes from
        // whatever IFHandle adds, not from this method.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_info" } });
    }

    /// <summary>
    /// 验证用户是否在线
    /// </summary>
    public static async Task<string> User_tokenAsync()
    {
        // This is the only request in the class that passes checkToken: false to IFHandle. A null
        // UserInfo or Device falls back to an empty uid or open_udid, so the request is still sent
        // and the server decides the answer. The uid used here is uid_v2, while other calls send
        // uid_org.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_token" }, { "uid", App.GlobalVariable.UserInfo?.uid_v2 ?? string.Empty }, { "open_udid", App.GlobalVariable.Device?.open_udid ?? string.Empty } }, checkToken: false);
    }

    /// <summary>
    /// 个人资料 - 编辑
    /// </summary>
    public static async Task<string> Profile_editAsync(string newname, string email)
    {
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "profile_edit" }, { "newname", newname }, { "email", email } });
    }

    /// <summary>
    /// 设备登录
    /// </summary>
    public static async Task<string> DeviceAsync()
    {
        // auto_create is sent as the text "0", not the number 0. token is optional and is added
        // below.
        Dictionary<string, object> dic = new() { { "module", "device" }, { "auto_create", "0" } };

        // ChannelUrl is forwarded as token only when it contains non-whitespace text. A null,
        // empty or blank value leaves the key out entirely rather than sending an empty token.
        if (!string.IsNullOrWhiteSpace(App.GlobalVariable.ChannelUrl))
        {
            dic.Add("token", App.GlobalVariable.ChannelUrl);
        }

        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 获取设备列表
    /// </summary>
    public static async Task<string> Device_listAsync()
    {
        // No parameters are sent beyond the module name. Paging and filtering of the device list,
        // if any, are left to the server.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "device_list" } });
    }

    /// <summary>
    /// 获取设备列表
    /// </summary>
    public static async Task<string> Device_list_webAsync()
    {
        // device_list_web has the same empty payload as device_list; only the module name differs.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "device_list_web" } });
    }

    /// <summary>
    /// 删除设备
    /// </summary>
    public static async Task<string> Device_quitAsync(string open_udid_quit)
    {
        // The native variant names the device by open_udid_quit, while Device_quit_webAsync below
        // uses device_id. No conversion between the two kinds of id happens here, so callers must
        // pass the id that matches the module.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "device_quit" }, { "open_udid_quit", open_udid_quit } });
    }    

    /// <summary>
    /// 删除设备
    /// </summary>
    public static async Task<string> Device_quit_webAsync(string device_id)
    {
        // device_id is sent as a string, unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "device_quit_web" }, { "device_id", device_id } });
    }
    #endregion

    #region 文件管理相关
    /// <summary>
    /// 文件列表
    /// </summary>
    public static async Task<string> File_listAsync(int parent_id, int fid = 0, int from_uid = 0, int page = 1, int pagelimit = 0, string order = "update_desc", int dir_only = 0)
    {
        // pagelimit 0 means the app default: it is replaced with App.GlobalVariable.ItemCount,
        // while any other value, even a negative one, is sent as given. For example,
        // File_listAsync(5) asks for page 1 of folder 5, order update_desc, dir_only 0, with
        // ItemCount rows. The module key is added only after the branch below.
        Dictionary<string, object> dic = new() { { "order", order }, { "page", page }, { "parent_id", parent_id }, { "dir_only", dir_only }, { "pagelimit", pagelimit == 0 ? App.GlobalVariable.ItemCount : pagelimit } };
        // fid selects the source of the listing. With fid 0 the module is file_list and only the
        // common keys are sent. Any other fid lists inside a shared folder through
        // user_share_file_list and adds fid and from_uid. For example, fid 12 and from_uid 34 send
        // both ids with that module.
        if (fid == 0)
        {
            dic.Add("module", "file_list");
        }
        else
        {
            dic.Add("module", "user_share_file_list");
            dic.Add("fid", fid);
            dic.Add("from_uid", from_uid);
        }

        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 文件列表_根据类型获取
    /// </summary>
    public static async Task<string> File_list_show_typeAsync(int parent_id, int fid, int from_uid, string order = "update_desc")
    {
        // Same own-versus-shared switch as File_listAsync, but without paging, page size or
        // dir_only. fid and from_uid have no defaults here and must always be passed, with fid 0
        // meaning the user's own tree.
        Dictionary<string, object> dic = new() { { "parent_id", parent_id }, { "order", order } };

        if (fid == 0)
        {
            dic.Add("module", "file_list_show_type");
        }
        else
        {
            dic.Add("module", "user_share_file_list_show_type");
            dic.Add("fid", fid);
            dic.Add("from_uid", from_uid);
        }

        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    public static async Task<string> Share_activity_list_v2Async(int share_fid, int fid, int page, int pagelimit, List<int>? ignore_ids = null)
    {
        // A null ignore_ids becomes a new empty list, so the request always carries the key as an
        // empty list rather than null.
        ignore_ids ??= new();
        // page and pagelimit are sent exactly as passed; this method has no fallback to a global
        // page size.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "share_activity_list_v2" }, { "fid", fid }, { "share_fid", share_fid }, { "ignore_ids", ignore_ids }, { "page", page }, { "pagelimit", pagelimit } });
    }
    public static async Task<string> Share_activity_listAsync(ActivityShareModel item, int page, int pagelimit = 0)
    {
        // fid is fixed at 0. share_fid, day and operator all come from the ActivityShareModel, so
        // one item identifies the activity group to list. The page size sent is
        // App.GlobalVariable.Pagelimit.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "share_activity_list" }, { "fid", 0 }, { "share_fid", item.share_fid }, { "day", item.day }, { "operator", item._operator }, { "page", page }, { "pagelimit", App.GlobalVariable.Pagelimit } });
    }
    public static async Task<string> User_file_receive_listAsync(int from_uid, int fid, int page, int pagelimit, string key_word = "")
    {
        // from_uid, fid, page and pagelimit are always sent, even when zero.
        Dictionary<string, object> dic = new() { { "module", "user_file_receive_list" }, { "from_uid", from_uid }, { "fid", fid }, { "page", page }, { "pagelimit", pagelimit } };
        // key_word is optional. A blank or whitespace value leaves it out, so the request is then
        // identical to one with no search text rather than filtering on blank text.
        if (!string.IsNullOrWhiteSpace(key_word))
        {
            dic.Add("key_word", key_word);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// Hash上传服务器分配
    /// </summary>
    public static async Task<string> Panda_file_upload_serverAsync(FileInfo file, string hash_type = "oss2")
    {
        string hash;
        // The hash is computed over the whole file before any request is made. If the file is
        // missing or cannot be read, the exception message is returned as the result string
        // instead of being thrown. Callers can tell it from a server reply only by parsing.
        try
        {
            hash = JsonEncryption.ComputeHashFile(file);
            // A file longer than 0 and shorter than 52428800 bytes (50 × 1024 × 1024) forces
            // hash_type to md5, overriding the argument. An empty file, or one at or above that
            // size, keeps the caller's hash_type, which is oss2 by default. Example: a
            // 1048576-byte file is sent as md5, and a 0-byte file as oss2.
            if (file.Length > 0 && file.Length < 52428800)
            {
                hash_type = "md5";
            }
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        // The payload combines the hash just computed with the FileInfo length and name.
        // project_id is added below only when the IsChina flag is set.
        Dictionary<string, object> dic = new() { { "module", "panda_file_upload_server" }, { "size", file.Length }, { "hash", hash }, { "file_name", file.Name }, { "hash_type", hash_type } };
        // IsChina adds project_id 7 here and again in Chunk_addAsync, so both requests of one
        // upload carry the same project_id when the flag is set.
        if (App.GlobalVariable.IsChina)
        {
            dic.Add("project_id", 7);
        }
        // This request goes to a fixed storage endpoint rather than a url taken from
        // ServerVariable, so changing the configured api server does not redirect it.
        return await IFHandle.ApiCertificateRequestAsync(dic, "https://oss.storage.example/api/client");
    }
    /// <summary>
    /// Every routing value in this request comes from the HashInfoModel passed in. The request is
    /// sent to hash.api_query instead of the default endpoint.
    /// </summary>
    public static async Task<string> File_blockAsync(FileInfo file, HashInfoModel hash)
    {
        // No module key is added here, unlike most calls in this class; the target url
        // hash.api_query alone selects the operation. All nine fields are copied from the FileInfo
        // and the HashInfoModel without checks.
        Dictionary<string, object> dic = new() { { "size", file.Length }, { "file_name", file.Name }, { "tfid", hash.tfid }, { "path", hash.path }, { "hash", hash.hash }, { "hash_type", hash.hash_type }, { "chunk_size", hash.chunk_size }, { "server_id", hash.server_id }, { "server_path", hash.server_path } };
        // uid is attached only when UserInfo is set; with UserInfo null the request is still sent,
        // just without uid. It uses uid_org, not the uid_v2 that User_tokenAsync sends.
        if (App.GlobalVariable.UserInfo != null)
        {
            dic.Add("uid", App.GlobalVariable.UserInfo.uid_org);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic, hash.api_query);
    }

    /// <summary>
    /// 传文件块
    /// </summary>
    public static async Task<string> Chunk_addAsync(FileInfo file, HashInfoModel hash, BlockInfoModel fileBlock, int chunkCount)
    {
        //块开始位置 
        //最后一块可能小于分块   
        long chunk_start = chunkCount * long.Parse(fileBlock.chunk_size);
        // Every chunk except possibly the last is chunk_size bytes long. With chunk_size "100" and
        // a 250-byte file: chunk 0 starts at 0 and 100 × 1 ≤ 250, so it is 100 bytes. Chunk 2
        // starts at 200 and 100 × 3 > 250, so it is 250 − 200 = 50 bytes. chunk_size is text, and
        // long.Parse throws on any non-numeric value.
        long chunkSize = long.Parse(fileBlock.chunk_size) * (chunkCount + 1) > file.Length ? file.Length - chunk_start : long.Parse(fileBlock.chunk_size);
        // The hash key here is fileBlock.hash, while hash_type and the server fields come from the
        // HashInfoModel. chunk_hash covers only this chunk index and is computed by
        // JsonEncryption.ComputeHashChunk before the request is sent. current_chunk_size carries
        // the length worked out above, so the last, shorter chunk is reported with its true size.
        Dictionary<string, object> dic = new()
        {
            { "chunk_hash", JsonEncryption.ComputeHashChunk(file, hash, long.Parse(fileBlock.chunk_size), chunkCount) },
            { "size", file.Length },
            { "file_name", file.Name },
            { "tfid", hash.tfid },
            { "path", hash.path },
            { "server_id", hash.server_id },
            { "server_path", hash.server_path },
            { "hash_type", hash.hash_type },
            { "hash", fileBlock.hash },
            { "chunk_size", fileBlock.chunk_size },
            { "chunk", chunkCount },
            { "current_chunk_size", chunkSize }
        };
        // The same project_id rule as in Panda_file_upload_serverAsync applies to every chunk.
        if (App.GlobalVariable.IsChina)
        {
            dic.Add("project_id", 7);
        }
        // The chunk goes to hash.api_chunk. The method passes the local path, the chunk index and
        // the parsed chunk size rather than the bytes, so reading the byte range is left to
        // IFHandle.ApiPostRequestChunkAsync.
        return await IFHandle.ApiPostRequestChunkAsync(dic, hash.api_chunk, file.FullName, chunkCount, long.Parse(fileBlock.chunk_size));
    }
    
    /// <summary>
    /// 添加文件接口
    /// </summary>
    public static async Task<string> File_addAsync(FileInfo file, FileInfoModel fileInfo, string hash, object oss_fid, string hash_type = "oss2")
    {
        // parent_id is fileInfo.fid when pathUpload is blank. With a pathUpload it becomes -1 and
        // the path key carries the folder: pathUpload "a/b" sends parent_id -1 and path "a/b". A
        // null pathUpload is sent as an empty path string.
        Dictionary<string, object> dic = new()
        {
            { "module", "file_add" },
            { "file_name", file.Name },
            { "size", file.Length },
            { "hash", hash },
            { "hash_type", hash_type },
            { "oss_fid", oss_fid },
            { "parent_id", string.IsNullOrWhiteSpace(fileInfo.pathUpload) ? fileInfo.fid : -1 },
            { "path", fileInfo.pathUpload ?? string.Empty }
        };
        // A nonzero fid_share marks an upload into a shared folder. fid then takes fid_share and
        // from_uid takes fid_original.
        if (fileInfo.fid_share != 0)
        {
            dic.Add("fid", fileInfo.fid_share);
            dic.Add("from_uid", fileInfo.fid_original);
        }
        // Each attempt is judged by whether IFHandle.Analyze finds a non-null fid in the reply,
        // and the first such reply is returned at once. After three attempts without a fid, the
        // reply of one more request is returned without that check.
        for (int i = 0; i < 3; i++) //失败重试3次
        {
            var result = await IFHandle.ApiPostRequestThumbAsync(dic, file.FullName);
            // The out value is discarded; only whether a fid was found counts here. The caller
            // re-parses the returned string itself.
            if (IFHandle.Analyze<string>(result, out _, "fid") != null)
            {
                return result;
            }
            // At i == 2 the loop returns in either case, so with every attempt failing the server
            // sees four requests in total.
            if (i == 2)
            {
                return await IFHandle.ApiPostRequestThumbAsync(dic, file.FullName);
            }
        }
        // The language requires a return after the loop. In practice the i == 2 branch always
        // returns first.
        return string.Empty;
    }

    public static async Task<string> File_exists_checkAsync(string fileName, int parent_id, int ownerUid)
    {
        // The check covers one file name under parent_id for the given owner. owner_uid is always
        // sent, even when it is 0.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> {
            { "module", "file_exists_check" },
            { "file_name", fileName },
            { "parent_id", parent_id },
            { "owner_uid", ownerUid }
        });
    }

    /// <summary>
    /// 文件重命名
    /// </summary>
    public static async Task<string> File_renameAsync(int fid, object name, int share_fid = 0, int from_uid = 0)
    {
        // name is an object and is sent without trimming or conversion.
        Dictionary<string, object> dic = new() { { "module", "file_rename" }, { "fid", fid }, { "name", name } };
        // share_fid and from_uid travel together. Both are added only when share_fid is nonzero,
        // so a from_uid passed without a share_fid is dropped.
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 文件删除
    /// </summary>
    public static async Task<string> File_deleteAsync(object fids, int share_fid = 0, int from_uid = 0)
    {
        // fids is an object, so callers may pass an array or an already formatted value; it is
        // added as-is under the file_delete_v2 module.
        Dictionary<string, object> dic = new() { { "module", "file_delete_v2" }, { "fids", fids } };
        // The shared-folder pair is added only for a nonzero share_fid. It uses the same keys as
        // File_renameAsync, added in the other order.
        if (share_fid != 0)
        {
            dic.Add("from_uid", from_uid);
            dic.Add("share_fid", share_fid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 创建文件夹
    /// </summary>
    public static async Task<string> Create_dirAsync(int parent_id, string name = "Untitled folder", int fid = 0, int from_uid = 0, string path = "")
    {
        // When path is not blank, parent_id is replaced by -1 and path is added below, the same
        // convention as in File_addAsync. For example, Create_dirAsync(8, path: "x/y") sends
        // parent_id -1 and path "x/y". Otherwise the folder is created directly under parent_id,
        // and name defaults to Untitled folder.
        Dictionary<string, object> dic = new() { { "module", "create_dir" }, { "parent_id", string.IsNullOrWhiteSpace(path) ? parent_id : -1 }, { "name", name } };
        // Here fid and from_uid are the shared-folder context; both are sent only when fid is
        // nonzero.
        if (fid != 0)
        {
            dic.Add("fid", fid);
            dic.Add("from_uid", from_uid);
        }
        if (!string.IsNullOrWhiteSpace(path))
        {
            dic.Add("path", path);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 检查移动到的文件是否可以（防止文件夹死循环）
    /// </summary>
    public static async Task<string> Check_from_toAsync(object fid, object toDir)
    {
        // This request only asks whether moving fid into toDir is allowed and moves nothing;
        // File_moveAsync is a separate request.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "check_from_to" }, { "fid", fid }, { "to", toDir } });
    }

    /// <summary>
    /// 文件移动
    /// </summary>
    public static async Task<string> File_moveAsync(int[] fids, int to, int from_fid, int from_uid, int to_fid, int to_uid)
    {
        // fids and to are sent on every branch; the module and the share keys depend on where the
        // files come from and where they go.
        Dictionary<string, object> dic = new() { { "fids", fids }, { "to", to } };
        // A value of 0 means the user's own space. Own to own uses file_move. Own to shared uses
        // file_move_to_sub, with to_uid and share_fid set to to_fid. Shared to own uses
        // file_move_to_self. Shared to the same share uses file_move_sub_to_sub. Shared to a
        // different share uses file_move_sub_to_other_sub with separate from_ and to_ keys.
        if (from_fid == 0)
        {
            if (to_fid == 0)
            {
                dic.Add("module", "file_move");
            }
            else
            {
                dic.Add("module", "file_move_to_sub");
                dic.Add("to_uid", to_uid);
                dic.Add("share_fid", to_fid);
            }
        }
        else if (to_fid == 0)
        {
            // When moving out of a share, share_fid holds from_fid and to_uid is not sent.
            dic.Add("module", "file_move_to_self");
            dic.Add("from_uid", from_uid);
            dic.Add("share_fid", from_fid);

        }
        else if (to_fid == from_fid)
        {
            // from_fid 5 with to_fid 5 counts as the same share, so only from_uid and share_fid
            // are sent and to_uid is left out.
            dic.Add("module", "file_move_sub_to_sub");
            dic.Add("from_uid", from_uid);
            dic.Add("share_fid", from_fid);
        }
        else
        {
            // Only this branch sends both share ids, renamed from_share_fid and to_share_fid,
            // because the two shares differ, for example from_fid 5 and to_fid 9.
            dic.Add("module", "file_move_sub_to_other_sub");
            dic.Add("from_uid", from_uid);
            dic.Add("from_share_fid", from_fid);
            dic.Add("to_uid", to_uid);
            dic.Add("to_share_fid", to_fid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 文件复制
    /// </summary>
    public static async Task<string> File_copyAsync(int[] fids, int to, int from_fid, int from_uid, int to_fid, int to_uid)
    {
        // Copying sends the same base keys as moving; the same own-versus-shared table picks the
        // module.
        Dictionary<string, object> dic = new() { { "fids", fids }, { "to", to } };
        // This mirrors File_moveAsync branch for branch, with copy module names. A change to the
        // move routing normally needs the same change here to keep the two in step.
        if (from_fid == 0)
        {
            if (to_fid == 0)
            {
                dic.Add("module", "file_copy");
            }
            else
            {
                dic.Add("module", "file_copy_to_sub");
                dic.Add("to_uid", to_uid);
                dic.Add("share_fid", to_fid);
            }
        }
        else if (to_fid == 0)
        {
            dic.Add("module", "file_copy_to_self");
            dic.Add("from_uid", from_uid);
            dic.Add("share_fid", from_fid);

        }
        else if (to_fid == from_fid)
        {
            // Same-share copy: from_fid equals to_fid, so one share_fid and from_uid are enough.
            dic.Add("module", "file_copy_sub_to_sub");
            dic.Add("from_uid", from_uid);
            dic.Add("share_fid", from_fid);
        }
        else
        {
            // Cross-share copy sends all four share keys, as in the matching move branch.
            dic.Add("module", "file_copy_sub_to_other_sub");
            dic.Add("from_uid", from_uid);
            dic.Add("from_share_fid", from_fid);
            dic.Add("to_uid", to_uid);
            dic.Add("to_share_fid", to_fid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 获取未读活动数
    /// </summary>
    public static async Task<string> User_activity_unread_countAsync(object type)
    {
        // type is an object forwarded without conversion.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_activity_unread_count" }, { "type", type } });
    }

    /// <summary>
    /// 全部已读
    /// </summary>
    public static async Task<string> Activity_read_allAsync(string type)
    {
        // Unlike the unread-count call, type here is a string.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "activity_read_all" }, { "type", type } });
    }

    /// <summary>
    /// 获取动态列表
    /// </summary>
    public static async Task<string> User_activity_listAsync(int page)
    {
        // The page size always comes from App.GlobalVariable.Pagelimit; callers choose only the
        // page.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_activity_list" }, { "page", page }, { "pagelimit", App.GlobalVariable.Pagelimit } });
    }

    /// <summary>
    /// 最近联系人
    /// </summary>
    public static async Task<string> Last_share_user_listAsync(int page, int pagelimit)
    {
        // page and pagelimit are both taken from the caller here.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "last_share_user_list" }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 搜索分享用户
    /// </summary>
    public static async Task<string> Share_user_searchAsync(object keyword)
    {
        // The search text goes under the key q, without trimming.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "share_user_search" }, { "q", keyword } });
    }

    /// <summary>
    /// 前台 - 按用户名搜索用户
    /// </summary>
    public static async Task<string> User_search_by_usernameAsync(object username, object page)
    {
        // Uses the same q key as Share_user_searchAsync but adds paging with the global Pagelimit.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_search_by_username" }, { "q", username }, { "page", page }, { "pagelimit", App.GlobalVariable.Pagelimit } });
    }

    /// <summary>
    /// 协作邀请
    /// </summary>
    public static async Task<string> User_share_inviteAsync(object ownerUID, object fid, object read_only, object email_lists)
    {
        // uid_list is always an empty int array, so only email_list carries invitees from this
        // method.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_share_invite" }, { "owner_uid", ownerUID }, { "fid", fid }, { "read_only", read_only }, { "email_list", email_lists }, { "uid_list", Array.Empty<int>() } });
    }

    /// <summary>
    /// 接收邀请
    /// </summary>
    public static async Task<string> User_share_invite_receiveAsync(string pk, int parent_id)
    {
        // pk and parent_id are always sent together, unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_share_invite_receive" }, { "pk", pk }, { "parent_id", parent_id } });
    }

    /// <summary>
    /// 分享
    /// </summary>
    public static async Task<string> File_shareAsync(int[] fids, int ownerUID, int password, int expire, int shareType, int readOnly, int check=0)
    {
        // password, expire, type and read_only are ints sent as-is under pwd, expire, type and
        // read_only.
        Dictionary<string, object> dic = new() { { "module", "file_share" }, { "fids", fids }, { "owner_uid", ownerUID }, { "pwd", password }, { "expire", expire }, { "type", shareType }, { "read_only", readOnly } };
        // check is the only optional field; it is left out at its default of 0.
        if (check != 0)
        {
            dic.Add("check", check);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 获取分享列表
    /// </summary>
    public static async Task<string> My_share_file_listAsync(int page, int pagelimit)
    {
        // page and pagelimit come from the caller with no fallback.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "my_share_file_list" }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 获取协作用户列表
    /// </summary>
    public static async Task<string> File_share_listAsync(object fid, object type)
    {
        // fid and type are objects forwarded without conversion.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_share_list" }, { "fid", fid }, { "type", type } });
    }
    public static async Task<string> User_share_link_deleteAsync(object share_key)
    {
        // Deletes one link, identified only by share_key.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_share_link_delete" }, { "share_key", share_key } });
    }

    /// <summary>
    /// 删除指定文件或目录的分享
    /// </summary>
    public static async Task<string> User_share_link_delete_by_fidAsync(object fid, object owner_uid, object type)
    {
        // All three identifiers are always sent together.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_share_link_delete_by_fid" }, { "fid", fid }, { "owner_uid", owner_uid }, { "type", type } });
    }

    /// <summary>
    /// 移除共享文件
    /// </summary>
    public static async Task<string> User_file_receive_deleteAsync(object fid, object receiveUID, object copy)
    {
        // copy is forwarded unchanged next to fid and receive_uid.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_file_receive_delete" }, { "fid", fid }, { "receive_uid", receiveUID }, { "copy", copy } });
    }

    /// <summary>
    /// 退出群组
    /// </summary>
    public static async Task<string> User_receive_exitAsync(object fid)
    {
        // Only fid is needed to leave the group.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_receive_exit" }, { "fid", fid } });
    }

    /// <summary>
    /// 我的邀请 - 设置下级成员是否可以邀请其他用户和生成外链
    /// </summary>
    public static async Task<string> User_file_invite_updateAsync(object fid, object invite_permission)
    {
        // invite_permission is forwarded as passed.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_file_invite_update" }, { "fid", fid }, { "invite_permission", invite_permission } });
    }

    /// <summary>
    /// 由上级修改下级的权限
    /// </summary>
    public static async Task<string> User_file_receive_updateAsync(object fid, object receiveUID, object read_only)
    {
        // receive_uid names the member whose read_only value is changed.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_file_receive_update" }, { "fid", fid }, { "receive_uid", receiveUID }, { "read_only", read_only } });
    }

    /// <summary>
    /// 文件转让共享
    /// </summary>
    public static async Task<string> User_share_file_transferAsync(object fid, object transfer_uid)
    {
        // transfer_uid is sent under the same name as the parameter.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_share_file_transfer" }, { "fid", fid }, { "transfer_uid", transfer_uid } });
    }

    /// <summary>
    /// 取消分享
    /// </summary>
    public static async Task<string> User_share_file_deleteAsync(int copy, int fid)
    {
        // copy and fid are both ints here and are always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_share_file_delete" }, { "copy", copy }, { "fid", fid } });
    }

    /// <summary>
    /// 恢复文件
    /// </summary>
    public static async Task<string> File_recoveryAsync(object fid)
    {
        // Recovery sends one fid under the key fid, unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_recovery" }, { "fid", fid } });
    }

    /// <summary>
    /// 彻底删除文件
    /// </summary>
    public static async Task<string> File_delete_actuallyAsync(object fids)
    {
        // Permanent deletion sends its ids under fids.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_delete_actually" }, { "fids", fids } });
    }

    /// <summary>
    /// 回收站 - 文件列表
    /// </summary>
    public static async Task<string> File_recycle_binAsync(int page, int pagelimit, string order = "update_desc")
    {
        // order defaults to update_desc, like the other listing calls; page and pagelimit have no
        // fallback.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_recycle_bin" }, { "page", page }, { "pagelimit", pagelimit }, { "order", order } });
    }

    /// <summary>
    /// 收藏
    /// </summary>
    public static async Task<string> File_collectAsync(int fid, int from_uid = 0, int share_fid = 0)
    {
       // file_collect_v2 takes a single int fid.
       Dictionary<string, object> dic = new() { { "module", "file_collect_v2" }, { "fid", fid } };
        // The shared-folder pair follows only when share_fid is nonzero.
        if (share_fid != 0)
        {
            dic.Add("from_uid", from_uid);
            dic.Add("share_fid", share_fid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 取消收藏
    /// </summary>
    public static async Task<string> File_collect_cancelAsync(object fids)
    {
        // fids is sent under file_collect_cancel_v2 as passed.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_collect_cancel_v2" }, { "fids", fids } });
    }
    /// <summary>
    /// 收藏列表 - 排序
    /// </summary>
    public static async Task<string> File_collect_custom_sortAsync(int[] sort_list)
    {
        // sort_list is the whole ordering, sent as an int array in the caller's order with no
        // deduplication.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_collect_custom_sort" }, { "sort_list", sort_list } });
    }

    /// <summary>
    /// 收藏列表
    /// </summary>
    public static async Task<string> File_collect_listAsync(int page, int pagelimit = 20, int dir_only = 0, string order = "custom")
    {
        // The defaults differ from File_listAsync: pagelimit is 20 instead of ItemCount, and order
        // is custom.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_collect_list_v2" }, { "page", page }, { "dir_only", dir_only }, { "order", order }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 协作 获取与我共享列表
    /// </summary>
    public static async Task<string> User_receive_file_listAsync(int page, int pagelimit)
    {
        // page and pagelimit are sent unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_receive_file_list" }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 协作 获取共享文件列表及搜索共享文件列表
    /// </summary>
    public static async Task<string> User_share_listAsync(int type, int page, int pagelimit)
    {
        // type is an int here and is always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_share_list" }, { "type", type }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 最近浏览
    /// </summary>
    public static async Task<string> User_recent_fileAsync(int page, int pagelimit = 10)
    {
        // The module is user_recent_file_v4, and pagelimit defaults to 10.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_recent_file_v4" }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 删除最近浏览文件
    /// </summary>
    public static async Task<string> User_recent_file_deleteAsync(int parent_id, int fid)
    {
        // parent_id and fid are both required.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_recent_file_delete" }, { "parent_id", parent_id }, { "fid", fid } });
    }

    /// <summary>
    /// 文件搜索
    /// </summary>
    public static async Task<string> File_searchAsync(string keyword, int parent_id, int page, int pagelimit, int share_fid, int owner_uid, int auto_complete = 0, int iprivate = 0, int ext_search = 0)
    {
        // ext_search is always sent, even at 0.
        Dictionary<string, object> dic = new() { { "module", "file_search_v2" }, { "keyword", keyword }, { "parent_id", parent_id }, { "page", page }, { "pagelimit", pagelimit }, { "ext_search", ext_search} };
        // auto_complete and private are added only when nonzero; for example, iprivate 1 adds
        // private = 1, while 0 leaves the key out.
        if (auto_complete != 0)
        {
            dic.Add("auto_complete", auto_complete);
        }
        if(iprivate != 0)
        {
            dic.Add("private", iprivate);
        }
        // owner_uid is paired with share_fid here, under the key owner_uid rather than from_uid as
        // in most shared calls.
        if (share_fid != 0)
        {
            dic.Add("owner_uid", owner_uid);
            dic.Add("share_fid", share_fid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 获取搜索历史记录
    /// </summary>
    public static async Task<string> User_search_history_listAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_search_history_list" } });
    }

    /// <summary>
    /// 删除搜索历史记录
    /// </summary>
    public static async Task<string> User_search_history_deleteAsync(object id)
    {
        // id is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_search_history_delete" }, { "id", id } });
    }

    /// <summary>
    /// 用户头像修改
    /// </summary>
    public static async Task<string> User_update_avatarAsync(FileInfo file)
    {
        // The image is opened only to read Width and Height for the form. IFHandle uploads the
        // file from its path under the field name imgupload, labelled image/png whatever its real
        // format. A missing or non-image file makes the Bitmap constructor throw before any
        // request is sent.
        var bitmap = new Bitmap(file.FullName);
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_update_avatar" }, { "width", bitmap.Width }, { "height", bitmap.Height } }, filePath: file.FullName, name: "imgupload", mediaType: "image/png");
    }
    #endregion

    #region 文件下载相关
    /// <summary>
    /// 文件下载 V3
    /// </summary>
    public static async Task<string> File_downloadAsync(int[] fids, int share_fid = 0, int from_uid = 0)
    {
        // The ip field takes ObroLioIp.IpInfo, and group is added only when a server is chosen.
        Dictionary<string, object> dic = new() { { "module", "file_download_v3" }, { "fids", fids }, { "ip", ObroLioIp.IpInfo } };
        // from_uid and share_fid are added only for files inside a shared folder, that is when
        // share_fid is nonzero.
        if (share_fid != 0)
        {
            dic.Add("from_uid", from_uid);
            dic.Add("share_fid", share_fid);
        }
        if (App.GlobalVariable.SettingConstant.Server != null)
        {
            dic.Add("group", App.GlobalVariable.SettingConstant.Server.group_id);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }


    /// <summary>
    /// 文件下载 历史版本
    /// </summary>
    public static async Task<string> File_history_downloadAsync(int fid, string history_id, int share_fid = 0, int from_uid = 0)
    {
        // Unlike File_downloadAsync, this call takes a single fid plus history_id to select one
        // stored version. It sends the same ip value, and group follows the same rule.
        Dictionary<string, object> dic = new() { { "module", "file_history_download" }, { "fid", fid }, { "history_id", history_id }, { "ip", ObroLioIp.IpInfo } };
        if (App.GlobalVariable.SettingConstant.Server != null)
        {
            dic.Add("group", App.GlobalVariable.SettingConstant.Server.group_id);
        }
        // The shared-folder pair is added last, only for a nonzero share_fid.
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }
    #endregion

    #region 首页相关
    /// <summary>
    /// 消息  - 设置已读
    /// </summary>
    public static async Task<string> User_activity_readAsync(object id)
    {
        // id is forwarded unchanged to mark one activity as read.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_activity_read" }, { "id", id } });
    }
    #endregion

    #region 播放相关
    /// <summary>
    ///  搜索字幕
    /// </summary>
    public static async Task<string> File_subtitle_autoAsync(int fid, int owner_uid, string lang)
    {
        // All four fields are always sent; lang has no default.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_subtitle_auto" }, { "fid", fid }, { "owner_uid", owner_uid }, { "lang", lang } });
    }

    /// <summary>
    /// 字幕列表
    /// </summary>
    public static async Task<string> File_subtitle_listAsync(object fid, object? owner_uid = null)
    {
        // When owner_uid is null, the logged-in user's uid_org is used instead, so a call with
        // only fid refers to the user's own file.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_subtitle_list" }, { "fid", fid }, { "owner_uid", owner_uid ?? App.GlobalVariable.UserInfo.uid_org } });
    }

    /// <summary>
    /// 转码类型
    /// </summary>
    public static async Task<string> Subtitle_encoding_listAsync()
    {
        // version is fixed at 2 in the payload.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "subtitle_encoding_list" }, { "version", 2 } });
    }

    /// <summary>
    /// 将字幕文件转码,UTF-8
    /// </summary>
    public static async Task<string> Subtitle_convert_encodingAsync(string strEncode = "UTF-8", string? name = null, string? path = null)
    {
        // name and path may both be null; they are passed to IFHandle unchanged as the upload
        // field name and file path.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "subtitle_convert_encoding" }, { "encoding", strEncode } }, filePath: path, name: name);
    }

    /// <summary>
    /// 上传字幕
    /// </summary>
    public static async Task<string> Upload_subtitleAsync(FileInfo file, string imdb_id, int oss_fid, string lang, string language)
    {
        Dictionary<string, object> dic;
        // An empty or null imdb_id attaches the subtitle to a stored file by oss_fid through
        // upload_subtitle_to_file. A non-empty imdb_id uses upload_subtitle and sends imdb_id
        // instead, so oss_fid is not sent on that branch.
        if (string.IsNullOrEmpty(imdb_id))
        {
            dic = new Dictionary<string, object> {
                { "module", "upload_subtitle_to_file" },
                { "oss_fid", oss_fid },
                { "lang", lang },
                { "language", language } // 用来兼容新旧版
            };
        }
        else
        {
            dic = new Dictionary<string, object> {
                { "module", "upload_subtitle" },
                { "imdb_id", imdb_id },
                { "lang", lang },
                { "language", language } // 用来兼容新旧版
            };
        }
        // Both branches upload the file under the field subtitle as application/x-subrip, whatever
        // its extension.
        return await IFHandle.ApiCertificateRequestAsync(dic, filePath: file.FullName, name: "subtitle", mediaType: "application/x-subrip");
    }

    /// <summary>
    /// 选择添加字幕
    /// </summary>
    public static async Task<string> User_subtitle_selectAsync(object sid, object oss_fid, string type = "add")
    {
        // type defaults to add and is forwarded unchanged with sid and oss_fid.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_subtitle_select" }, { "sid", sid }, { "oss_fid", oss_fid }, { "type", type } });
    }

    /// <summary>
    /// 获取用户曾选择过的字幕
    /// </summary>
    public static async Task<string> Subtitle_user_selectedAsync(object oss_fid)
    {
        // oss_fid alone identifies the file whose selected subtitles are queried.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "subtitle_user_selected" }, { "oss_fid", oss_fid } });
    }

    /// <summary>
    /// 设置偏移
    /// </summary>
    public static async Task<string> User_subtitle_delayAsync(object sid, object delay)
    {
        // delay is forwarded without conversion; no unit or rounding is applied here.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_subtitle_delay" }, { "sid", sid }, { "delay", delay } });
    }

    /// <summary>
    /// 查询偏移
    /// </summary>
    public static async Task<string> Subtitle_delay_queryAsync(object sid)
    {
        // The query needs only sid.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "subtitle_delay_query" }, { "sid", sid } });
    }

    /// <summary>
    /// Both imdb_id and oss_fid are always sent, even when null or empty.
    /// </summary>
    public static async Task<string> user_subtitle_listAsync(object oss_fid, object imdb_id)
    {
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_subtitle_list" }, { "imdb_id", imdb_id }, { "oss_fid", oss_fid } });
    }
    #endregion

    #region 活动动态
    /// <summary>
    /// 流量查询
    /// </summary>
    public static async Task<string> User_traffic_queryAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_traffic_query" } });
    }

    /// <summary>
    /// 流量反馈
    /// </summary>
    public static async Task<string> Traffic_feedbackAsync(object traffic)
    {
        // traffic is forwarded under the same key without conversion.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "traffic_feedback" }, { "traffic", traffic } });
    }
    #endregion

    #region 订单/家庭
    /// <summary>
    /// 机主已验证用户列表
    /// </summary>
    public static async Task<string> Family_user_listAsync()
    {
        // The family calls without parameters send only their module name.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "family_user_list" } });
    }

    /// <summary>
    /// 家庭用户当前套餐信息
    /// </summary>
    public static async Task<string> User_current_planAsync()
    {
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_current_plan" } });
    }

    /// <summary>
    /// 查询订单列表
    /// </summary>
    public static async Task<string> Order_listAsync(int page, int pagelimit)
    {
        // Order paging uses the caller's page and pagelimit.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "order_list" }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 发送邀请
    /// </summary>
    public static async Task<string> Family_inviteAsync(object email)
    {
        // email is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "family_invite" }, { "email", email } });
    }

    /// <summary>
    /// 接受／拒绝加入家庭
    /// </summary>
    public static async Task<string> Family_invite_acceptAsync(object master_uid, int accept = 1)
    {
        // accept is sent as given, 1 by default.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "family_invite_accept" }, { "master_uid", master_uid }, { "accept", accept } });
    }

    /// <summary>
    /// 删除家庭成员
    /// </summary>
    public static async Task<string> Family_user_deleteAsync(object delete_uid)
    {
        // delete_uid names the member to remove.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "family_user_delete" }, { "delete_uid", delete_uid } });
    }

    /// <summary>
    /// 退出家庭
    /// </summary>
    public static async Task<string> Family_quitAsync()
    {
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "family_quit" } });
    }
    #endregion

    #region IMDB相关
    /// <summary>
    /// imdb信息 旧方法
    /// </summary>
    public static async Task<string> File_imdb_infoAsync(object oss_fid)
    {
        // The old call identifies the file by oss_fid only.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_imdb_info" }, { "oss_fid", oss_fid } });
    }

    /// <summary>
    /// imdb信息 新
    /// </summary>
    public static async Task<string> File_imdb_info_v2Async(object fid, int share_fid, int from_uid)
    {
        // The v2 call takes fid plus an optional shared context instead of oss_fid.
        Dictionary<string, object> dic = new() { { "module", "file_imdb_info_v2" }, { "fid", fid } };
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 获取剧集列表
    /// </summary>
    public static async Task<string> Imdb_episode_listAsync(object fid, object imdb_id, object season, object page, int share_fid=0, int from_uid = 0, string? lang = null, int pagelimit = 0)
    {
        // pagelimit falls back to App.GlobalVariable.Pagelimit unless it is above 0; for example,
        // pagelimit -1 or 0 sends the global value.
        Dictionary<string, object> dic = new() { { "module", "imdb/episode_list" }, { "fid", fid }, { "imdb_id", imdb_id }, { "season", season }, { "page", page }, { "pagelimit", pagelimit > 0 ? pagelimit : App.GlobalVariable.Pagelimit } };
        // lang is sent only when it is not blank.
        if (!string.IsNullOrWhiteSpace(lang))
        {
            dic.Add("lang", lang);
        }
        // The shared-folder pair is added for a nonzero share_fid.
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 获取剧集剧集详情中的上下集
    /// </summary>
    public static async Task<string> Imdb_episode_prev_nextAsync(string episode_imdb_id, string type)
    {
        // type is forwarded with the episode id unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "imdb/episode_prev_next" }, { "episode_imdb_id", episode_imdb_id }, { "type", type } });
    }

    /// <summary>
    /// 影片演员列表
    /// </summary>
    public static async Task<string> Imdb_actor_listAsync(object imdb_id, object page)
    {
        // This overload fills in App.GlobalVariable.Pagelimit and delegates to the three-argument
        // version.
        return await Imdb_actor_listAsync(imdb_id, page, App.GlobalVariable.Pagelimit);
    }
    public static async Task<string> Imdb_actor_listAsync(object imdb_id, object page, int pagelimit)
    {
        // All four keys are always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "imdb/actor_list" }, { "imdb_id", imdb_id }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 演员作品列表
    /// </summary>
    public static async Task<string> Imdb_actor_detailAsync(object actor_id)
    {
        // actor_id alone selects the actor.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "imdb/actor_detail" }, { "actor_id", actor_id } });
    }
    #endregion

    #region 影片版本相关
    /// <summary>
    /// 影片绑定imdb信息
    /// </summary>
    public static async Task<string> Video_bind_imdbAsync(object fid, object imdb_id, int share_fid, int from_uid)
    {
        // Binding uses video_bind_imdb_v2.
        Dictionary<string, object> dic = new() { { "module", "video_bind_imdb_v2" }, { "fid", fid }, { "imdb_id", imdb_id } };
        // The shared-folder pair is added only when share_fid is nonzero.
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 解绑影片绑定imdb信息
    /// </summary>
    public static async Task<string> Video_unbind_imdbAsync(object oss_fid, object imdb_id, object from_uid)
    {
        // Unbinding sends oss_fid and imdb_id.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "video_unbind_imdb" }, { "oss_fid", oss_fid }, { "imdb_id", imdb_id } });
    }

    /// <summary>
    /// 设置新的绑定：获取最近十条记录
    /// </summary>
    public static async Task<string> User_last_bind_imdbAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_last_bind_imdb_list" } });
    }
    
    /// <summary>
    /// 分享链接查询
    /// </summary>
    public static async Task<string> File_share_queryAsync(string share_key, string pwd)
    {
        // A null pwd is sent as an empty string, so the key is always present.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_share_query" }, { "share_key", share_key }, { "pwd", pwd ?? string.Empty } });
    }

    /// <summary>
    /// 保存文件
    /// </summary>
    public static async Task<string> File_share_saveAsync(int[] fids, int parent_id, string shareKey, string pwd)
    {
        // The selected ids go under save_fids, not fids.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_share_save" }, { "save_fids", fids }, { "parent_id", parent_id }, { "share_key", shareKey }, { "pwd", pwd } });
    }

    /// <summary>
    /// 获取影片版本列表
    /// </summary>
    public static async Task<string> Video_quality_listAsync(object fid)
    {
        // The first version sends only fid.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "video_quality_list" }, { "fid", fid } });
    }
    public static async Task<string> Video_quality_list_v2Async(object fid)
    {
        // The v2 call sends the same single field as the first version.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "video_quality_list_v2" }, { "fid", fid } });
    }
    
    public static async Task<string> Video_quality_list_v3Async(object fid)
    {
        // Delegates to v4 with share_fid and from_uid both 0. Because v4 adds those keys only for
        // values above 0, the resulting request carries neither.
        return await Video_quality_list_v4Async(fid, 0, 0);
    }

    /// <summary>
    /// 获取影片版本列表 v4
    /// </summary>
    public static async Task<string> Video_quality_list_v4Async(object fid, int share_fid = 0, int from_uid = 0)
    {
        Dictionary<string, object> dic = new() { { "module", "video_quality_list_v4" }, { "fid", fid } };
        // group and oss "1" are added together when the selected server's group_id is not blank; a
        // blank group_id leaves both out.
        if (!string.IsNullOrWhiteSpace(App.GlobalVariable.SettingConstant.Server.group_id))
        {
            dic.Add("group", App.GlobalVariable.SettingConstant.Server.group_id);
            dic.Add("oss", "1");
        }
        // share_fid and from_uid are tested separately with > 0 here, so either can be sent
        // without the other, unlike the paired != 0 tests elsewhere in this class.
        if (share_fid > 0)
        {
            dic.Add("share_fid", share_fid);
        }
        if (from_uid > 0)
        {
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 影片音轨切换
    /// </summary>
    public static async Task<string> Video_audio_listAsync(object fid)
    {
        // Audio tracks are listed by fid alone.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "video_audio_list" }, { "fid", fid } });
    }
    #endregion

    #region 最近浏览
    /// <summary>
    /// 文件详情更新
    /// </summary>
    public static async Task<string> File_infoAsync(int fid)
    {
        // fid is an int here, sent unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_info" }, { "fid", fid } });
    }

    /// <summary>
    /// 视频转码状态
    /// </summary>
    public static async Task<string> Video_ffmpeg_statusAsync(object fid, object owner_uid)
    {
        // fid and owner_uid are both required for the status query.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "video_ffmpeg_status" }, { "fid", fid }, { "owner_uid", owner_uid } });
    }

    /// <summary>
    /// FFMPEG 优先转码(原优先播放)
    /// </summary>
    public static async Task<string> Ffmpeg_vip_queue_jumpAsync(object fid, object owner_uid)
    {
        // Uses the same two fields as Video_ffmpeg_statusAsync.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "ffmpeg_vip_queue_jump" }, { "fid", fid }, { "owner_uid", owner_uid } });
    }

    /// <summary>
    /// ffmpeg通知用户中心, 通知方式: webhook
    /// </summary>
    public static async Task<string> Ffmpeg_notifyAsync(object fid, object oss_fid, object type)
    {
        // All three fields are forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "ffmpeg_notify" }, { "fid", fid }, { "oss_fid", oss_fid }, { "type", type } });
    }
    #endregion

    #region 文件详情
    /// <summary>
    /// 信息面板 - 设置文件或者目录的分享规则
    /// </summary>
    public static async Task<string> File_share_rules_setAsync(object fid, object allow_copy, object allow_delete, object allow_download, object allow_comment, object hide_location)
    {
        // All six rule fields are always sent together, so every call states each rule, including
        // those the caller does not mean to change.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_share_rules_set" }, { "fid", fid }, { "allow_copy", allow_copy }, { "allow_delete", allow_delete }, { "allow_download", allow_download }, { "allow_comment", allow_comment }, { "hide_location", hide_location } });
    }

    /// <summary>
    /// 信息面板 - 影片设置是否隐藏邮箱地址
    /// </summary>
    public static async Task<string> File_share_hide_email_setAsync(int fid, int hide_email)
    {
        // hide_email is an int sent unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_share_hide_email_set" }, { "fid", fid }, { "hide_email", hide_email } });
    }

    /// <summary>
    /// 信息面板 - 获取文件或者目录的分享规则
    /// </summary>
    public static async Task<string> File_share_rules_getAsync(object fid, object from_uid)
    {
        // from_uid is always sent here, even when it is 0.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_share_rules_get" }, { "fid", fid }, { "from_uid", from_uid } });
    }

    /// <summary>
    /// 文件详情 - （用户，文件大小，md5， 日志）
    /// </summary>
    public static async Task<string> File_more_infoAsync(int fid, int from_uid = 0)
    {
        // from_uid is always sent, 0 by default, rather than being added only for shared files.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_more_info" }, { "fid", fid } , { "from_uid" , from_uid } });
    }

    /// <summary>
    /// 视频首帧
    /// </summary>
    public static async Task<string> Video_frame_shotAsync(int fid)
    {
        // Uses ApiPostRequestBytesAsync so the raw response bytes are available; they are written
        // to disk rather than parsed as text.
        RestResponse response = await IFHandle.ApiPostRequestBytesAsync(new Dictionary<string, object> {
            { "module", "video_frame_shot" },
            { "fid", fid }
        });
        if (response != null)
        {
            byte[] file = response.RawBytes;
            if (file != null)
            {
                //将流转化为图片保存, 按时间戳创建文件
                var path = $"{Path.Combine(App.GlobalVariable.RoamingPath, "Image", DateTime.UtcNow.ToString("yyMM"))}\\{DateTime.Now.ToFileTimeUtc()}";
                // The file goes under RoamingPath, in an Image folder with a subfolder named from
                // the UTC yyMM, and takes the current file time as its name, with no extension.
                // CreateDirectory builds the month folder when it is missing and does nothing when
                // it exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, file);
                // Returns the local path of the written file, not a server reply, unlike the other
                // methods in this class.
                return path;
            }
        }
        // An empty string means the response or its RawBytes was null; nothing is written in that
        // case.
        return string.Empty;
    }

    /// <summary>
    /// 文件缩略图 - 自定义上传
    /// </summary>
    public static async Task<string> File_more_info_thumb_uploadAsync(int fid, int fid_org, string uri)
    {
        // The uri text is wrapped in FileInfo only to get a full path. share_fid is filled from
        // fid_org, and the image is uploaded under file_img.
        var fileInfo = new FileInfo(uri);
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_more_info_thumb_upload" }, { "fid", fid }, { "share_fid", fid_org } }, filePath: fileInfo.FullName, name: "file_img", mediaType: "image/png");       
    }

    /// <summary>
    /// 文件详情 - 查询目录关系链
    /// </summary>
    public static async Task<string> File_parent_listAsync(object fid)
    {
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_parent_list" }, { "fid", fid } });
    }
    #endregion

    #region 播放器 播放预览
    /// <summary>
    /// 设置跳转进度 - 设置当前播放进度
    /// </summary>
    public static async Task<string> User_video_progress_submitAsync(object fid, object runtime, object seconds, int share_fid, int from_uid, string? imdb_id = null, int music_list_fid = 0, int? save_to_movie = null, int? list_id = null, string? list_type = null)
    {
        // fid, runtime and seconds are always sent. Each later key is optional and added only when
        // it holds a value, so a call with only the first five arguments sends a minimal payload.
        Dictionary<string, object> dic = new() { { "module", "user_video_progress_submit" }, { "fid", fid }, { "runtime", runtime }, { "seconds", seconds } };
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }

        // imdb_id is skipped when it is null or blank.
        if (!string.IsNullOrWhiteSpace(imdb_id))
        {
            dic.Add("imdb_id", imdb_id);
        }

        // For music_list_fid, 0 means absent.
        if (music_list_fid != 0)
        {
            dic.Add("music_list_fid", music_list_fid);
        }

        // save_to_movie and list_id are nullable so that 0 can still be sent; only null leaves
        // them out, unlike music_list_fid where 0 means absent.
        if (save_to_movie != null)
        {
            dic.Add("save_to_movie", save_to_movie.Value);
        }

        if (list_id != null)
        {
            dic.Add("list_id", list_id.Value);
        }

        // list_type is left out when it is blank.
        if (!string.IsNullOrWhiteSpace(list_type))
        {
            dic.Add("list_type", list_type);
        }

        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 设置视频状态
    /// </summary>
    public static async Task<string> Video_overAsync(object fids, object over)
    {
        // fids and over are forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "video_over" }, { "fids", fids }, { "over", over } });
    }
    #endregion

    #region 文件备注
    /// <summary>
    /// 设置备注/附言
    /// </summary>
    public static async Task<string> File_remarkAsync(object owner_uid, object fid, object remark)
    {
        // All three fields are always sent; remark is not trimmed.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_remark" }, { "owner_uid", owner_uid }, { "fid", fid }, { "remark", remark } });
    }
    #endregion

    #region 系统相关
    /// <summary>
    /// 测速
    /// </summary>
    public static async Task<string> Test_network_urlAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "test_network_url" } });
    }

    /// <summary>
    /// IP 获取IP位置
    /// </summary>
    public static async Task<string> Ip_infoAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "ip_info" } });
    }

    /// <summary>
    /// 字幕内容翻译
    /// </summary>
    public static async Task<string> Subtitle_transAsync(string content, string from, string to)
    {
        // Translation uses a dedicated IFHandle helper, which takes the content and both language
        // codes as arguments apart from the module dictionary.
        return await IFHandle.ApiPostRequestTranslateAsync(new Dictionary<string, object> { { "module", "subtitle_trans" } }, content, from, to);
    }
    
    /// <summary>
    /// 字幕内容翻译v2
    /// </summary>
    public static async Task<string> Subtitle_trans_V2Async(string sid, string from, string to, string language)
    {
        // The v2 helper sends the subtitle sid rather than the text, plus a language value.
        return await IFHandle.ApiPostRequestTranslateV2Async(new Dictionary<string, object> { { "module", "subtitle_trans_v2" } }, sid, from, to, language);
    }
    #endregion

    #region 离线下载相关
    /// <summary>
    /// 获取torrent种子文件信息 
    /// ***获取torrent种子文件信息 路径：offline_download/parse_torrent
    /// </summary>
    public static async Task<string> Parse_torrentAsync(FileInfo fileInfo, int oss_fid = 0)
    {
        // The torrent file is uploaded under the field name torrent; oss_fid is sent even at 0.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "offline_download/parse_torrent" }, { "oss_fid", oss_fid } }, filePath: fileInfo.FullName, name: "torrent");
    }

    /// <summary>
    /// 根据下载链接或种子文件添加离线下载任务 
    /// </summary>
    public static async Task<string> Add_taskAsync(string path, string[] url, FileInfo? file = null, string select_file="")
    {
        // path and url are always in the payload, even when url is empty.
        Dictionary<string, object> dic = new() { { "module", "offline_download/add_task" }, { "path", path } , { "url", url } };
        // select_file is added only when it is not blank.
        if (!string.IsNullOrWhiteSpace(select_file))
        {
            dic.Add("select_file", select_file);
        }
        // An empty url array switches to uploading file as a torrent, and the url key stays in the
        // payload as an empty array. A non-empty url array sends the links only, and file is not
        // used.
        if (url.Length == 0)
        {
            return await IFHandle.ApiCertificateRequestAsync(dic, filePath: file.FullName, name: "torrent");
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 删除下载任务
    /// </summary>
    public static async Task<string> Delete_taskAsync(object task_id)
    {
        // task_id is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "offline_download/delete_task" }, { "task_id", task_id } });
    }

    /// <summary>
    /// 离线任务列表
    /// </summary>
    public static async Task<string> Task_listAsync(string type, int page, int pagelimit = 20)
    {
        // type and page are required; pagelimit defaults to 20.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "offline_download/task_list" }, { "type", type }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 获取最近提交过的torrent种子文件
    /// </summary>
    public static async Task<string> Recent_torrent_listAsync(object page)
    {
        // The page size comes from App.GlobalVariable.Pagelimit.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "offline_download/torrent_file_list" }, { "page", page }, { "pagelimit", App.GlobalVariable.Pagelimit } });
    }

    /// <summary>
    /// ***清除已完成的离线下载任务 路径：offline_download/clear_complate_task
    /// </summary>
    public static async Task<string> Clear_complate_taskAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "offline_download/clear_complate_task" } });
    }

    /// <summary>
    /// 磁力解析 parse_magnet
    /// </summary>
    public static async Task<string> Parse_magnetAsync(string url)
    {
        // The magnet link goes under url unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "offline_download/parse_magnet" }, { "url", url } });
    }
    #endregion
    #region 用户中心
    /// <summary>
    /// 发送验证邮箱
    /// </summary>
    public static async Task<string> User_send_active_emailAsync(object email)
    {
        // email is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user/send_active_email" }, { "email", email } });
    }

    /// <summary>
    /// 邮箱解绑
    /// </summary>
    public static async Task<string> User_email_unbindAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user/email_unbind" } });
    }
    #endregion
    #region 型号列表 

    /// <summary>
    /// 型号列表 - 获取音轨列表
    /// </summary>
    public static async Task<string> File_audio_listAsync(object fid, object slide_type, int share_fid = 0, int from_uid = 0, string order = "update_desc")
    {
        // pagelimit always comes from the global Pagelimit here, while File_video_listAsync below
        // takes it as an argument that defaults to 9.
        Dictionary<string, object> dic = new() { { "module", "file_audio_list" }, { "fid", fid }, { "order", order }, { "slide_type", slide_type }, { "pagelimit", App.GlobalVariable.Pagelimit } };
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 型号列表 - 影片列表
    /// </summary>
    public static async Task<string> File_video_listAsync(object fid, object slide_type, int share_fid = 0, int from_uid = 0, string order = "update_desc", int pagelimit = 9)
    {
        // order and slide_type are always sent, together with the caller's pagelimit.
        Dictionary<string, object> dic = new() { { "module", "file_video_list" }, { "fid", fid }, { "order", order }, { "slide_type", slide_type } , { "pagelimit", pagelimit} };
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }
    #endregion
    #region 音乐列表

    /// <summary>
    /// 音乐检测
    /// </summary>
    public static async Task<string> Music_list_audio_detectAsync(object parent_id, int fid = 0, int from_uid = 0)
    {
        // parent_id is always sent; the shared context fid and from_uid is added when fid is
        // nonzero.
        Dictionary<string, object> dic = new() { { "module", "music_list/audio_detect" }, { "parent_id", parent_id } };
        if (fid != 0)
        {
            dic.Add("fid", fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 一键创建
    /// </summary>
    public static async Task<string> Music_list_create_autoAsync(int parent_id, int empty, int fid = 0, int from_uid = 0)
    {
        Dictionary<string, object> dic = new() { { "module", "music_list/create_auto" }, { "parent_id", parent_id } };
        // empty is sent only when it is exactly 1; 0 or any other value leaves the key out.
        if (empty == 1)
        {
            dic.Add("empty", empty);
        }
        // The shared pair is added for a nonzero fid.
        if (fid != 0)
        {
            dic.Add("fid", fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 歌单详情
    /// </summary>
    public static async Task<string> Music_list_detailAsync(object fid, object owner_uid)
    {
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "music_list/detail" }, { "fid", fid }, { "owner_uid", owner_uid } });
    }

    /// <summary>
    /// 添加音频文件
    /// </summary>
    public static async Task<string> Music_list_add_fileAsync(object list_fid, object owner_uid, object parent_id, object fids, int fid = 0, int from_uid = 0)
    {
        // All five list keys are always sent; fid and from_uid follow only when fid is nonzero.
        Dictionary<string, object> dic = new() { { "module", "music_list/add_file" }, { "list_fid", list_fid }, { "owner_uid", owner_uid }, { "parent_id", parent_id }, { "fids", fids } };
        if (fid != 0)
        {
            dic.Add("fid", fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }
    public static async Task<string> Music_list_add_file_v2Async(object list_fid, object owner_uid, object parent_id, object fids)
    {
        // The v2 variant has no shared-folder parameters.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "music_list/add_file_v2" }, { "list_fid", list_fid }, { "owner_uid", owner_uid }, { "parent_id", parent_id }, { "fids", fids } });
    }

    /// <summary>
    /// 删除音频文件
    /// </summary>
    public static async Task<string> Music_list_delete_fileAsync(object fid, object owner_uid, object music_fids)
    {
        // music_fids names the entries to delete from list fid.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "music_list/delete_file" }, { "fid", fid }, { "owner_uid", owner_uid }, { "music_fids", music_fids } });
    }

    /// <summary>
    /// 编辑音单
    /// </summary>
    public static async Task<string> Music_list_editAsync(int fid, int owner_uid, string title, string remark, string? cover = null)
    {
        // title and remark are always sent, even when empty.
        Dictionary<string, object> dic = new() { { "module", "music_list/edit" }, { "fid", fid }, { "owner_uid", owner_uid }, { "title", title }, { "remark", remark } }; 
        // With a cover path, the same fields are sent as an upload of the cover image under the
        // field cover; without one, the plain request is sent. An empty cover string still takes
        // the upload branch, because only null is tested.
        if (cover != null)
        {
            return await IFHandle.ApiCertificateRequestAsync(dic, filePath: new FileInfo(cover).FullName, name: "cover", mediaType: "image/png");
        }

        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 排序
    /// </summary>
    public static async Task<string> Music_list_sortAsync(int fid, object owner_uid, object music_fids)
    {
        // music_fids gives the new order and is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "music_list/sort" }, { "owner_uid", owner_uid }, { "fid", fid }, { "music_fids", music_fids } });
    }

    /// <summary>
    /// 获取歌词
    /// </summary>
    public static async Task<string> Music_list_music_downloadAsync(string music_id, int list_fid, int owner_uid)
    {
        // list_fid, music_id and owner_uid are always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "music_list/music_download" }, { "list_fid", list_fid }, { "music_id", music_id }, { "owner_uid", owner_uid } });
    }

    /// <summary>
    /// 扫描音频
    /// </summary>
    public static async Task<string> Music_list_scan_audioAsync(object page, int parent_id, int owner_uid, int pagelimit = 0, int _private = 0)
    {
        // pagelimit 0 is replaced by App.GlobalVariable.ItemCount before the dictionary is built.
        if(pagelimit == 0)
        {
            pagelimit = App.GlobalVariable.ItemCount;
        }
        // private is always sent, even at 0.
        Dictionary<string, object> dic = new() { { "module", "music_list/scan_audio" }, { "parent_id", parent_id }, { "page", page }, { "pagelimit", pagelimit }, { "private", _private } };
        // owner_uid is added only when it is nonzero.
        if (owner_uid != 0)
        {
            dic.Add("owner_uid", owner_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }
    #endregion

    #region 历史版本
    /// <summary>
    /// 获取文件历史版本列表
    /// </summary>
    public static async Task<string> File_history_listAsync(int fid, int page, int pagelimit, int share_fid = 0, int from_uid = 0)
    {
        // page and pagelimit come from the caller.
        Dictionary<string, object> dic = new() { { "module", "file_history_list" }, { "fid", fid }, { "page", page }, { "pagelimit", pagelimit } };
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 文件还原为当前版本
    /// </summary>
    public static async Task<string> File_history_recoveryAsync(int fid, object history_id, int share_fid = 0, int from_uid = 0)
    {
        // history_id is an object forwarded unchanged.
        Dictionary<string, object> dic = new() { { "module", "file_history_recovery" }, { "fid", fid }, { "history_id", history_id } };
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 彻底删除历史版本文件
    /// </summary>
    public static async Task<string> File_history_deleteAsync(int fid, string history_id, int share_fid = 0, int from_uid = 0)
    {
        // history_id is a string here.
        Dictionary<string, object> dic = new() { { "module", "file_history_delete" }, { "fid", fid }, { "history_id", history_id } };
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 文件另存为 v2
    /// </summary>
    public static async Task<string> File_history_saveAsync(int fid, object history_id, object parent_id, object ip, int share_fid = 0, int from_uid = 0)
    {
        // ip comes from the caller here rather than from ObroLioIp.IpInfo as in the download
        // calls. group follows the selected server when one is set.
        Dictionary<string, object> dic = new() { { "module", "file_history_save" }, { "fid", fid }, { "history_id", history_id }, { "parent_id", parent_id }, { "ip", ip } };
        if (App.GlobalVariable.SettingConstant.Server != null)
        {
            dic.Add("group", App.GlobalVariable.SettingConstant.Server.group_id);
        }
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }
    #endregion

    #region 私密文件夹
    /// <summary>
    /// 设置秘密文件夹密码
    /// </summary>
    public static async Task<string> User_private_dir_password_setAsync(object password)
    {
        // The password is forwarded unchanged; this method applies no hashing.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user/private_dir_password_set" }, { "password", password } });
    }

    /// <summary>
    /// 校验私密文件夹密码
    /// </summary>
    public static async Task<string> User_private_dir_password_verifyAsync(object password)
    {
        // Uses the same password key as the set call.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user/private_dir_password_verify" }, { "password", password } });
    }

    /// <summary>
    /// 获取私密文件夹密码邮箱验证码
    /// </summary>
    public static async Task<string> User_private_dir_send_emailAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user/private_dir_send_email" } });
    }
    #endregion

    #region 文件隐藏
    /// <summary>
    /// 文件隐藏
    /// </summary>
    public static async Task<string> File_hideAsync(object fid, int share_fid, int from_uid)
    {
        // Hiding sends fid, plus the shared pair when share_fid is nonzero.
        Dictionary<string, object> dic = new() { { "module", "file_hide" }, { "fid", fid } };
        if (share_fid != 0)
        {
            dic.Add("from_uid", from_uid);
            dic.Add("share_fid", share_fid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }
   
    /// <summary>
    /// 被隐藏 - 解除隐藏规则
    /// </summary>
    public static async Task<string> File_hide_deleteAsync(object fids)
    {
        // fids is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_hide_delete" }, { "fids", fids } });
    }

    /// <summary>
    /// 被隐藏 - 修改隐藏时间
    /// </summary>
    public static async Task<string> File_hide_updateAsync(object fids, object start_time)
    {
        // start_time is forwarded unchanged, in whatever format the caller supplies.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_hide_update" }, { "fids", fids }, { "start_time", start_time } });
    }

    /// <summary>
    /// 被隐藏 - 隐藏文件列表
    /// </summary>
    public static async Task<string> File_hide_listAsync(int page, int pagelimit = 50)
    {
        // pagelimit defaults to 50.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_hide_list" }, { "page", page }, { "pagelimit", pagelimit } });
    }
    #endregion

    #region 文件评论

    /// <summary>
    /// 获取文件评论数量
    /// </summary>
    public static async Task<string> File_comment_countAsync(int fid, int owner_uid)
    {
        // owner_uid and fid are always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment_count" }, { "owner_uid", owner_uid }, { "fid", fid } });
    }
    
    /// <summary>
    /// 获取文件评论列表
    /// </summary>
    public static async Task<string> File_comment_listAsync(int fid, int owner_uid, int page, string order = "update_time_desc")
    {
        // The order argument is sent under the key sort, and the page size comes from the global
        // Pagelimit.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment_list" }, { "fid", fid }, { "owner_uid", owner_uid }, { "sort", order }, { "page", page }, { "pagelimit", App.GlobalVariable.Pagelimit } });
    }

    /// <summary>
    /// 查询评论列表
    /// </summary>
    public static async Task<string> File_comment_list_by_idAsync(int fid, int owner_uid, int comment_id, int type, string sort, int page)
    {
        // Every field is required, and the page size is the global Pagelimit.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment_list_by_id" }, { "fid", fid }, { "owner_uid", owner_uid }, { "comment_id", comment_id }, { "sort", sort }, { "type", type }, { "page", page }, { "pagelimit", App.GlobalVariable.Pagelimit } });
    }

    /// <summary>
    /// 查询单个评论
    /// </summary>
    public static async Task<string> File_comment_getAsync(int fid, int owner_uid, object comment_ids)
    {
        // comment_ids is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment_get" }, { "fid", fid }, { "owner_uid", owner_uid }, { "comment_ids", comment_ids } });
    }

    /// <summary>
    /// 文件评论 - 上传图片
    /// </summary>
    public static async Task<string> File_comment_uploadAsync(int fid, int owner_uid, FileInfo file)
    {
        var bitmap = new Bitmap(file.FullName);
        // The Bitmap is used only for its width and height. The file is uploaded under comment_img
        // as image/png, and a file that is not an image throws before any request is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment_upload" }, { "owner_uid", owner_uid }, { "fid", fid }, { "width", bitmap.Width }, { "height", bitmap.Height } }, filePath: file.FullName, name: "comment_img", mediaType: "image/png");
    }

    /// <summary>
    /// 评论一个文件
    /// </summary>
    public static async Task<string> File_commentAsync(int fid, int owner_uid, string comment, int at, object img_list)
    {
        // at and img_list are always sent, even when empty.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment" }, { "fid", fid }, { "owner_uid", owner_uid }, { "at", at }, { "img_list", img_list }, { "comment", comment } });
    }

    /// <summary>
    /// 评论点赞
    /// </summary>
    public static async Task<string> File_comment_supportAsync(int fid, int owner_uid, int comment_id, int support)
    {
        // support is an int sent unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment_support" }, { "fid", fid }, { "owner_uid", owner_uid }, { "comment_id", comment_id }, { "support", support } });
    }

    /// <summary>
    /// 评论删除
    /// </summary>
    public static async Task<string> File_comment_deleteAsync(int fid, int owner_uid, int comment_id)
    {
        // fid, owner_uid and comment_id are all required.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment_delete" }, { "fid", fid }, { "owner_uid", owner_uid }, { "comment_id", comment_id } });
    }

    /// <summary>
    /// 文件评论 - 设置某用户屏蔽状态
    /// </summary>
    public static async Task<string> File_comment_blockAsync(object block_uid, string type)
    {
        // type is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment_block" }, { "block_uid", block_uid }, { "type", type } });
    }

    /// <summary>
    /// 	文件评论 - 获取被屏蔽的用户列表
    /// </summary>
    public static async Task<string> File_comment_block_user_listAsync(int page, int pagelimit = 20)
    {
        // pagelimit defaults to 20.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_comment_block_user_list" }, { "page", page }, { "pagelimit", pagelimit } });
    }
    #endregion

    #region 频道, 私聊
    /// <summary>
    /// 对话列表
    /// </summary>
    public static async Task<string> Channel_message_conversation_listAsync(int page)
    {
        // The page size is the global Pagelimit.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/message_conversation_list" }, { "page", page }, { "pagelimit", App.GlobalVariable.Pagelimit } });
    }

    /// <summary>
    /// 全部已读
    /// </summary>
    public static async Task<string> Channel_message_all_readAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/message_all_read" } });
    }

    /// <summary>
    /// 是否有未读消息
    /// </summary>
    public static async Task<string> Channel_message_unread_statusAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/message_unread_status" } });
    }

    /// <summary>
    /// 删除对话
    /// </summary>
    public static async Task<string> Channel_message_conversation_deleteAsync(int to_uid)
    {
        // to_uid names the conversation to delete.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/message_conversation_delete" }, { "to_uid", to_uid } });
    }

    /// <summary>
    /// 消息列表
    /// </summary>
    public static async Task<string> Channel_message_listAsync(int to_uid, int message_id = 0, string slide_type = "backward", int pagelimit = 10)
    {
        // Paging is by message_id and slide_type instead of a page number; they default to 0 and
        // backward, with pagelimit 10.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/message_list" }, { "to_uid", to_uid }, { "message_id", message_id }, { "slide_type", slide_type }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 发送消息
    /// </summary>
    public static async Task<string> Channel_send_messageAsync(int to_uid, string message_type, string message, FileInfo? file_img = null)
    {
        Dictionary<string, object> dic = new() { { "module", "channel/send_message" }, { "to_uid", to_uid }, { "message_type", message_type }, { "message", message } };
        // Only a message_type of exactly "image" (case-sensitive) together with a non-null file
        // uploads an image. The width and height read from the Bitmap are added as img_width and
        // img_height. Any other combination, including image without a file, sends the text fields
        // only.
        if (message_type.Equals("image") && file_img != null)
        {
            var bitmap = new Bitmap(file_img.FullName);
            dic.Add("img_width", bitmap.Width);
            dic.Add("img_height", bitmap.Height);
            return await IFHandle.ApiCertificateRequestAsync(dic, filePath: file_img.FullName, name: "file_img", mediaType: "image/png");
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 文章列表
    /// </summary>
    public static async Task<string> Channel_article_listAsync(int channel_uid, int page = 1, int pagelimit = 20, int hot = 0)
    {
        // hot is always sent, even at 0.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_list" }, { "channel_uid", channel_uid }, { "page", page }, { "pagelimit", pagelimit }, { "hot", hot } });
    }

    /// <summary>
    /// 文章详情
    /// </summary>
    public static async Task<string> Channel_article_detailAsync(int article_id)
    {
        // article_id alone selects the article.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_detail" }, { "article_id", article_id } });
    }

    /// <summary>
    /// 修改背景图片
    /// </summary>
    public static async Task<string> Channel_background_pic_editAsync(FileInfo channel_bg)
    {
        // The background image is uploaded under channel_bg as image/png.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/background_pic_edit" } }, filePath: channel_bg.FullName, name: "channel_bg", mediaType: "image/png");
    }

    /// <summary>
    /// 文章搜索
    /// </summary>
    public static async Task<string> Channel_article_searchAsync(int channel_uid, string keyword, int page, int pagelimit = 10)
    {
        // keyword and channel_uid are always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_search" }, { "keyword", keyword }, { "channel_uid", channel_uid }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 文章点赞
    /// </summary>
    public static async Task<string> Channel_article_supportAsync(int article_id, int support)
    {
        // support is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_support" }, { "article_id", article_id }, { "support", support } });
    }

    /// <summary>
    /// 文章 - 文章删除
    /// </summary>
    public static async Task<string> Channel_article_deleteAsync(int article_id)
    {
        // article_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_delete" }, { "article_id", article_id } });
    }

    /// <summary>
    /// 举报 - 获取举报原因
    /// </summary>
    public static async Task<string> Channel_article_report_reason_listAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_report_reason_list" } });
    }

    /// <summary>
    /// 文章 - 文章举报
    /// </summary>
    public static async Task<string> Channel_article_reportAsync(int? article_id, int reason_id, string reason)
    {
        // article_id is nullable; a null value is placed in the dictionary as null.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_report" }, { "article_id", article_id }, { "reason_id", reason_id }, { "reason", reason } });
    }

    /// <summary>
    /// 关注频道
    /// </summary>
    public static async Task<string> Channel_followAsync(int channel_uid)
    {
        // channel_uid alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/follow" }, { "channel_uid", channel_uid } });
    }

    /// <summary>
    /// 取消关注
    /// </summary>
    public static async Task<string> Channel_follow_deleteAsync(int channel_uid)
    {
        // channel_uid alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/follow_delete" }, { "channel_uid", channel_uid } });
    }

    /// <summary>
    /// 修改是否接受通知/取消关注
    /// </summary>
    public static async Task<string> Channel_follow_notice_updateAsync(int channel_uid, int notice)
    {
        // notice is forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/follow_notice_update" }, { "channel_uid", channel_uid }, { "notice", notice } });
    }

    /// <summary>
    /// 文章 - 图片上传
    /// </summary>
    public static async Task<string> Channel_article_image_uploadAsync(FileInfo file_img)
    {
        // The image is uploaded under file_img as image/png.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_image_upload" } }, filePath: file_img.FullName, name: "file_img", mediaType: "image/png");
    }

    /// <summary>
    /// 发布新的文章
    /// </summary>
    public static async Task<string> Channel_article_addAsync(int level, string title, string content, int iprivate = 0, string[]? share_link = null)
    {
        // private is always sent, 0 by default.
        Dictionary<string, object> dic = new() { { "module", "channel/article_add" }, { "level", level }, { "title", title }, { "content", content }, { "private", iprivate } };
        // share_link is added only when it is not null; an empty array is still sent.
        if (share_link != null)
        {
            dic.Add("share_link", share_link);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 编辑文章
    /// </summary>
    public static async Task<string> Channel_article_editAsync(int article_id, int level, string title, string content, int iprivate = 0, string[]? share_link = null)
    {
        // The edit payload matches the add payload plus article_id.
        Dictionary<string, object> dic = new() { { "module", "channel/article_edit" }, { "article_id", article_id }, { "level", level }, { "title", title }, { "content", content }, { "private", iprivate } };
        // The same null test decides whether share_link is sent.
        if (share_link != null)
        {
            dic.Add("share_link", share_link);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 文章链接分享
    /// </summary>
    public static async Task<string> Channel_article_share_link_createAsync(object[] files)
    {
        // files is an object array forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_share_link_create" }, { "files", files } });
    }

    /// <summary>
    /// 文章评论列表
    /// </summary>
    public static async Task<string> Channel_article_comment_listAsync(int article_id, int page, string sort = "update_time_desc", int pagelimit = 20)
    {
        // sort defaults to update_time_desc and pagelimit to 20.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_comment_list" }, { "article_id", article_id }, { "page", page }, { "pagelimit", pagelimit }, { "sort", sort } });
    }

    /// <summary>
    /// 文章评论 - 上传图片
    /// </summary>
    public static async Task<string> Channel_article_comment_uploadAsync(int article_id, FileInfo comment_img)
    {
        var bitmap = new Bitmap(comment_img.FullName);
        // Bitmap is read only for width and height. The upload goes under comment_img as
        // image/png, and a file that is not an image throws before any request is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_comment_upload" }, { "article_id", article_id }, { "width", bitmap.Width }, { "height", bitmap.Height } }, filePath: comment_img.FullName, name: "comment_img", mediaType: "image/png");
    }

    /// <summary>
    /// 评论一篇文章
    /// </summary>
    public static async Task<string> Channel_article_commentAsync(int article_id, string comment, int at, object img_list)
    {
        // img_list and at are always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_comment" }, { "article_id", article_id }, { "comment", comment }, { "img_list", img_list }, { "at", at } });
    }

    /// <summary>
    /// 文章 - 根据id获取评论
    /// </summary>
    public static async Task<string> Channel_article_comment_list_by_idAsync(int article_id, int comment_id, int type, string sort, int page)
    {
        // The page size is the global Pagelimit.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_comment_list_by_id" }, { "article_id", article_id }, { "comment_id", comment_id }, { "type", type }, { "sort", sort }, { "page", page }, { "pagelimit", App.GlobalVariable.Pagelimit } });
    }

    /// <summary>
    /// 文章评论 - 评论点赞
    /// </summary>
    public static async Task<string> Channel_article_comment_supportAsync(int comment_id, int support)
    {
        // comment_id and support are always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_comment_support" }, { "comment_id", comment_id }, { "support", support } });
    }

    /// <summary>
    /// 文章评论 - 删除评论
    /// </summary>
    public static async Task<string> Channel_article_comment_deleteAsync(int article_id, int comment_id)
    {
        // article_id and comment_id are both required.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "channel/article_comment_delete" }, { "article_id", article_id }, { "comment_id", comment_id } });
    }

    /// <summary>
    /// 频道 - 用户列表频道 type-1=我的关注2=关注我的
    /// </summary>
    public static async Task<string> Channel_follow_user_listAsync(int type, int page, int pagelimit, string key_word = "")
    {
        // type, page and pagelimit are always sent.
        Dictionary<string, object> dic = new() { { "module", "channel/follow_user_list" }, { "type", type }, { "page", page }, { "pagelimit", pagelimit } };
        // key_word is added only when it is not blank.
        if (!string.IsNullOrWhiteSpace(key_word))
        {
            dic.Add("key_word", key_word);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }
    #endregion

    #region 其他

    /// <summary>
    /// 分享-查看文件列表
    /// </summary>
    public static async Task<string> File_share_file_listAsync(int parent_id, string share_key, string pwd, int page, int pagelimit, string order = "update_desc")
    {
        // A null pwd is sent as an empty string, and order defaults to update_desc.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_share_file_list" }, { "parent_id", parent_id }, { "share_key", share_key }, { "pwd", pwd ?? string.Empty }, { "page", page }, { "pagelimit", pagelimit }, { "order", order } });
    }

    /// <summary>
    /// 分享 - 获取上次保存到的目录
    /// </summary>
    public static async Task<string> User_last_save_dirAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_last_save_dir" } });
    }

    /// <summary>
    /// 获取分享信息
    /// </summary>
    public static async Task<string> Get_share_by_pkAsync(string pk)
    {
        // pk alone identifies the share.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "get_share_by_pk" }, { "pk", pk } });
    }

    /// <summary>
    /// 公告信息列表
    /// </summary>
    public static async Task<string> Article_news_listAsync(int page, int pagelimit)
    {
        // page and pagelimit come from the caller.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "article/news_list" }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 搜索opensubtitles字幕
    /// </summary>
    public static async Task<string> Opensubtitles_searchAsync(string imdb_id, string text, int page, int season, int episode, string? languages = null)
    {
        // imdb_id, text and page are always sent.
        Dictionary<string, object> dic = new() { { "module", "opensubtitles_search" }, { "imdb_id", imdb_id }, { "text", text }, { "page", page } };
        // languages is added only when it is not null, so an empty string is still sent.
        if (languages != null)
        {
            dic.Add("languages", languages);
        }

        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 下载opensubtitles字幕
    /// </summary>
    public static async Task<string> Opensubtitles_downloadAsync(int subtitle_id)
    {
        // subtitle_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "opensubtitles_download" }, { "subtitle_id", subtitle_id } });
    }

    /// <summary>
    /// 判断文件是否协作
    /// </summary>
    public static async Task<string> User_file_is_receivedAsync(int fid)
    {
        // fid alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "user_file_is_received" }, { "fid", fid } });
    }

    /// <summary>
    /// 型号列表 - 图片列表
    /// </summary>
    public static async Task<string> File_img_listAsync(int fid, string file_type, string order, string slide_type, int pagelimit, int share_fid, int from_uid)
    {
        // file_type, order, slide_type and pagelimit are all required.
        Dictionary<string, object> dic = new() { { "module", "file_img_list" }, { "fid", fid }, { "file_type", file_type }, { "order", order }, { "slide_type", slide_type }, { "pagelimit", pagelimit } };
        // The shared pair is added when share_fid is nonzero.
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 型号列表 - 歌词列表
    /// </summary>
    public static async Task<string> Get_lyric_by_music_fileAsync(int fid, int share_fid, int from_uid)
    {
        // fid is always sent.
        Dictionary<string, object> dic = new() { { "module", "get_lyric_by_music_file" }, { "fid", fid } };
        // share_fid and from_uid are added when share_fid is nonzero.
        if (share_fid != 0)
        {
            dic.Add("share_fid", share_fid);
            dic.Add("from_uid", from_uid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 文件打开后相关
    /// </summary>
    public static async Task<string> File_openAsync(int fid)
    {
        // fid alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_open" }, { "fid", fid } });
    }

    /// <summary>
    /// 字幕列表 - 字幕点赞
    /// </summary>
    public static async Task<string> File_subtitle_supportAsync(int fid, int owner_uid, int subtitle_id, int support)
    {
        // All four fields are always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "file_subtitle_support" }, { "fid", fid }, { "owner_uid", owner_uid }, { "subtitle_id", subtitle_id }, { "support", support } });
    }
    #endregion

    #region 首页接口
    /// <summary>
    /// 热门,系列,影院,专题
    /// </summary>
    public static async Task<string> Movie_homeAsync(string type, int page, int pagelimit)
    {
        // type, page and pagelimit are required.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/home" }, { "type", type }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 首页 热门播放列表
    /// </summary>
    public static async Task<string> Movie_home_playlistAsync(string type, int page, int pagelimit)
    {
        // Same field set as Movie_homeAsync.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/home_playlist" }, { "type", type }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 专题电影
    /// </summary>
    public static async Task<string> Movie_festival_detailAsync(int festival_id, int page, int pagelimit)
    {
        // festival_id is required.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/festival_detail" }, { "festival_id", festival_id }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 获取院线影片
    /// </summary>
    public static async Task<string> Movie_streaming_detailAsync(int streaming_id, int page, int pagelimit)
    {
        // streaming_id is required.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/streaming_detail" }, { "streaming_id", streaming_id }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 首页 - 体育，游戏，相关 - 电影列表（包含片花，预告， 花絮）
    /// </summary>
    public static async Task<string> Home_dir_file_list_v2Async(int fid, int page, int pagelimit)
    {
        Dictionary<string, object> dic = new() { { "module", "home_dir_file_list_v2" }, { "fid", fid }, { "page", page }, { "pagelimit", pagelimit } };
        // fid -1 and -2 also send image_sort_by_create_time = 1; any other fid, including 0, sends
        // only fid and paging.
        if (fid is -2 or -1)
        { 
            dic.Add("image_sort_by_create_time", 1);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 影片详情
    /// </summary>
    public static async Task<string> Imdb_imdb_info_v2Async(string imdb_id, string lang)
    {
        // imdb_id and lang are always sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "imdb/imdb_info_v2" }, { "imdb_id", imdb_id }, { "lang", lang } });
    }

    /// <summary>
    /// 电影主题 - 目录形式列表
    /// </summary>
    public static async Task<string> Movie_dir_listAsync(string type, int fid, int page, int pagelimit)
    {
        // type and fid are sent with paging.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/movie_dir_list" }, { "type", type }, { "fid", fid }, { "page", page }, { "pagelimit", pagelimit } });
    }
    #endregion

    #region 忽略
    /// <summary>
    /// 加入忽略
    /// </summary>
    public static async Task<string> Ignore_list_addAsync(string type, int fid, int from_uid = 0, int share_fid = 0)
    {
        // type and fid are always sent.
        Dictionary<string, object> dic = new() { { "module", "ignore_list/add" }, { "type", type }, { "fid", fid } };
        // from_uid and share_fid are tested separately with > 0, so either can be sent alone.
        if (from_uid > 0)
        {
            dic.Add("from_uid", from_uid);
        }
        if (share_fid > 0)
        {
            dic.Add("share_fid", share_fid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 取消忽略
    /// </summary>
    public static async Task<string> Ignore_list_deleteAsync(string type, int fid, int from_uid = 0, int share_fid = 0)
    {
        // Removal uses the same optional-key rules as Ignore_list_addAsync.
        Dictionary<string, object> dic = new() { { "module", "ignore_list/delete" }, { "type", type }, { "fid", fid } };
        if (from_uid > 0)
        {
            dic.Add("from_uid", from_uid);
        }
        if (share_fid > 0)
        {
            dic.Add("share_fid", share_fid);
        }
        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 已忽略列表
    /// </summary>
    public static async Task<string> Ignore_list_file_listAsync(string type, int page, int pagelimit)
    {
        // type selects which ignored list is returned.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "ignore_list/file_list" }, { "type", type }, { "page", page }, { "pagelimit", pagelimit } });
    }
    #endregion

    #region 电影主题
    /// <summary>
    /// 电影主题 - 收藏电影
    /// </summary>
    public static async Task<string> Movie_movie_collectAsync(string imdb_id)
    {
        // imdb_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/movie_collect" }, { "imdb_id", imdb_id } });
    }

    /// <summary>
    /// 电影主题 - 取消收藏
    /// </summary>
    public static async Task<string> Movie_movie_collect_deleteAsync(IEnumerable<string> imdb_ids)
    {
        // imdb_ids is turned into a JSON string with Newtonsoft before sending. The server
        // receives text such as ["a","b"] under one key rather than an array field, unlike the
        // int[] fids sent elsewhere.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/movie_collect_delete" }, { "imdb_ids", JsonConvert.SerializeObject(imdb_ids) } });
    }

    /// <summary>
    /// 电影主题 - 我的收藏
    /// </summary>
    public static async Task<string> Movie_movie_collect_listAsync(int page, int pagelimit)
    {
        // The module is movie_collect_list_v2.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/movie_collect_list_v2" }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 电影主题 - 我的收藏 - 排序
    /// </summary>
    public static async Task<string> Movie_movie_collect_sortAsync(IEnumerable<object> sort)
    {
        // sort is serialized to a JSON string in the same way as the imdb_ids lists.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/movie_collect_sort" }, { "sort", JsonConvert.SerializeObject(sort) } });
    }

    /// <summary>
    /// 电影主题 - 上传封面
    /// </summary>
    public static async Task<string> Movie_movie_collect_upload_coverAsync(string? coverFilePath = null, int? width = null, int? height = null, int? cover_fid = null)
    {
        // width, height and cover_fid are set by indexer only when they have values.
        Dictionary<string, object> dic = new() { { "module", "movie/movie_collect_upload_cover" } };
        if (width.HasValue)
        {
            dic["width"] = width.Value;
        }

        if (height.HasValue)
        {
            dic["height"] = height.Value;
        }

        if (cover_fid.HasValue)
        {
            dic["cover_fid"] = cover_fid.Value;
        }

        // coverFilePath is passed even when it is null.
        return await IFHandle.ApiCertificateRequestAsync(dic, filePath: coverFilePath, name: "playlist_cover", mediaType: "image/jpeg");
    }

    /// <summary>
    /// 电影主题 - 删除最近播放记录
    /// </summary>
    public static async Task<string> Movie_recent_play_deleteAsync(string imdb_id)
    {
        // imdb_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/recent_play_delete" }, { "imdb_id", imdb_id } });
    }

    /// <summary>
    /// 电影主题 - 清除最近播放影片
    /// </summary>
    public static async Task<string> Movie_watch_again_deleteAsync(string imdb_id)
    {
        // imdb_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/watch_again_delete" }, { "imdb_id", imdb_id } });
    }

    /// <summary>
    /// 国家地区列表
    /// </summary>
    public static async Task<string> Imdb_country_listAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "imdb/country_list" } });
    }

    /// <summary>
    /// 电影主题 - 影视分类列表
    /// </summary>
    public static async Task<string> Imdb_cat_listAsync()
    {
        // Only the module name is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "imdb/cat_list" } });
    }

    /// <summary>
    /// 影视片库搜索
    /// </summary>
    public static async Task<string> Movie_searchAsync(string title, int type, int page, int pagelimit, string year = "", string country = "", string genre = "", string content_rating = "", string sort = "title asc")
    {
        // Every filter is always sent, blanks included, with sort defaulting to title asc.
        Dictionary<string, object> dic = new() {
            { "module", "movie_search" },
            { "title", title },
            { "type", type },
            { "page", page },
            { "pagelimit", pagelimit },
            { "year", year },
            { "country", country },
            { "genre", genre },
            { "content_rating", content_rating },
            { "sort", sort }
        };

        return await IFHandle.ApiCertificateRequestAsync(dic);
    }

    /// <summary>
    /// 电影主题 - 我的播单
    /// </summary>
    public static async Task<string> Movie_playlist_listAsync(int page, int pagelimit)
    {
        // page and pagelimit come from the caller.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/playlist_list" }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 电影主题 - 我的收藏的播单
    /// </summary>
    public static async Task<string> Movie_playlist_collect_listAsync(int page, int pagelimit)
    {
        // page and pagelimit come from the caller.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/playlist_collect_list" }, { "page", page }, { "pagelimit", pagelimit } });
    }

    /// <summary>
    /// 电影主题 - 播单详情
    /// </summary>
    public static async Task<string> Movie_playlist_detailAsync(int playlist_id, int page, int pagelimit, string sort, string sort_by)
    {
        // sort and sort_by are both required.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/playlist_detail" }, { "playlist_id", playlist_id }, { "page", page }, { "pagelimit", pagelimit }, { "sort", sort }, { "sort_by", sort_by } });
    }

    /// <summary>
    /// 电影主题 - 收藏播单
    /// </summary>
    public static async Task<string> Movie_playlist_collectAsync(int playlist_id)
    {
        // playlist_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/playlist_collect" }, { "playlist_id", playlist_id } });
    }

    /// <summary>
    /// 电影主题 - 取消收藏播单
    /// </summary>
    public static async Task<string> Movie_playlist_collect_deleteAsync(IEnumerable<int> playlist_ids)
    {
        // The ids are serialized to a JSON string before sending.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/playlist_collect_delete" }, { "playlist_ids", JsonConvert.SerializeObject(playlist_ids) } });
    }

    /// <summary>
    /// 电影主题 - 播单删除
    /// </summary>
    public static async Task<string> Movie_playlist_deleteAsync(int playlist_id)
    {
        // playlist_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/playlist_delete" }, { "playlist_id", playlist_id } });
    }

    /// <summary>
    /// 电影主题 - 播单编辑
    /// </summary>
    public static async Task<string> Movie_playlist_editAsync(int playlist_id, string name, string desc, IEnumerable<string> imdb_ids)
    {
        // imdb_ids is serialized to JSON text.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/playlist_edit" }, { "playlist_id", playlist_id }, { "name", name }, { "desc", desc }, { "imdb_ids", JsonConvert.SerializeObject(imdb_ids) } });
    }

    /// <summary>
    /// 电影主题 - 播单添加影片
    /// </summary>
    public static async Task<string> Movie_playlist_add_movieAsync(int playlist_id, string imdb_id)
    {
        // One imdb_id is added per call.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie/playlist_add_movie" }, { "playlist_id", playlist_id }, { "imdb_id", imdb_id } });
    }

    /// <summary>
    /// 电影主题 - 新建播单
    /// </summary>
    public static async Task<string> Movie_playlist_createAsync(string name, string desc, IEnumerable<string> imdb_ids, string? coverFilePath = null, int? width = null, int? height = null, int? cover_fid = null)
    {
        // imdb_ids is serialized to JSON text, and the cover keys are set below only when they
        // have values.
        Dictionary<string, object> dic = new() { { "module", "movie/playlist_create" }, { "name", name }, { "desc", desc }, { "imdb_ids", JsonConvert.SerializeObject(imdb_ids) } };
        if (width.HasValue)
        {
            dic["width"] = width.Value;
        }
        if (height.HasValue)
        {
            dic["height"] = height.Value;
        }
        if (cover_fid.HasValue)
        {
            dic["cover_fid"] = cover_fid.Value;
        }

        // coverFilePath is passed to IFHandle even when it is null.
        return await IFHandle.ApiCertificateRequestAsync(dic, filePath: coverFilePath, name: "playlist_cover", mediaType: "image/jpeg");
    }

    /// <summary>
    /// 电影主题 - 上传封面
    /// </summary>
    public static async Task<string> Movie_playlist_upload_coverAsync(int playlist_id, string? coverFilePath = null, int? width = null, int? height = null, int? cover_fid = null)
    {
        // playlist_id is always sent; the cover keys follow only when they have values.
        Dictionary<string, object> dic = new() { { "module", "movie/playlist_upload_cover" }, { "playlist_id", playlist_id } };
        if (width.HasValue)
        {
            dic["width"] = width.Value;
        }

        if (height.HasValue)
        {
            dic["height"] = height.Value;
        }

        if (cover_fid.HasValue)
        {
            dic["cover_fid"] = cover_fid.Value;
        }

        // The upload uses the field playlist_cover as image/jpeg.
        return await IFHandle.ApiCertificateRequestAsync(dic, filePath: coverFilePath, name: "playlist_cover", mediaType: "image/jpeg");
    }

    /// <summary>
    /// 电影主题 - Youtube影片
    /// </summary>
    public static async Task<string> Youtube_downloadAsync(string vid)
    {
        // oss is fixed at 1.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "youtube_download" }, { "vid", vid }, { "oss", 1 } });
    }

    /// <summary>
    /// 电影主题 - 查询影片是否存在于主题,影单,收藏
    /// </summary>
    public static async Task<string> Movie_queryAsync(string imdb_id)
    {
        // imdb_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie_query" }, { "imdb_id", imdb_id } });
    }

    /// <summary>
    /// 电影主题 - 收藏影片
    /// </summary>
    public static async Task<string> Movie_addAsync(string imdb_id, int type)
    {
        // type is an int forwarded unchanged.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie_add" }, { "imdb_id", imdb_id }, { "type", type } });
    }

    /// <summary>
    /// 电影主题 - 取消收藏影片
    /// </summary>
    public static async Task<string> Movie_deleteAsync(string imdb_id)
    {
        // imdb_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie_delete" }, { "imdb_id", imdb_id } });
    }

    /// <summary>
    /// 电影主题 - 影片分享
    /// </summary>
    public static async Task<string> Movie_shareAsync(string imdb_id)
    {
        // imdb_id alone is sent.
        return await IFHandle.ApiCertificateRequestAsync(new Dictionary<string, object> { { "module", "movie_share" }, { "imdb_id", imdb_id } });
    }
    #endregion
}
