using ObroLio.Resources.Helper;

namespace ObroLio.Tests;

public class PlayerRulesTests
{
    [Fact]
    public void NextEpisode_FollowsLoadedListThenEpisodeImdb()
    {
        // Unknown position: only an episode IMDb id enables "next".
        Assert.True(PlayerNextPlaybackRules.HasNextEpisode(-1, 0, false, false, "tt1"));
        // A blank IMDb id does not count, whatever the flags.
        Assert.False(PlayerNextPlaybackRules.HasNextEpisode(-1, 0, true, false, " "));
        // A loaded item after this one decides by its playability alone.
        Assert.False(PlayerNextPlaybackRules.HasNextEpisode(0, 3, false, false, "tt1"));
        Assert.True(PlayerNextPlaybackRules.HasNextEpisode(1, 3, true, true, null!));
        // At the last loaded item, more may load only through episode navigation.
        Assert.True(PlayerNextPlaybackRules.HasNextEpisode(2, 3, false, false, "tt1"));
        // With both flags set, the IMDb id no longer enables "next" at the last item.
        Assert.False(PlayerNextPlaybackRules.HasNextEpisode(2, 3, true, true, "tt1"));
        Assert.False(PlayerNextPlaybackRules.HasNextSiblingFile(2, 3));
    }

    [Fact]
    public void Translate_SingleFlightAndSourceResolution()
    {
        // The translate gate is static and shared, so it is reset first; a gate left open by
        // another test would make the first TryBeginTranslate fail.
        SubtitleTranslateRules.ResetTranslateSession();
        Assert.True(SubtitleTranslateRules.TryBeginTranslate());
        Assert.False(SubtitleTranslateRules.TryBeginTranslate());
        SubtitleTranslateRules.EndTranslate();
        Assert.True(SubtitleTranslateRules.TryBeginTranslate());
        // Closed again so that later tests start with the gate free.
        SubtitleTranslateRules.EndTranslate();

        // A translated subtitle is translated again from its original.
        Assert.Equal(7, SubtitleTranslateRules.ResolveSourceSid(3, 7, true));
        // With no original (-1) the source is 0, not the current sid 3.
        Assert.Equal(0, SubtitleTranslateRules.ResolveSourceSid(3, -1, true));
        Assert.Equal("ja", SubtitleTranslateRules.ResolveSourceLang("en", "ja", true));
        // Codes are compared without case, so "en" and "EN" count as the same language.
        Assert.False(SubtitleTranslateRules.ShouldAutoTranslateOnOpen("en", "EN"));
        Assert.False(SubtitleTranslateRules.ShouldAutoTranslateOnOpen("Offline", "fr"));
        Assert.False(SubtitleTranslateRules.ShouldAutoTranslateOnOpen("en", "fr", sid: 0));
        Assert.True(SubtitleTranslateRules.ShouldAutoTranslateOnOpen("en", "fr"));
        // The message is trimmed first; "Translate Faild" is replaced by the fallback, while any
        // other text is kept.
        Assert.Equal("fallback", SubtitleTranslateRules.ResolveErrorMessage(" Translate Faild ", "fallback"));
        Assert.Equal("quota", SubtitleTranslateRules.ResolveErrorMessage(" quota ", "fallback"));
    }

    [Fact]
    public void OpenSubtitleLanguages_SidebarPutsCurrentThenLastPick()
    {
        var sidebar = OpenSubtitleLanguageRules.BuildSidebarLanguages("pt-PT", new KeyValuePair<string, string>("Korean", "ko"));
        Assert.Equal("pt-PT", sidebar[0].Value);
        Assert.Equal("ko", sidebar[1].Value);
        // Putting the two picks in front does not lengthen the list beyond CommonLanguages.
        Assert.Equal(OpenSubtitleLanguageRules.CommonLanguages.Count, sidebar.Count);

        // "ID" and "in" count as the same code, and names match without case.
        Assert.True(OpenSubtitleLanguageRules.CodesEqual("ID", "in"));
        Assert.True(OpenSubtitleLanguageRules.ItemMatchesLanguage(null, "french", "French", "fr"));
        Assert.Equal("in", OpenSubtitleLanguageRules.ResolveCodeFromLanguageName("Indonesian", null));
        // "More" is no language, so it falls back to "en".
        Assert.Equal("en", OpenSubtitleLanguageRules.ResolveCodeFromLanguageName("More", null));
        Assert.Equal("sv", OpenSubtitleLanguageRules.ResolveCodeFromLanguageName("Swedish", [new("Swedish", "sv")]));
        Assert.Equal(1, OpenSubtitleLanguageRules.ResolveInsertIndexBeforeMore(["English", "More", "French"]));
        // Without a "More" entry the insert index is the list's end.
        Assert.Equal(2, OpenSubtitleLanguageRules.ResolveInsertIndexBeforeMore(["English", "French"]));
    }
}
