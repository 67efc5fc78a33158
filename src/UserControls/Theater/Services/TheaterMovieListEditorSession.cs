using ObroLio.Resources.Models;
using System.Collections.Generic;

namespace ObroLio.Resources.UserControls.Theater.Services
{
    /// <summary>
    /// 临时保存影单编辑页尚未提交到服务器的内容。
    /// Filter/ListCover/ListMediaPicker 只修改这里的草稿，Editor 页面在保存或退出时负责决定是否提交。
    /// </summary>
    internal sealed class TheaterMovieListEditorDraft
    {
        /// <summary>
        /// 是否存在一次尚未确认丢弃的影单编辑会话。
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// 当前会话对应的原始影单；新建影单时为空。
        /// </summary>
        public TheaterMovieListModel? MovieList { get; set; }

        /// <summary>
        /// 编辑页和媒体选择页共享的影单名称草稿。
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 编辑页和媒体选择页共享的影单备注草稿。
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 编辑页和海报选择页共享的封面草稿。
        /// </summary>
        public TheaterMovieListCoverSelection Cover { get; set; } = new TheaterMovieListCoverSelection();

        /// <summary>
        /// 标记封面是否有草稿改动。
        /// </summary>
        public bool CoverChanged { get; set; }

        /// <summary>
        /// 编辑页和媒体选择页共享的片单草稿。
        /// </summary>
        public List<TheaterDisplayItemModel> Items { get; set; } = new List<TheaterDisplayItemModel>();
    }

    /// <summary>
    /// 影单编辑全流程的进程内共享状态。
    /// </summary>
    internal static class TheaterMovieListEditorSession
    {
        /// <summary>
        /// 当前编辑会话使用的数据草稿。
        /// </summary>
        public static TheaterMovieListEditorDraft Draft { get; } = new TheaterMovieListEditorDraft();

        /// <summary>
        /// 当前可接收海报选择结果的编辑页。
        /// </summary>
        public static ViewModels.TheaterMovieListEditorViewModel? ActiveEditor { get; set; }

        /// <summary>
        /// 清空当前编辑会话。
        /// 在打开编辑页开始新的编辑草稿前调用。
        /// </summary>
        public static void Clear()
        {
            // Every field is reset in place and Draft itself is never replaced, so holders of the
            // Draft reference see the cleared state. Items is cleared rather than reassigned for
            // the same reason.
            Draft.IsActive = false;
            Draft.MovieList = null;
            Draft.Name = string.Empty;
            Draft.Description = string.Empty;
            // Cover gets a new instance because the old one may still be referenced by a page
            // showing the previous selection.
            Draft.Cover = new TheaterMovieListCoverSelection();
            Draft.CoverChanged = false;
            Draft.Items.Clear();
            // Dropping ActiveEditor means a cover choice made after clearing has no editor to
            // deliver it to until a new editor registers itself.
            ActiveEditor = null;
        }
    }//class TheaterMovieListEditorSession
}//namespace ObroLio.Resources.UserControls.Theater.Services
