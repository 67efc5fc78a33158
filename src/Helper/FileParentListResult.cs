/*
 * Init-only result of a sharefolder/parent_list request. It holds Success with an Error for a
 * failed call, the current, parent, shared and subscribed entries when present, and the parent
 * chain, which starts as an empty list.
 */
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;
using System.Collections.Generic;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// 调 sharefolder/parent_list 的结构化结果。
    /// </summary>
    public sealed class FileParentListResult
    {
        public bool Success { get; init; }
        public CodeMsgModel? Error { get; init; }
        public FileInfoModel? CurrentFile { get; init; }
        public FileInfoModel? ParentFile { get; init; }
        public FileInfoModel? SharedFile { get; init; }
        public FileInfoModel? SubscribeFile { get; init; }
        public List<FileInfoModel> ParentList { get; init; } = new();
    }
}
