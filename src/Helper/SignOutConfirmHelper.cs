/*
 * Wraps sign-out in a Prism confirmation dialog: the title always goes in as the "value"
 * parameter, a "message" note is added only when the locally stored account list holds more than
 * one valid account, and the given callback runs on Yes.
 */
using Prism.Services.Dialogs;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Langs;
using ObroLio.Resources.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// 退出登录前统一二次确认。
    /// 若电脑上存在多个账号，就在提示中追加多账号说明文案。
    /// </summary>
    public static class SignOutConfirmHelper
    {
        /// <summary>
        /// 在调用 Quit() 或退出登录流程前调用。
        /// </summary>
        public static void ConfirmThen(IDialogService dialog, Action onConfirmed)
        {
            var para = new DialogParameters
            {
                { "value", Lang.SignOutConfirmTitle }
            };
            string? notes = TryGetMultiAccountNotes();
            if (!string.IsNullOrWhiteSpace(notes))
                para.Add("message", notes);

            // onConfirmed runs only on Yes; cancel or close does nothing.
            dialog.ShowDialog(Extensions.PrismManager.AskAboutView, para, (args) =>
            {
                if (args.Result == ButtonResult.Yes)
                {
                    onConfirmed();
                }
            });
        }

        /// <summary>
        /// 读取登录账户列表，存在多个账号时返回提示文案，否则返回 null。
        /// 以 uid_org 识别账号：列表首个账号不是当前账号时返回子账号文案，否则返回主账号文案。
        /// </summary>
        public static string? TryGetMultiAccountNotes()
        {
            var accounts = new List<UserInfoModel>();
            foreach (var text in UserListDatabase.GetTable())
            {
                // Rows that fail to parse or carry a uid_org of zero or less are skipped, so they
                // neither count toward the total nor become the first account.
                var info = IFHandle.Analyze<UserInfoModel>(text, out CodeMsgModel _);
                if (info != null && info.uid_org > 0)
                    accounts.Add(info);
            }

            if (accounts.Count <= 1)
                return null;

            // With no signed-in user the uid is 0, which cannot equal any kept uid_org since those
            // are all positive, so the sub-account note is chosen.
            int currentUid = App.GlobalVariable.UserInfo?.uid_org ?? 0;
            if (accounts[0].uid_org != currentUid)
                return Lang.SignOutSubAccountNotes;
            return Lang.SignOutMainNotes;
        }
    }
}
