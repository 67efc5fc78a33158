namespace ObroLio.Resources.Interface;

/// <summary>
/// Reply codes of the main API, as read from CodeMsgModel.code.
/// </summary>
public static class CodeMsg
{
   /// <summary>
   /// The API reports success with code 1.
   /// </summary>
   public const int Success = 1;
}
