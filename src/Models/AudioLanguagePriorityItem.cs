namespace ObroLio.Resources.Models
{
    /// <summary>
    /// 语言优先级项
    /// </summary>
    public class AudioLanguagePriorityItem
    {
        /// <summary>
        /// 显示名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 语言代码
        /// </summary>
        public string Code { get; set; } = string.Empty;
    }
}
