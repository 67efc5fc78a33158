using ObroLio.Resources.Helper;
using ObroLio.Resources.Models;
using ObroLio.Resources.UserControls.Theater.Services;

namespace ObroLio.Tests;

public class TheaterTests
{
    private static string Ok(string data) => $$"""{"code":1,"msg":"ok","data":{{data}}}""";

    [Fact]
    public void HomeSections_TypedByServerTypeWithRecentRowAsContinueCards()
    {
        var json = Ok("""
            {"list":[
              {"type":"recent","title":"Continue","total":3,"list":[{"imdb_id":"tt1","type":2,"title":"Show","movie_progress":{"season":2,"episode":5,"seconds":30,"runtime":60}}]},
              {"type":"genre_list","title":"Genres","list":[{"name":"Action","img":"http://x/a.jpg"}]},
              {"type":"festival","title":"Festivals","list":[{"id":7,"name":"Cannes","img":"","desc":"d"}]},
              {"type":"top_movies","title":"Top","list":[{"imdb_id":"tt2","type":1,"title":"Film","year":2020,"rating":"7.5"}]},
              "skipped"]}
            """);

        Assert.True(TheaterSectionParser.TryParseResponse(json, out _, out var sections));
        Assert.Equal([TheaterSectionType.Recent, TheaterSectionType.Genre, TheaterSectionType.Festival, TheaterSectionType.General],
            sections.Select(s => s.SectionType));
        var recent = sections[0].Items.Single();
        Assert.Equal((TheaterCardLayout.RecentPlay, "S02E05", 0.5), (recent.CardLayout, recent.Subtitle, recent.Progress));
        Assert.Equal(TheaterDisplayItemKind.Genre, sections[1].Items.Single().Kind);
        var compilation = sections[2].Items.Single();
        Assert.Equal((TheaterDisplayItemKind.Compilation, TheaterCardLayout.Compilation, TheaterSectionType.Festival),
            (compilation.Kind, compilation.CardLayout, compilation.SourceSectionType));
        var general = sections[3].Items.Single();
        Assert.Equal((TheaterCardLayout.CoverOnly, "2020", "7.5"), (general.CardLayout, general.Subtitle, general.RatingText));
    }

    [Fact]
    public void SectionParser_ErrorPaths()
    {
        Assert.False(TheaterSectionParser.TryParseResponse("<html>", out var code, out var sections));
        Assert.Equal((-1, "<html>"), (code.code, code.msg));
        Assert.Empty(sections);
        Assert.False(TheaterSectionParser.TryParseResponse("""{"code":0,"msg":"denied"}""", out code, out _));
        Assert.Equal("denied", code.msg);
        Assert.True(TheaterSectionParser.TryParseResponse("""{"code":1,"data":null}""", out _, out sections));
        Assert.Empty(sections);
        // A media list that is not made of objects fails with the mapping error in msg.
        Assert.False(TheaterSectionParser.TryParseSectionMediaListResponse(Ok("""{"list":["x"]}"""), TheaterSectionType.General, false, out code, out _));
        Assert.False(string.IsNullOrEmpty(code.msg));
        Assert.True(TheaterSectionParser.TryParseSectionMediaListResponse(Ok("42"), TheaterSectionType.General, false, out _, out var items));
        Assert.Empty(items);
    }

    [Fact]
    public void MediaList_GridForGeneralAndSearch_RecentCardsForHistory()
    {
        var media = """{"list":[{"type":"recent","list":[{"imdb_id":"tt1","type":1,"title":"A","runtime":90}]}]}""";

        Assert.True(TheaterSectionParser.TryParseSectionMediaListResponse(Ok(media), TheaterSectionType.General, true, out _, out var grid));
        Assert.Equal((TheaterCardLayout.CoverOnly, 159d, 235d), (grid[0].CardLayout, grid[0].ItemWidth, grid[0].ImageHeight));
        Assert.True(TheaterSectionParser.TryParseSectionMediaListResponse(Ok(media), TheaterSectionType.WatchAgain, false, out _, out var history));
        Assert.Equal((TheaterCardLayout.RecentPlay, 200d, 112d, TheaterSectionType.WatchAgain),
            (history[0].CardLayout, history[0].ItemWidth, history[0].ImageHeight, history[0].SourceSectionType));
        Assert.True(TheaterSectionParser.TryParseSectionMediaListResponse(Ok("""[{"name":"Drama"}]"""), TheaterSectionType.Genre, false, out _, out var genres));
        Assert.Equal((TheaterDisplayItemKind.Genre, TheaterCardLayout.Genre), (genres[0].Kind, genres[0].CardLayout));

        // An offline card keeps the row it sits in but is always drawn as a cover, with the
        // duration built on the spot.
        var offline = TheaterDisplayItemBuilder.ApplySectionLayout(
            new TheaterDisplayItemModel { IsOfflineSectionItem = true, Media = new TheaterMediaModel { type = 1, runtime = 90 } },
            new TheaterSectionModel { type = "recent" });
        Assert.Equal((TheaterCardLayout.CoverOnly, 138d, TheaterSectionType.Recent, true), (offline.CardLayout, offline.ItemWidth, offline.SourceSectionType, offline.ShowDurationOverlay));
    }

    [Fact]
    public void MediaDetail_ReadsLooselyTypedInfoWithRelatedAndTrailers()
    {
        var info = Newtonsoft.Json.Linq.JToken.Parse("""
            {"imdb_id":"tt9","type":"1","title":"Film","desc":"short","is_collect":true,"season_list":[1,2],
             "lang_list":[{"lang":"en","title":"English"}],
             "recommend_list":[{"imdb_id":"tt8","title":"Other"},{"title":"no id"}],
             "trailer_url_arr":[{"url":"https://youtu.be/abc"}]}
            """);

        var media = TheaterMediaDetailParser.ParseImdbInfoToken(info)!;
        Assert.Equal(("tt9", 1, "short", 1, -1), (media.imdb_id, media.type, media.desc, media.is_collect, media.season));
        Assert.Equal([1, 2], media.season_list);
        Assert.Equal("tt8", media.recommend_list.Single().imdb_id);
        Assert.Equal("https://youtu.be/abc", media.trailer_url_arr.Single().url);
        Assert.Null(TheaterMediaDetailParser.ParseImdbInfoToken(new Newtonsoft.Json.Linq.JArray()));
        Assert.Null(TheaterMediaDetailParser.ParseImdbInfoToken(Newtonsoft.Json.Linq.JToken.Parse("""{"year":"soon"}""")));
    }

    [Fact]
    public void Actors_ParseWithFallbacksAndFilters()
    {
        Assert.True(TheaterMediaDetailParser.TryParseActorList(Ok("""{"actor_list":[{"actor_id":1,"name":"A"},{"actor_id":2,"name":""}]}"""), out _, out var actors));
        Assert.Equal("A", actors.Single().name);
        Assert.True(TheaterMediaDetailParser.TryParseActorList(Ok("{}"), out _, out actors));
        Assert.Empty(actors);

        Assert.True(TheaterMediaDetailParser.TryParseActorDetail(Ok("""{"actor":{"id":3,"name":"B","job":"Director","movie_list":[{"imdb_id":"tt1","type":1},{"imdb_id":""}]}}"""), out _, out var actor));
        Assert.Equal((3, "Director", 1), (actor!.actor_id, actor.role, actor.movie_list.Count));
        Assert.False(TheaterMediaDetailParser.TryParseActorDetail(Ok("""{"actor":[]}"""), out _, out _));
        // A success reply whose data is not an object fails instead of throwing.
        Assert.False(TheaterMediaDetailParser.TryParseActorList(Ok("[]"), out _, out _));
        Assert.False(TheaterMediaDetailParser.TryParseActorDetail(Ok("[]"), out _, out _));
        Assert.False(TheaterMediaDetailParser.TryParseEpisodeList(Ok("[]"), out _, out _));
        Assert.False(TheaterMediaFilterService.TryParseCountries(Ok("[]"), out _, out _));
        Assert.False(TheaterMediaDetailParser.TryParseActorList("""{"code":-2,"msg":"expired"}""", out var code, out _));
        Assert.Equal("expired", code.msg);
    }

    [Fact]
    public void MovieLists_ListCreateAndDetail()
    {
        Assert.True(TheaterMovieListParser.TryParseListResponse(Ok("""{"total":12,"list":[{"id":4,"name":"Mine"},{"id":0,"name":"dropped"}]}"""), out _, out var lists, out var total));
        Assert.Equal((12, "Mine"), (total, lists.Single().name));
        Assert.True(TheaterMovieListParser.TryParseListResponse(Ok("""{"total":"12","list":[]}"""), out _, out _, out total));
        Assert.Equal(0, total);
        Assert.False(TheaterMovieListParser.TryParseListResponse("", out var code, out _, out _));
        Assert.Equal(-1, code.code);

        Assert.True(TheaterMovieListParser.TryParseCreateResponse(Ok("""{"playlist_id":"42"}"""), out _, out var id));
        Assert.Equal(42, id);

        Assert.True(TheaterMovieListParser.TryParseDetailResponse(
            Ok("""{"playlist":{"id":4,"name":"Mine","username":"u","imdb_list":[{"imdb_id":"tt1","type":2,"title":"Show"},{"title":"no id"}]}}"""),
            out _, out var playlist, out var items));
        Assert.Equal(("Mine", "u"), (playlist!.name, playlist.username));
        Assert.Equal("Show", items.Single().Title);
        Assert.True(TheaterMovieListParser.TryParseDetailResponse(Ok("{}"), out _, out playlist, out items));
        Assert.Null(playlist);
        Assert.Empty(items);
    }

    [Fact]
    public void Favorites_ItemsCountAndCover()
    {
        var json = Ok("""{"count":"3","cover":"http://x/c.jpg","list":[{"imdb_id":"tt1","type":1,"title":"A"}]}""");
        Assert.True(TheaterFavoriteParser.TryParseCollectListResponse(json, out _, out var items, out var count, out var cover));
        Assert.Equal(("A", 3, "http://x/c.jpg"), (items.Single().Title, count, cover));
        Assert.True(TheaterFavoriteParser.TryParseCollectMeta(Ok("""{"count":2.5}"""), out _, out count, out cover));
        Assert.Equal((0, ""), (count, cover));
        Assert.False(TheaterFavoriteParser.TryParseCollectMeta("""{"code":0}""", out _, out _, out _));
    }

    [Fact]
    public void SeasonStore_NormalizesSeasonAndYearChips()
    {
        Assert.True(TheaterSeasonSelectionStore.IsYearValue(-1));
        Assert.True(TheaterSeasonSelectionStore.IsYearValue(2001));
        Assert.False(TheaterSeasonSelectionStore.IsYearValue(3));
        Assert.Equal([1, 2, 3], TheaterSeasonSelectionStore.NormalizeSeasonList([3, 0, 1, -1, 3, 2]));
        Assert.Equal([1999, 2020, -1], TheaterSeasonSelectionStore.NormalizeYearList([-1, 2020, 5, 1999, 2020]));
        Assert.Empty(TheaterSeasonSelectionStore.NormalizeSeasonList(null!));
        // An episode listed under a year chip keeps its own season; the year stands in only
        // without one.
        Assert.Equal((2, 2019), (new TheaterEpisodeDisplayModel(new Episode_listItem { season = 2 }, 2019).Season,
            new TheaterEpisodeDisplayModel(new Episode_listItem(), 2019).Season));
    }

    [Fact]
    public void Layouts_BoundFilesFillRows_DownloadedFilesKeepWidth()
    {
        Assert.Equal(3, TheaterMacBoundFileLayout.CalculateColumnCount(940));
        Assert.Equal(300, TheaterMacBoundFileLayout.CalculateItemWidth(940), 6);
        Assert.Equal((1, 250d), (TheaterMacBoundFileLayout.CalculateColumnCount(250), TheaterMacBoundFileLayout.CalculateItemWidth(250)));

        // Two 300 cards in a 900 panel, as the wrap panel's own comment counts (616 wide).
        Assert.Equal((2, 300d), (TheaterDownloadedFilesLayout.CalculateColumnCount(900), TheaterDownloadedFilesLayout.CalculateItemWidth(900)));
        Assert.Equal(200, TheaterDownloadedFilesLayout.CalculateItemWidth(200));
    }

    [Fact]
    public void Trailer_ExtractsYoutubeId()
    {
        Assert.Equal("abc", TheaterTrailerPlaybackHelper.ExtractYoutubeVideoId("https://www.youtube.com/watch?v=abc&t=10"));
        Assert.Equal("xyz", TheaterTrailerPlaybackHelper.ExtractYoutubeVideoId("https://youtu.be/xyz"));
        Assert.Null(TheaterTrailerPlaybackHelper.ExtractYoutubeVideoId("https://www.youtube.com/watch?v=&x=1"));
        Assert.Null(TheaterTrailerPlaybackHelper.ExtractYoutubeVideoId("https://vimeo.com/1"));
        Assert.Null(TheaterTrailerPlaybackHelper.ExtractYoutubeVideoId(" "));
    }

    [Fact]
    public void DetailNavigation_SameTitleRefreshesSilently()
    {
        Assert.Equal(TheaterDetailLoadMode.SilentRefresh, TheaterDetailNavigationRules.ResolveLoadMode("tt1", "TT1", true, false));
        Assert.Equal(TheaterDetailLoadMode.FullLoad, TheaterDetailNavigationRules.ResolveLoadMode("tt1", "tt2", true, false));
        Assert.Equal(TheaterDetailLoadMode.FullLoad, TheaterDetailNavigationRules.ResolveLoadMode("tt1", "tt1", true, true));
        Assert.Equal(TheaterDetailLoadMode.FullLoad, TheaterDetailNavigationRules.ResolveLoadMode("", "", true, false));
    }
}
