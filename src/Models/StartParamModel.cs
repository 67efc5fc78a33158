namespace ObroLio.Resources.Models;

/// <summary>
/// Launch request: a start type and its associated value.
/// </summary>
public class StartParamModel
{
    /// <summary>
    /// 起動タイプ
    /// </summary>
    public string type { get; set; }
    /// <summary>
    /// 起動に紐づく値
    /// </summary>
    public string parameter { get; set; }
}
