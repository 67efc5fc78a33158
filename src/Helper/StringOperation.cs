/*
 * String extension checks for an email shape and for characters above the ASCII range.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace ObroLio.Resources.Helper
{
    public static class StringOperation
    {
        /// <summary>
        /// 判断当前字符串是否是邮箱
        /// </summary>
        /// <param name="inputData">输入字符串</param>
        /// <returns>是否是邮箱</returns>
        public static bool IsEmail(this string inputData)
        {
            Regex RegEx = new Regex(@"^[\w-]+@[\w-]+\.(com|net|org|edu|mil|tv|biz|info)$");
            return RegEx.Match(inputData).Success;
        }
        /// <summary>
        /// 是否包含中文字符
        /// </summary>
        /// <param name="inputData">输入字符串</param>
        /// <returns>是否包含中文字符</returns>
        public static bool IsChineseCharacter(this string inputData)
        {
            if (inputData == null) return false;
            // Any char above 127 counts, so accented Latin letters and emoji return true as well.
            return inputData.Any(x => x > 127);
        }
    }
}
