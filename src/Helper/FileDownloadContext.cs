using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// 文件下载/离线/字幕操作的公共上下文（选中条目 + share_fid + 来源账号）。
    /// </summary>
    public sealed class FileDownloadContext
    {
        /// <summary>
        /// Defaults to an empty model so the property is never null.
        /// </summary>
        public FileInfoModel File { get; init; } = new();

        /// <summary>分享文件列表项 id（共享空间专用）</summary>
        public int ShareFid { get; init; }

        /// <summary>文件所属账号，0 表示自己</summary>
        public int FromUid { get; init; }

        /// <summary>是否已通过 parent_list 解析</summary>
        public bool ResolvedFromParentList { get; init; }

        /// <summary>父列表请求失败时的服务端错误（可选）</summary>
        public CodeMsgModel? ParentListError { get; init; }
    }
}
