namespace ObroLio.Resources.Helper;

/// <summary>详情页进入时的加载方式。</summary>
internal enum TheaterDetailLoadMode
{
    FullLoad,
    SilentRefresh
}

/// <summary>详情页导航进入时决定整页加载还是静默刷新（纯逻辑，可单测）。</summary>
internal static class TheaterDetailNavigationRules
{
    public static TheaterDetailLoadMode ResolveLoadMode(string loadedImdbId, string imdbId, bool hasMedia, bool hasError)
    {
        // Only a return to the title already shown, loaded without an error, refreshes silently;
        // the id match ignores case as the actor list does.
        return hasMedia && !hasError
               && !string.IsNullOrWhiteSpace(loadedImdbId)
               && string.Equals(loadedImdbId, imdbId, StringComparison.OrdinalIgnoreCase)
            ? TheaterDetailLoadMode.SilentRefresh
            : TheaterDetailLoadMode.FullLoad;
    }
}
