// Stand-in for the TinyPinyin package (PinyinHelper). It holds no pinyin table:
// GetPinyin returns the text's own characters joined by the separator, unchanged.
using System.Linq;

namespace TinyPinyin;

public static class PinyinHelper
{
    // CJK Unified Ideographs and Extension A.
    public static bool IsChinese(char c) => c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF';

    public static string GetPinyin(string text, string separator) => string.Join(separator, text.Select(c => c.ToString()));
}
