using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ObroLio.Resources.Helper;
using ObroLio.Resources.Interface;
using ObroLio.Resources.Models;

namespace ObroLio.Tests;

public class TransferTests
{
    /// <summary>
    /// Serves fixed paths from 127.0.0.1 on a free port; a handler returns (status, body), and
    /// every request is counted by path.
    /// </summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly Dictionary<string, Func<Task<(int Status, byte[] Body)>>> Routes = new();
        public readonly Dictionary<string, int> Hits = new();
        public string Root { get; }

        public Server()
        {
            // Binding port 0 lets the system pick a free port; HttpListener needs a concrete port
            // in its prefix, so the probe is stopped and the port reused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                // Dispose closes the listener, which ends this loop.
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Each request runs on its own task so a slow route does not hold up the
                    // others.
                    _ = Task.Run(async () =>
                    {
                        var path = context.Request.Url!.AbsolutePath.TrimStart('/');
                        // Handlers run at the same time, so the Dictionary is locked. Hits are
                        // counted before the lookup, so 404 paths are counted too.
                        lock (Hits) Hits[path] = Hits.GetValueOrDefault(path) + 1;
                        // Unknown paths answer 404 with no body.
                        var (status, body) = Routes.TryGetValue(path, out var route) ? await route() : (404, Array.Empty<byte>());
                        context.Response.StatusCode = status;
                        // Write errors are ignored, e.g. when a paused or stopped download has
                        // already dropped the connection.
                        try { await context.Response.OutputStream.WriteAsync(body); context.Response.Close(); } catch { }
                    });
                }
            });
        }

        public void Serve(string path, string text) => Serve(path, Encoding.UTF8.GetBytes(text));
        /// <summary>
        /// Serving a path again replaces its route; the expiry test uses this to swap a 403 for
        /// real bytes.
        /// </summary>
        public void Serve(string path, byte[] body) => Routes[path] = () => Task.FromResult((200, body));
        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Each segment gets a different seed, so comparing concatenated files also checks segment
    /// order.
    /// </summary>
    private static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

    /// <summary>
    /// Every target sits in its own new temp folder, so progress saved for one file never reaches
    /// another test.
    /// </summary>
    private static string TempTarget() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "movie.mp4");

    /// <summary>
    /// Runs one download and waits for its Completed event.
    /// </summary>
    private static async Task<(HLSDownloadResult Result, HLSDownloadCompletedEventArgs Completed, List<HLSDownloadProgressEventArgs> Progress)> RunAsync(
        HLSDownloadService service, string url, string target, List<string>? priority = null, Action<HLSDownloadService>? onFirstProgress = null)
    {
        var progress = new List<HLSDownloadProgressEventArgs>();
        HLSDownloadCompletedEventArgs? completed = null;
        // onFirstProgress fires once, after the first progress report; tests use it to pause or
        // stop after one segment.
        service.ProgressChanged += (_, e) => { progress.Add(e); if (progress.Count == 1) onFirstProgress?.Invoke(service); };
        service.Completed += (_, e) => completed = e;
        // The timeout makes a hung download fail the test instead of blocking the run.
        var result = await service.StartDownloadAsync(url, target, null, priority).WaitAsync(TimeSpan.FromSeconds(30));
        // Completed is expected to have been raised by the time StartDownloadAsync returns.
        return (result, completed!, progress);
    }

    [Fact]
    public async Task HlsDownload_FollowsMasterToVariantAndAudioRendition()
    {
        using var server = new Server();
        // The French audio totals 700 + 600 = 1300 bytes.
        byte[] init = Bytes(100, 1), v1 = Bytes(3000, 2), v2 = Bytes(2500, 3), a1 = Bytes(700, 4), a2 = Bytes(600, 5);
        // English is the default rendition, but the priority list "fr" picks the "fr-FR" one.
        server.Serve("master.m3u8", "#EXTM3U\n" +
            "#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"aud\",LANGUAGE=\"en\",NAME=\"English\",DEFAULT=YES,URI=\"audio/en.m3u8\"\n" +
            "#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"aud\",LANGUAGE=\"fr-FR\",NAME=\"French\",URI=\"audio/fr.m3u8\"\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=800000,AUDIO=\"aud\"\nvideo/720.m3u8\n");
        // The EXT-X-MAP init is resolved against the variant playlist, so it is fetched as
        // video/init.mp4 and written before the segments.
        server.Serve("video/720.m3u8", "#EXTM3U\n#EXT-X-MAP:URI=\"init.mp4\"\n#EXTINF:4,\nseg1.m4s\n#EXTINF:4,\nseg2.m4s\n#EXT-X-ENDLIST\n");
        server.Serve("video/init.mp4", init);
        server.Serve("video/seg1.m4s", v1);
        server.Serve("video/seg2.m4s", v2);
        server.Serve("audio/fr.m3u8", "#EXTM3U\n#EXTINF:4,\nfr1.aac\n#EXTINF:4,\nfr2.aac\n");
        server.Serve("audio/fr1.aac", a1);
        server.Serve("audio/fr2.aac", a2);
        var target = TempTarget();

        var (result, completed, progress) = await RunAsync(new HLSDownloadService(), server.Root + "master.m3u8", target, new List<string> { "fr" });

        Assert.True(completed.Success);
        Assert.Equal(init.Concat(v1).Concat(v2), File.ReadAllBytes(target));
        // The audio is saved next to the video under the full language tag, as movie.fr-FR.aac.
        Assert.Equal(a1.Concat(a2), File.ReadAllBytes(Path.ChangeExtension(target, ".fr-FR.aac")));
        Assert.Equal("fr-FR", result.AudioLanguage);
        Assert.Equal(1300, result.AudioSizeBytes);
        Assert.Equal(100, progress.Last().ProgressPercentage);
        // Total bytes: 100 + 3000 + 2500 + 1300 = 6900.
        Assert.Equal(init.Length + v1.Length + v2.Length + 1300, progress.Last().TotalBytes);
        // The audio size is unknown at the first report and known by the last.
        Assert.Null(progress.First().KnownAudioBytes);
        Assert.Equal(1300, progress.Last().KnownAudioBytes);
        // The rendition not chosen is never fetched.
        Assert.False(server.Hits.ContainsKey("audio/en.m3u8"));
        // A finished download leaves no saved progress behind.
        Assert.False(HLSDownloadService.TryReadPersistedProgress(target, out _, out _));
    }

    [Fact]
    public async Task HlsDownload_ExpiredLinkReportedAndNextRunResumes()
    {
        using var server = new Server();
        byte[] s1 = Bytes(1000, 1), s2 = Bytes(1200, 2), s3 = Bytes(900, 3);
        server.Serve("v.m3u8", "#EXTM3U\n#EXTINF:4,\ns1.ts\n#EXTINF:4,\ns2.ts\n#EXTINF:4,\ns3.ts\n");
        server.Serve("s1.ts", s1);
        // A 403 on a segment marks the link expired.
        server.Routes["s2.ts"] = () => Task.FromResult((403, Array.Empty<byte>()));
        server.Serve("s3.ts", s3);
        // A 410 on the playlist marks the link expired too.
        server.Routes["gone.m3u8"] = () => Task.FromResult((410, Array.Empty<byte>()));
        var target = TempTarget();

        var expiredService = new HLSDownloadService();
        var (_, expired, _) = await RunAsync(expiredService, server.Root + "v.m3u8", target);
        Assert.False(expired.Success);
        Assert.True(expired.IsLinkExpired);
        Assert.False(expired.IsCancelledByUser);
        // The model stops the expired service before restarting; the ended run keeps its progress.
        expiredService.Stop();
        // One of three segments was done: 33.333 % and s1's 1000 bytes.
        Assert.True(HLSDownloadService.TryReadPersistedProgress(target, out var percent, out var bytes));
        Assert.Equal(100 / 3.0, percent, 3);
        Assert.Equal(s1.Length, bytes);

        // A refreshed link serves the segment again: a new service continues after s1.
        server.Serve("s2.ts", s2);
        var (_, resumed, _) = await RunAsync(new HLSDownloadService(), server.Root + "v.m3u8", target);
        Assert.True(resumed.Success);
        Assert.Equal(s1.Concat(s2).Concat(s3), File.ReadAllBytes(target));
        // s1 was fetched once over both runs, so the resume does not download it again.
        Assert.Equal(1, server.Hits["s1.ts"]);

        var (_, playlistGone, _) = await RunAsync(new HLSDownloadService(), server.Root + "gone.m3u8", TempTarget());
        Assert.True(playlistGone.IsLinkExpired);

        // A 404 is a failure but not an expired link.
        var (_, missing, _) = await RunAsync(new HLSDownloadService(), server.Root + "missing.m3u8", TempTarget());
        Assert.False(missing.Success);
        Assert.False(missing.IsLinkExpired);
    }

    [Fact]
    public async Task HlsDownload_PauseKeepsProgress_StopDropsIt()
    {
        using var server = new Server();
        server.Serve("v.m3u8", "#EXTM3U\n#EXTINF:4,\ns1.ts\n#EXTINF:4,\ns2.ts\n");
        server.Serve("s1.ts", Bytes(500, 1));
        server.Serve("s2.ts", Bytes(500, 2));
        string pausedTarget = TempTarget(), stoppedTarget = TempTarget();

        // Pausing after the first of two 500-byte segments saves 50 % and 500 bytes.
        var (_, paused, _) = await RunAsync(new HLSDownloadService(), server.Root + "v.m3u8", pausedTarget, onFirstProgress: s => s.Pause());
        Assert.False(paused.Success);
        Assert.True(paused.IsCancelledByUser);
        Assert.True(HLSDownloadService.TryReadPersistedProgress(pausedTarget, out var percent, out var bytes));
        Assert.Equal((50, 500), (percent, bytes));

        // Stopping ends the download and saves no progress.
        var (_, stopped, _) = await RunAsync(new HLSDownloadService(), server.Root + "v.m3u8", stoppedTarget, onFirstProgress: s => s.Stop());
        Assert.True(stopped.IsCancelledByUser);
        Assert.False(HLSDownloadService.TryReadPersistedProgress(stoppedTarget, out _, out _));
        // Both runs share this server, so neither the paused nor the stopped run asked for s2.
        Assert.False(server.Hits.ContainsKey("s2.ts"));
    }

    [Fact]
    public async Task HlsDownload_SavesTheVariantOfTheAskedQuality()
    {
        using var server = new Server();
        byte[] low = Bytes(800, 1), high = Bytes(2000, 2);
        server.Serve("master.m3u8", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360\n360.m3u8\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=5000000,RESOLUTION=1920x1080\n1080.m3u8\n");
        server.Serve("360.m3u8", "#EXTM3U\n#EXTINF:4,\n360.ts\n");
        server.Serve("1080.m3u8", "#EXTM3U\n#EXTINF:4,\n1080.ts\n");
        server.Serve("360.ts", low);
        server.Serve("1080.ts", high);
        string target = TempTarget(), lowTarget = TempTarget();

        // The quality in the master URL's query picks the 1920x1080 variant, and the other
        // variant's segment is never requested.
        var (_, completed, _) = await RunAsync(new HLSDownloadService(), server.Root + "master.m3u8?quality=1080p", target);
        Assert.True(completed.Success);
        Assert.Equal(high, File.ReadAllBytes(target));
        Assert.False(server.Hits.ContainsKey("360.ts"));

        await RunAsync(new HLSDownloadService(), server.Root + "master.m3u8?quality=360p", lowTarget);
        Assert.Equal(low, File.ReadAllBytes(lowTarget));
    }

    [Fact]
    public void UploadHashes_FollowMd5AndSampledRules()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var data = Bytes(25000, 9);
        var file = new FileInfo(Path.Combine(dir, "a.bin"));
        File.WriteAllBytes(file.FullName, data);
        // Lower-case hex, the form the hash methods are compared against.
        string Md5(byte[] b) => Convert.ToHexString(MD5.HashData(b)).ToLowerInvariant();

        Assert.Equal(Md5(data), JsonEncryption.ComputeHashFile(file));
        var md5Info = new HashInfoModel { hash_type = "md5" };
        // Chunk 1 of size 10000 covers bytes 10000 to 20000.
        Assert.Equal(Md5(data[10000..20000]), JsonEncryption.ComputeHashChunk(file, md5Info, 10000, 1));
        // The last chunk is short: bytes 20000 to 25000.
        Assert.Equal(Md5(data[20000..]), JsonEncryption.ComputeHashChunk(file, md5Info, 10000, 2));

        // oss2: 4 KB samples at +4 KB, two thirds, one third and end - 8 KB of the chunk, joined
        // with "_" and the chunk length.
        var chunk = data[..15000];
        // For a 15000-byte chunk the samples are 4096..8192, 10000..14096, 5000..9096 and
        // 6808..10904.
        var sampled = Md5(chunk[4096..8192]) + Md5(chunk[10000..14096]) + Md5(chunk[5000..9096]) + Md5(chunk[^8192..^4096]);
        Assert.Equal(Md5(Encoding.UTF8.GetBytes(sampled + "_15000")), JsonEncryption.ComputeHashChunk(file, new HashInfoModel { hash_type = "oss2" }, 15000, 0));

        var empty = new FileInfo(Path.Combine(dir, "empty.bin"));
        File.WriteAllBytes(empty.FullName, Array.Empty<byte>());
        var blank = Md5(Array.Empty<byte>());
        // An empty file still takes the sampled form: four hashes of nothing joined with "_0".
        Assert.Equal(Md5(Encoding.UTF8.GetBytes(blank + blank + blank + blank + "_0")), JsonEncryption.ComputeHashFile(empty));
        // A missing file gives an empty string instead of throwing.
        Assert.Equal(string.Empty, JsonEncryption.ComputeHashFile(new FileInfo(Path.Combine(dir, "missing.bin"))));
    }

    [Fact]
    public void QualityMatcher_PairsOriginalsAndStreamsApart()
    {
        // Labels compare without case, a trailing "+" or spaces.
        Assert.True(DownloadQualityMatcher.QualityLabelsEquivalent("1080P+ ", "1080p"));
        // Blank labels never count as equal.
        Assert.False(DownloadQualityMatcher.QualityLabelsEquivalent(" ", " "));

        var org = new QualityItemModel { quality = "ORG", org = 1, download_url = "https://h/o.mp4" };
        var p720 = new QualityItemModel { quality = "720P", m3u8_url = "https://h/720.m3u8" };
        var p1080 = new QualityItemModel { quality = "1080P", m3u8_url = "https://h/1080.m3u8", file_name = "a.mkv" };
        var list = new List<QualityItemModel> { org, p720, p1080 };

        // An original never pairs with a stream, even with the same address.
        Assert.False(DownloadQualityMatcher.Matches(org, new QualityItemModel { quality = "1080P", download_url = org.download_url }));
        // final_org marks an original too, and "Org" matches "ORG".
        Assert.Same(org, DownloadQualityMatcher.FindMatchingListItem(list, new QualityItemModel { quality = "Org", final_org = 1 }));
        // Same playlist, or same tier and label after a refresh changed the address.
        Assert.Same(p1080, DownloadQualityMatcher.FindMatchingListItem(list, new QualityItemModel { quality = "1080P", m3u8_url = "https://h/1080.m3u8", file_name = "b.mkv" }));
        // "720p+" still matches "720P" when the address has changed.
        Assert.Same(p720, DownloadQualityMatcher.FindMatchingListItem(list, new QualityItemModel { quality = "720p+", m3u8_url = "https://new/720.m3u8" }));
        // Another file's rendition of the same tier is vetoed by its name.
        Assert.Null(DownloadQualityMatcher.FindMatchingListItem(list, new QualityItemModel { quality = "1080P", m3u8_url = "https://new/1080.m3u8", file_name = "b.mkv" }));
        // A label that no item has matches nothing.
        Assert.Null(DownloadQualityMatcher.FindMatchingListItem(list, new QualityItemModel { quality = "Auto" }));

        // Only the matching item is selected; the rest are cleared.
        DownloadQualityMatcher.ApplySelection(list, new QualityItemModel { quality = "720P" });
        Assert.Equal(new[] { false, true, false }, list.Select(x => x.IsSelected));
        // With no match every item is cleared.
        DownloadQualityMatcher.ApplySelection(list, new QualityItemModel { quality = "4K" });
        Assert.DoesNotContain(list, x => x.IsSelected);
    }

    [Fact]
    public void HlsDownloadHelper_OriginalIsNeverAStream()
    {
        var org = new QualityItemModel { quality = "ORG", download_url = "https://h/o.m3u8", m3u8_url = "https://h/o.m3u8" };
        // An original is never HLS, even when it carries a playlist address.
        Assert.False(HlsDownloadHelper.IsHlsQualityItem(org));
        Assert.Null(HlsDownloadHelper.ResolveM3u8Url(org));
        Assert.Equal(string.Empty, HlsDownloadHelper.CloneSelectedQuality(org, "a.mkv").m3u8_url);

        // ".M3U8" is recognized without regard to case and past the query string, and the clone
        // copies download_url into m3u8_url.
        var stream = HlsDownloadHelper.CloneSelectedQuality(new QualityItemModel { quality = "720P", download_url = "https://h/720.M3U8?sig=1" }, "a.mkv");
        Assert.True(HlsDownloadHelper.IsHlsQualityItem(stream));
        Assert.Equal("https://h/720.M3U8?sig=1", stream.m3u8_url);
        Assert.Equal("a.mkv", stream.file_name);
        Assert.False(HlsDownloadHelper.IsHlsQualityItem(new QualityItemModel { quality = "720P", download_url = "https://h/720.mp4" }));

        // The playback list: items without a link are dropped; originals lose their playlist.
        var choices = HlsDownloadHelper.BuildChoicesFromPlaybackList(new QualityLstModel
        {
            IsHls = true,
            list = new List<QualityItemModel>
            {
                new() { quality = "ORG", download_url = "https://h/o.mp4", m3u8_url = "https://h/o.m3u8" },
                new() { quality = "1080P", download_url = "https://h/1080" },
                new() { quality = "480P" }
            }
        }, "a.mkv");
        Assert.Equal(new[] { "ORG", "1080P" }, choices.Select(x => x.quality));
        // The original gets org 1 and an empty m3u8_url, and its former playlist address becomes
        // download_url.
        Assert.Equal((1, string.Empty, "https://h/o.m3u8"), (choices[0].org, choices[0].m3u8_url, choices[0].download_url));
        // In an HLS list a stream's download_url becomes its playlist even without an .m3u8
        // ending.
        Assert.Equal("https://h/1080", choices[1].m3u8_url);
    }

    [Fact]
    public void ShareLink_ParsedFromServiceAnswers()
    {
        var created = IFHandle.Analyze<ShareLinkModel>("{\"code\":1,\"msg\":\"success\",\"data\":{\"link\":\"https://s/abc\",\"password\":\"1234\",\"type\":0,\"expire\":7}}", out var code);
        Assert.Equal(1, code.code);
        Assert.Equal(("https://s/abc", 7), (created!.link, created.expire));
        Assert.True(created.has_password);
        Assert.False(new ShareLinkModel { type = 1, password = "1234" }.has_password);

        var query = "{\"code\":1,\"msg\":\"ok\",\"data\":{\"share\":{\"share_key\":\"k\",\"password\":\"\",\"type\":0},\"user\":{\"email\":\"a@b.com\"}}}";
        // The third argument names the key under data to read from.
        Assert.Equal("k", IFHandle.Analyze<ShareLinkModel>(query, out _, "share")!.share_key);
        Assert.False(IFHandle.Analyze<ShareLinkModel>(query, out _, "share")!.has_password);
        Assert.Equal("a@b.com", IFHandle.Analyze<UserInfoModel>(query, out _, "user")!.email);

        Assert.Null(IFHandle.Analyze<ShareLinkModel>("{\"code\":-1,\"msg\":\"share expired\",\"data\":null}", out var failure, "share"));
        Assert.Equal("share expired", failure.msg);
        // A reply that is not JSON gives null and code -1.
        Assert.Null(IFHandle.Analyze<ShareLinkModel>("<html>bad gateway</html>", out var garbage));
        Assert.Equal(-1, garbage.code);
    }

    [Fact]
    public async Task ShareInvite_PickedSuggestionReplacesOnlyTheTypedEntry()
    {
        // The null second dependency is not reached by this command.
        var invite = new ObroLio.Resources.UserControls.Dialog.Share.ViewModels.ShareInviteViewModel(new Prism.Events.EventAggregator(), null!)
            { EmailAddress = "bob@x.com,bo" };
        // Only the typed fragment "bo" after the last comma is replaced, and a comma is added
        // after the picked address.
        invite.EmailAddressSearchWriteCommand.Execute(new UserInfoModel { email = "bob2@x.com" });
        // The command waits 500 ms before it writes, and clears the suggestions last.
        for (var i = 0; i < 100 && invite.UserSearch is null; i++)
            await Task.Delay(50);
        Assert.Equal("bob@x.com,bob2@x.com,", invite.EmailAddress);
    }

    [Fact]
    public void OfflineSubtitles_LanguageIsTheNameAfterTheVideos()
    {
        Assert.Equal("en", DownloadSubtitleHelper.GetOfflineSubtitleLang("Movie.mp4", "Movie.en.srt"));
        // The helper's own saves add the subtitle id: "video.lang.sid.ext".
        Assert.Equal("fr", DownloadSubtitleHelper.GetOfflineSubtitleLang("Movie.mp4", "Movie.fr.7.srt"));
    }
}
