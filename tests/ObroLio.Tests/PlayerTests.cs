using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;

namespace ObroLio.Tests;

/// <summary>
/// The players themselves (VLC, mpv, FFmpeg windows and view models) need WPF, App and the native
/// engines; these tests cover the rules, parsers and matchers the player jobs rest on.
/// </summary>
public class PlayerTests
{
    // ---- A/E: opening a player window, reusing it, switching engine ----

    [Fact]
    public void WindowOpen_ReusesFirstVisibleSameTypeAndClosesOtherPlayers()
    {
        // The first entry is not a player type, so it is never reused or closed. The FFmpeg entry
        // has its second flag false, so it lands in neither the reuse nor the close list.
        var windows = new List<PlayerWindowCandidate>
        {
            new("FebMainWindow", true, true),
            new(PlayerWindowOpenRules.Mpv, true, true),
            new(PlayerWindowOpenRules.Vlc, true, true),
            new(PlayerWindowOpenRules.Vlc, true, false),
            new(PlayerWindowOpenRules.FFmpeg, false, true),
        };

        // The first matching VLC entry (index 2) is reused. The mpv player (1) and the later VLC
        // copy (3) close, and entries 0 and 4 stay out.
        var reuse = PlayerWindowOpenRules.Decide(PlayerWindowOpenRules.Vlc, windows);
        Assert.Equal(PlayerWindowOpenKind.ReuseExisting, reuse.Kind);
        Assert.Equal(2, reuse.ReuseIndex);
        Assert.Equal(new[] { 1, 3 }, reuse.CloseIndexes);

        // Switching engine: no visible window of the new type, so every visible player closes.
        var switchTo = PlayerWindowOpenRules.Decide(PlayerWindowOpenRules.FFmpeg, windows);
        // With no usable FFmpeg window, a new one opens and ReuseIndex is -1.
        Assert.Equal(PlayerWindowOpenKind.OpenNew, switchTo.Kind);
        Assert.Equal(-1, switchTo.ReuseIndex);
        Assert.Equal(new[] { 1, 2, 3 }, switchTo.CloseIndexes);

        // An empty window list gives nothing to close.
        Assert.Empty(PlayerWindowOpenRules.Decide(PlayerWindowOpenRules.Vlc, []).CloseIndexes);
        Assert.False(PlayerWindowOpenRules.IsPlayerWindowType("playervlcwindow"));
        // A player view is created only when the host has no content yet.
        Assert.False(PlayerWindowOpenRules.ShouldCreatePlayerView(hasExistingContent: true));
    }

    [Fact]
    public void Buffering_VlcNeedsVoutAndFullCacheMpvNeedsVoAndNoCachePause()
    {
        // A null first flag publishes buffering=true even with the cache at 100.
        Assert.True(PlayerVlcBufferingRules.ShouldPublishBufferingState(null, false, 100, out var buffering));
        Assert.True(buffering);
        // Only with both flags true and the cache at exactly 100 is buffering=false published.
        Assert.True(PlayerVlcBufferingRules.ShouldPublishBufferingState(true, true, 100, out buffering));
        Assert.False(buffering);
        // At 99.9 the computed state stays buffering, but the call returns false, so nothing is
        // published.
        Assert.False(PlayerVlcBufferingRules.ShouldPublishBufferingState(true, true, 99.9f, out buffering));
        Assert.True(buffering);

        // mpv buffering clears only when the first flag is true and the second is false.
        Assert.True(PlayerMpvBufferingRules.CanClear(true, false));
        Assert.False(PlayerMpvBufferingRules.CanClear(true, true));
        Assert.False(PlayerMpvBufferingRules.CanClear(false, false));

        // A NaN cache value publishes nothing.
        Assert.False(PlayerLocalPlaybackRules.ShouldPublishBufferingState(false, float.NaN, out buffering));
        Assert.False(buffering);
        Assert.True(PlayerLocalPlaybackRules.ShouldUseFilesystemPath(@"D:\Videos\a.mkv"));
        Assert.False(PlayerLocalPlaybackRules.ShouldUseFilesystemPath("HTTPS://host/a.m3u8"));
        Assert.False(PlayerLocalPlaybackRules.ShouldUseFilesystemPath("file:///c:/a.mp4"));
        Assert.False(PlayerLocalPlaybackRules.ShouldUseFilesystemPath(" "));
    }

    [Fact]
    public void PlaybackEnd_StaleGenerationsAndClosingWindowsAreIgnored()
    {
        // An in-flight play aborts when its generation (3) is behind the current one (4), or when
        // the window is closing.
        Assert.True(PlayerPlaybackEndRules.ShouldAbortInFlightPlay(3, 4, windowClosing: false));
        Assert.True(PlayerPlaybackEndRules.ShouldAbortInFlightPlay(4, 4, windowClosing: true));
        Assert.False(PlayerPlaybackEndRules.ShouldAbortInFlightPlay(4, 4, windowClosing: false));
        // End-reached events from an older generation are dropped.
        Assert.True(PlayerPlaybackEndRules.ShouldIgnoreEndReached(1, 2));
        Assert.False(PlayerPlaybackEndRules.ShouldResetEndedStateForNewPlay(true, windowClosing: true));
        // End-reached is refused until the playback session is ready.
        Assert.False(PlayerPlaybackEndRules.ShouldAcceptEndReached(playbackSessionReady: false));
    }

    // ---- B: mpv native loading and logging ----

    [Fact]
    public void MpvLoad_FindsVulkanBesideLibmpv()
    {
        var dll = Path.Combine("app", "libmpv", "libmpv-2.dll");
        // vulkan-1.dll is looked for in the folder that holds libmpv.
        Assert.Equal(Path.Combine("app", "libmpv", "vulkan-1.dll"), MpvNativeLoadRules.ResolveBundledVulkanPath(dll));
        // With no directory part, or a blank path, only the bare file name comes back.
        Assert.Equal("vulkan-1.dll", MpvNativeLoadRules.ResolveBundledVulkanPath("libmpv-2.dll"));
        Assert.Equal("vulkan-1.dll", MpvNativeLoadRules.ResolveBundledVulkanPath(" "));
    }

    [Fact]
    public void MpvLog_HidesQueriesAndLocalPathsAndKeepsWarningsOnly()
    {
        // The query is cut so tokens never reach the log.
        Assert.Equal("https://host/v/master.m3u8", MpvPlayerLogRules.DescribePlayTarget("https://host/v/master.m3u8?token=secret"));
        Assert.Equal("http://host/a.mp4", MpvPlayerLogRules.DescribePlayTarget("http://host/a.mp4"));
        Assert.Equal("<empty>", MpvPlayerLogRules.DescribePlayTarget(null));
        // Local files are logged by name and extension only, so no folder names leak.
        var local = MpvPlayerLogRules.DescribePlayTarget(Path.Combine("secret", "Film.mkv"));
        Assert.StartsWith("local name=Film.mkv ext=.mkv", local);
        Assert.DoesNotContain("secret", local);

        // Code 126 is named. Other codes print as raw numbers.
        Assert.Equal("ERROR_MOD_NOT_FOUND (missing dependency, often vulkan-1.dll)", MpvPlayerLogRules.DescribeWin32LoadError(126));
        Assert.Equal("win32=999", MpvPlayerLogRules.DescribeWin32LoadError(999));
        // Reason 4 is named Error; other reasons print as Unknown with the number.
        Assert.Equal("end-file reason=Error(4) error=-13", MpvPlayerLogRules.DescribeEndFile(4, -13));
        Assert.Equal("end-file reason=Unknown(1) error=0", MpvPlayerLogRules.DescribeEndFile(1, 0));
        // When the file does not exist, the third argument (42) is left out.
        Assert.Equal("dll=x exists=False", MpvPlayerLogRules.DescribeDllCandidate("x", false, 42));

        // Level matching ignores case. A null level is kept, and info is dropped.
        Assert.True(MpvPlayerLogRules.ShouldPersistNativeLog("WARNING"));
        Assert.True(MpvPlayerLogRules.ShouldPersistNativeLog(null));
        Assert.False(MpvPlayerLogRules.ShouldPersistNativeLog("info"));

        // Calls need the first flag false and a nonzero second argument.
        Assert.True(MpvClientApiGuard.CanCall(false, 1));
        Assert.False(MpvClientApiGuard.CanCall(true, 1));
        Assert.False(MpvClientApiGuard.CanCall(false, 0));
    }

    // ---- C: FFmpeg HLS master playlist ----

    [Fact]
    public void HlsMaster_ParsesVariantsAndAudioRenditionsAgainstTheMasterUrl()
    {
        // This master mixes CRLF line ends, an audio rendition without a URI, a subtitle
        // rendition, a variant with bad attributes and a stray URI line with no STREAM-INF above
        // it. The stray line must not become a variant.
        const string master = "#EXTM3U\r\n" +
            "#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"aud\",NAME=\"English, 5.1\",LANGUAGE=\"en\",CHANNELS=\"6\",DEFAULT=YES,URI=\"audio_1/index.m3u8\"\r\n" +
            "#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"aud\",NAME=\"Muxed\"\r\n" +
            "#EXT-X-MEDIA:TYPE=SUBTITLES,GROUP-ID=\"sub\",NAME=\"English\",URI=\"sub.m3u8\"\r\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=5000000,RESOLUTION=1920x1080,CODECS=\"avc1,mp4a\",AUDIO=\"aud\"\r\n" +
            "1080/index.m3u8\r\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=oops,RESOLUTION=wide\r\n" +
            "https://cdn.example/720/index.m3u8\r\n" +
            "stray.m3u8\r\n";

        // Relative URIs resolve against the master's folder. The master's query (?sign=1) is not
        // carried over.
        HlsPlaybackUrlResolver.ParseMaster(master, "https://host/movie/master.m3u8?sign=1", out var variants, out var audios);

        Assert.Equal(2, variants.Count);
        Assert.Equal("https://host/movie/1080/index.m3u8", variants[0].Url);
        Assert.Equal(5000000L, variants[0].Bandwidth);
        Assert.Equal(1080, variants[0].ResolutionHeight);
        Assert.Equal("avc1,mp4a", variants[0].Codecs);
        Assert.Equal("aud", variants[0].AudioGroupId);
        // A malformed bandwidth or resolution falls back to zero; absolute URIs are kept.
        Assert.Equal(0L, variants[1].Bandwidth);
        Assert.Equal(0, variants[1].ResolutionHeight);
        Assert.Equal("https://cdn.example/720/index.m3u8", variants[1].Url);

        // Only AUDIO renditions are kept; one without a URI has a null Uri.
        Assert.Equal(2, audios.Count);
        // A quoted attribute keeps its comma.
        Assert.Equal("English, 5.1", audios[0].Name);
        Assert.Equal("https://host/movie/audio_1/index.m3u8", audios[0].Uri);
        Assert.True(audios[0].Default);
        Assert.Null(audios[1].Uri);

        // A media playlist (EXTINF segments) has no variants or renditions.
        HlsPlaybackUrlResolver.ParseMaster("#EXTM3U\n#EXTINF:4,\nseg0.ts\n", "https://host/a.m3u8", out var none, out var noAudio);
        Assert.Empty(none);
        Assert.Empty(noAudio);
    }

    [Fact]
    public void HlsMaster_PreferredAudioMatchesByUrlThenMapThenName()
    {
        var tracks = new List<HlsPlaybackUrlResolver.MasterAudioTrack>
        {
            new() { Uri = "https://a/audio_10/index.m3u8?t=1", Name = "French" },
            new() { Uri = "https://a/audio_2/index.m3u8", Name = "English" },
            new() { Uri = "", Name = "Muxed" },
        };
        // URLs match on their whole path without the query, so a re-signed address still finds
        // the track, and renditions that share a file name are told apart by their folder.
        Assert.Equal(tracks[1].Uri, HlsPlaybackUrlResolver.FindMasterAudioUri(tracks, new() { Url = "https://a/audio_2/index.m3u8?sig=2" }));
        // The map is a substring test: map 1 also finds "audio_10".
        Assert.Equal(tracks[0].Uri, HlsPlaybackUrlResolver.FindMasterAudioUri(tracks, new() { Map = 1 }));
        // Name matching ignores case.
        Assert.Equal(tracks[1].Uri, HlsPlaybackUrlResolver.FindMasterAudioUri(tracks, new() { Name = "english" }));
        // A track with an empty Uri yields null even when its name matches.
        Assert.Null(HlsPlaybackUrlResolver.FindMasterAudioUri(tracks, new() { Name = "Muxed" }));
        // An empty track list always gives null.
        Assert.Null(HlsPlaybackUrlResolver.FindMasterAudioUri([], new() { Map = 1 }));
    }

    // ---- G: audio track matching against the HLS audio list ----

    [Fact]
    public void HlsAudio_MatchesByNameThenMapThenStructureAndConsumesEntries()
    {
        // The third item has no m3u8_url, so it is left out of the usable list.
        var list = new QualityLstModel
        {
            IsHls = true,
            hls_audio_list =
            [
                new QualityItemModel { name = "AAC 2.0", format = "aac", map = 1, lang = "en", channels = 2, m3u8_url = "https://h/a1.m3u8" },
                new QualityItemModel { name = "E-AC-3 5.1", format = "eac3", map = 2, lang = "en", channel_layout = "5.1", bitrate = "640", m3u8_url = "https://h/a2.m3u8" },
                new QualityItemModel { name = "No url", map = 3 },
            ],
        };

        Assert.Equal(2, HlsAudioTrackMatcher.GetM3u8AudioList(list).Count);
        // Without IsHls the list counts as empty, whatever it holds.
        Assert.Empty(HlsAudioTrackMatcher.GetM3u8AudioList(new QualityLstModel { hls_audio_list = list.hls_audio_list }));

        // The item's name found inside the description is enough to match.
        Assert.Equal(1, HlsAudioTrackMatcher.ResolveM3u8Item(new AudioInfoModel { description = "eng_AAC 2.0" }, list)?.map);
        // The map is compared as text, "2" against 2.
        Assert.Equal(2, HlsAudioTrackMatcher.ResolveM3u8Item(new AudioInfoModel { description = "track", map = "2" }, list)?.map);
        // The structure fallback treats "eng" as "en" and "ec3" as "eac3", and matches the 5.1
        // channel layout.
        Assert.Equal(2, HlsAudioTrackMatcher.ResolveM3u8Item(new AudioInfoModel { lang = "eng", format = "ec3", channel = "5.1" }, list)?.map);
        // No name, map or structure match gives null, and so does a null track.
        Assert.Null(HlsAudioTrackMatcher.ResolveM3u8Item(new AudioInfoModel { lang = "fre" }, list));
        Assert.Null(HlsAudioTrackMatcher.ResolveM3u8Item(null!, list));

        var surround = new AudioInfoModel { description = "E-AC-3 5.1" };
        var stereo = new AudioInfoModel { description = "AAC 2.0" };
        // Matching writes the m3u8 URL, the map and a formatted bitrate ("640" becomes
        // "640.0KB/s") into the track. A channel count of 2 becomes "stereo".
        HlsAudioTrackMatcher.ApplyHlsMetadata([surround, stereo], list);
        Assert.Equal("https://h/a2.m3u8", surround.HlsM3u8Url);
        Assert.Equal("640.0KB/s", surround.bitrate);
        Assert.Equal("2", surround.map);
        Assert.Null(stereo.HlsM3u8Url);
        Assert.Equal("stereo", stereo.channel);
        // Only the surround track prefers the external HLS audio.
        Assert.True(HlsAudioTrackMatcher.ShouldPreferExternalHlsAudio(surround));
        Assert.False(HlsAudioTrackMatcher.ShouldPreferExternalHlsAudio(stereo));
    }

    [Fact]
    public void HlsAudio_DeduplicatesAndReadsTheMapFromTheDescription()
    {
        var tracks = new List<AudioInfoModel>
        {
            new() { codec = 1, lang = "eng", description = "AAC" },
            new() { codec = 1, lang = "english", description = "aac" },
            new() { format = "aac", lang = "eng", description = "AAC" },
            new() { url = 3, map = "7", lang = "fre" },
        };
        // Four tracks come out as three.
        Assert.Equal(3, HlsAudioTrackMatcher.DeduplicateAudioTracks(tracks).Count);
        // The number after AUDIO_ is taken as the map. A description without it gives null.
        Assert.Equal("3", HlsAudioTrackMatcher.ExtractMapFromDescription("track AUDIO_3 aac"));
        Assert.Null(HlsAudioTrackMatcher.ExtractMapFromDescription("aac"));
    }

    // ---- F: quality choice ----

    [Fact]
    public void Quality_PlayableSourceAndVipGate()
    {
        // A local file counts as a source even with no URL. A blank URL with no file does not.
        Assert.True(PlayerHighQualityQuotaRules.HasPlayableSource(null, localFileExists: true));
        Assert.False(PlayerHighQualityQuotaRules.HasPlayableSource(" ", localFileExists: false));
        Assert.True(PlayerHighQualityQuotaRules.ShouldPromptHighSpeedOverflow(false));
        // A VIP-only quality is barred for non-VIP users unless it is an offline download. A false
        // first flag bars it in every case.
        Assert.False(PlayerHighQualityQuotaRules.CanUseQualityForPlayback(true, isVipOnly: true, isVip: false, isOfflineDownload: false));
        Assert.True(PlayerHighQualityQuotaRules.CanUseQualityForPlayback(true, isVipOnly: true, isVip: false, isOfflineDownload: true));
        Assert.False(PlayerHighQualityQuotaRules.CanUseQualityForPlayback(false, isVipOnly: false, isVip: true, isOfflineDownload: true));
    }

    // ---- D/T: controls overlay and tips ----

    [Fact]
    public void Overlay_OpenPanelsKeepControlsAndOpeningTipExpiresAfterFiveSeconds()
    {
        Assert.True(PlayerOverlayVisibilityRules.ShouldAutoHide(false, false));
        // Any blocking widget stops auto-hide.
        Assert.False(PlayerOverlayVisibilityRules.ShouldAutoHide(false, hasBlockingWidget: true));
        // A single open popup, here the episode list, is enough.
        Assert.True(PlayerOverlayVisibilityRules.HasOpenPlayerPopup(false, false, false, false, false, false, false, episodesChecked: true));
        Assert.False(PlayerOverlayVisibilityRules.HasOpenPlayerPopup(false, false, false, false, false, false, false, false));
        // Idle hide is skipped while the player is not visible.
        Assert.False(PlayerOverlayVisibilityRules.ShouldHandleIdleHide(isLoaded: true, isVisible: false));

        var shown = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The tip goes once 5 seconds have passed, and 4.9 is too soon. A MinValue shown time, or
        // a false first flag, never dismisses it.
        Assert.True(PlayerTipLifecycleRules.ShouldDismissOnPlaybackProgress(true, shown, shown.AddSeconds(5)));
        Assert.False(PlayerTipLifecycleRules.ShouldDismissOnPlaybackProgress(true, shown, shown.AddSeconds(4.9)));
        Assert.False(PlayerTipLifecycleRules.ShouldDismissOnPlaybackProgress(true, DateTime.MinValue, shown));
        Assert.False(PlayerTipLifecycleRules.ShouldDismissOnPlaybackProgress(false, shown, shown.AddMinutes(1)));
    }

    // ---- N: episodes ----

    [Fact]
    public void Episodes_ListButtonHighlightAndPopupHeight()
    {
        // Media type 2 shows the list button even with no episodes. Type 1 with an id needs a
        // count above 0.
        Assert.True(PlayerEpisodeContextRules.ShouldShowEpisodeListButton(false, 0, null, null, mediaType: 2));
        Assert.True(PlayerEpisodeContextRules.ShouldShowEpisodeListButton(false, 2, null, "tt5", 1));
        Assert.False(PlayerEpisodeContextRules.ShouldShowEpisodeListButton(false, 0, null, "tt5", 1));
        Assert.True(PlayerEpisodeContextRules.ShouldShowEpisodeListLoading(0));

        // When the file name has no episode tag, season and episode come from the folder in the
        // path (S02E05).
        Assert.True(PlayerEpisodeHighlightRules.TryResolvePlayingSeasonEpisode("Show.mkv", "/tv/Show.S02E05/Show.mkv", out var season, out var episode));
        Assert.Equal((2, 5), (season, episode));
        Assert.True(PlayerEpisodeHighlightRules.TryParseSeasonEpisode("show 1x07", out season, out episode));
        Assert.Equal((1, 7), (season, episode));
        // "2021x264" must not read as a season-by-episode tag.
        Assert.False(PlayerEpisodeHighlightRules.TryParseSeasonEpisode("Movie.2021x264.mkv", out _, out _));
        // Equal second and fourth ids (20) make the same file even when the first ids differ.
        // All-zero ids never match.
        Assert.True(PlayerEpisodeHighlightRules.IsSamePlayingFile(10, 20, 99, 20));
        Assert.False(PlayerEpisodeHighlightRules.IsSamePlayingFile(0, 0, 0, 0));
        // Equal season and episode match across ids. An id equal apart from case matches across
        // season and episode.
        Assert.True(PlayerEpisodeHighlightRules.IsSameEpisode("tt1", 1, 2, "tt2", 1, 2));
        Assert.True(PlayerEpisodeHighlightRules.IsSameEpisode("TT1", 0, 0, "tt1", 1, 2));
        var owner = new object();
        Assert.True(PlayerEpisodeHighlightRules.IsMessageForPlayer(owner, owner));
        // Null owners never match.
        Assert.False(PlayerEpisodeHighlightRules.IsMessageForPlayer(null, null));
        Assert.True(PlayerEpisodeHighlightRules.ShouldIgnoreStalePublishedEpisode(true, 2, 5, 2, 4));

        // Rows are 191 high, clamped to 1..5. Nine rows would be 955, but the result 573 is 27
        // less than the 600 given. Zero rows still give one row (191). A 5000 limit allows 5 rows,
        // 955.
        Assert.Equal(573d, PlayerEpisodePopupHeightRules.ViewportHeight(9, 600));
        Assert.Equal(191d, PlayerEpisodePopupHeightRules.ViewportHeight(0, 10));
        Assert.Equal(5 * 191d, PlayerEpisodePopupHeightRules.ViewportHeight(100, 5000));
    }

    // ---- H/J/M: subtitles ----

    [Fact]
    public void SrtRegular_SplitsCueBlocksWithEitherLineEnding()
    {
        // CRLF and LF blocks may mix in one file.
        var cues = SubtitleOperation.ParseSrtRegular(
            "1\r\n00:00:01,000 --> 00:00:02,500\r\nHello\r\nthere\r\n\r\n2\n00:00:03,000 --> 00:00:04,000\nWorld\n");
        Assert.Equal(2, cues.Count);
        Assert.StartsWith("1\r\n00:00:01,000 --> 00:00:02,500\r\nHello\r\nthere", cues[0]);
        Assert.StartsWith("2\n00:00:03,000", cues[1]);

        // Text without cues, blank text and null all give an empty list.
        Assert.Empty(SubtitleOperation.ParseSrtRegular("no cues here"));
        Assert.Empty(SubtitleOperation.ParseSrtRegular("  "));
        Assert.Empty(SubtitleOperation.ParseSrtRegular(null!));
    }

    [Fact]
    public void SubtitleList_AlignmentOwnerAndReloadRules()
    {
        // Matching ignores case, and the video name is cut at "-". An empty stem, or one without
        // the dots, does not match.
        Assert.True(SubtitleListAlignRules.IsHighlyMatched("the.show.s01e01.srt", "The.Show.S01E01-720p"));
        Assert.False(SubtitleListAlignRules.IsHighlyMatched("the.show.srt", "-720p"));
        Assert.False(SubtitleListAlignRules.IsHighlyMatched("the.show.srt", "TheShow"));
        // An owner uid of 0 falls back to the second value.
        Assert.Equal(7, SubtitleListAlignRules.ResolveSubtitleListOwnerUid(0, 7));
        Assert.Equal(3, SubtitleListAlignRules.ResolveSubtitleListOwnerUid(3, 7));
        // A preferred id that was given but not found does not fall back to the server's choice.
        Assert.False(SubtitleListAlignRules.ShouldFallbackToServerSelection(preferSidSpecified: true, preferSidFound: false));
        // Reload retries while the attempt count is below the limit (1 of 3, but not 3 of 3).
        Assert.True(SubtitleListAlignRules.ShouldRetrySubtitleListReload(false, 1, 3));
        Assert.False(SubtitleListAlignRules.ShouldRetrySubtitleListReload(false, 3, 3));
    }

    [Fact]
    public void SubtitlePreview_UrlReuseAndSingleErrorDialog()
    {
        // When previewing the original, its URL is used, trimmed. A blank translated URL gives
        // null otherwise.
        Assert.Equal("https://o/s.srt", SubtitlePreviewContentRules.ResolvePreviewUrl("https://t/s.srt", " https://o/s.srt ", previewOriginal: true));
        Assert.Null(SubtitlePreviewContentRules.ResolvePreviewUrl(" ", "https://o/s.srt", previewOriginal: false));
        // Reuse needs equal, non-null ids, no original preview and a true last flag.
        Assert.True(SubtitlePreviewContentRules.CanReusePlayingContent(5, 5, false, true));
        Assert.False(SubtitlePreviewContentRules.CanReusePlayingContent(5, 5, previewOriginal: true, true));
        Assert.False(SubtitlePreviewContentRules.CanReusePlayingContent(null, 5, false, true));
        Assert.True(SubtitlePreviewContentRules.IsUsableSrtText("1\n00:00:01,000 --> 00:00:02,000\nx"));
        // An HTML error page is not usable SRT.
        Assert.False(SubtitlePreviewContentRules.IsUsableSrtText("<html>error</html>"));
        Assert.False(SubtitlePreviewContentRules.ShouldReportPreviewFailure(isCanceled: true));

        // The gate is static, so it is reset first. Only one error dialog is held at a time until
        // it is released.
        SubtitlePreviewContentRules.ResetPreviewErrorDialogForTests();
        Assert.True(SubtitlePreviewContentRules.TryAcquirePreviewErrorDialog());
        Assert.False(SubtitlePreviewContentRules.TryAcquirePreviewErrorDialog());
        SubtitlePreviewContentRules.ReleasePreviewErrorDialog();
        Assert.True(SubtitlePreviewContentRules.TryAcquirePreviewErrorDialog());
        SubtitlePreviewContentRules.ReleasePreviewErrorDialog();
    }

    [Fact]
    public void SubtitleAppearance_PickerStartColourAndVisibleText()
    {
        // Six hex digits get an FF alpha. Eight digits are trimmed and keep their alpha, and the #
        // is added.
        Assert.Equal("#FF336699", SubtitleAppearanceRules.ResolveColorPickerInitialHex("#336699", false));
        Assert.Equal("#80112233", SubtitleAppearanceRules.ResolveColorPickerInitialHex(" 80112233 ", true));
        // A transparent background would be invisible in the picker, so it starts half black.
        Assert.Equal(SubtitleAppearanceRules.DefaultVisibleBackground, SubtitleAppearanceRules.ResolveColorPickerInitialHex("#00FFFFFF", true));
        // A transparent foreground is kept.
        Assert.Equal("#00FFFFFF", SubtitleAppearanceRules.ResolveColorPickerInitialHex("#00FFFFFF", false));
        // Text that is not hex falls back to opaque white. A null background gets the default
        // visible colour.
        Assert.Equal("#FFFFFFFF", SubtitleAppearanceRules.ResolveColorPickerInitialHex("red", false));
        Assert.Equal(SubtitleAppearanceRules.DefaultVisibleBackground, SubtitleAppearanceRules.ResolveColorPickerInitialHex(null!, true));

        // \N breaks, a zero-width space and blanks are not visible text.
        Assert.False(SubtitleAppearanceRules.HasVisibleSubtitleText("\\N\u200B "));
        Assert.True(SubtitleAppearanceRules.HasVisibleSubtitleText("\\NHi"));
        // While positioning, the surface shows even with no text.
        Assert.True(SubtitleAppearanceRules.ShouldShowSubtitleSurface("", isPositioning: true));
        Assert.False(SubtitleAppearanceRules.ShouldShowSubtitleSurface(null!, isPositioning: false));
    }
}
