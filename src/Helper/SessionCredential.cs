namespace ObroLio.Resources.Helper;

/// <summary>播放凭证（SessionKey 与 SkVer）。</summary>
public readonly record struct SessionCredential(string SessionKey, string SkVer);
