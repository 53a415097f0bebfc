/*
 * Runs TorrentEngine against a local engine process whose content comes from a temp folder named
 * by TORRSERVER_CONTENT. Files written under a hash's folder become that torrent's files. The
 * tests cover Prepare's file list, waiting and cancelling, and the settings Start sends. They also
 * cover giving up on an engine that never answers, Warm's head-and-tail reads, range requests on
 * the stream address, the Reserve percentage, and Drop and Stop. EngineFixture keeps one engine
 * for the class and deletes the content folder on Dispose, while two tests build their own
 * TorrentEngine to check failure paths without touching the shared one.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DradeVel.Windows;

namespace DradeVel.Tests;

/// <summary>One engine (the stubs/TorrServer stand-in) for the class, serving a temp content folder.</summary>
public sealed class EngineFixture : IDisposable
{
    internal readonly TorrentEngine Engine = new();
    /// <summary>
    /// A GUID in the name keeps the content of separate runs apart.
    /// </summary>
    internal readonly string Content = Path.Combine(Path.GetTempPath(), "torrserver-content-" + Guid.NewGuid().ToString("N"));

    // The engine process inherits the environment, so this is set before it starts.
    public EngineFixture() => Environment.SetEnvironmentVariable("TORRSERVER_CONTENT", Content);

    /// <summary>Writes random files under the hash's folder and returns their bytes.</summary>
    internal byte[][] Files(string hash, params (string Path, int Length)[] files) => files.Select(file =>
    {
        // Random bytes make each file distinct, so data read back through the stream can be
        // compared byte for byte with what was written.
        var bytes = new byte[file.Length];
        Random.Shared.NextBytes(bytes);
        var path = Path.Combine(Content, hash, file.Path);
        // Paths may contain subfolders, such as Film/Extras, which must exist before the write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return bytes;
    }).ToArray();

    public void Dispose()
    {
        Engine.Dispose();
        if (Directory.Exists(Content)) Directory.Delete(Content, true);
    }
}

public class TorrentEngineTests(EngineFixture fixture) : IClassFixture<EngineFixture>
{
    static readonly HttpClient http = new();
    /// <summary>
    /// A cache of 64 and a preload of 16; the Start test shows how such values reach the engine's
    /// own keys.
    /// </summary>
    static readonly JsonObject settings = new() { ["cache"] = 64, ["preload"] = 16 };
    TorrentEngine Engine => fixture.Engine;

    /// <summary>
    /// A GUID gives 16 bytes, and four zero bytes pad it to the 20 of a btih hash, giving 40
    /// lowercase hex characters.
    /// </summary>
    static string NewHash() => Convert.ToHexStringLower(Guid.NewGuid().ToByteArray().Concat(new byte[4]).ToArray());
    /// <summary>
    /// The magnet carries the hash upper-cased while the tests compare with the lowercase form, as
    /// Prepare's returned hash shows.
    /// </summary>
    static string Magnet(string hash) => "magnet:?xt=urn:btih:" + hash.ToUpperInvariant() + "&dn=Film";
    /// <summary>
    /// Only scheme, host and port of a stream address are kept, giving the engine's base address
    /// for direct calls such as settings and echo.
    /// </summary>
    string Base => new Uri(Engine.Stream("", 0, "")).GetLeftPart(UriPartial.Authority) + "/";

    async Task<string> Prepared(string hash) => Data.Text(await Engine.Prepare(Magnet(hash), settings, _ => { }, default), "hash");

    [Fact]
    public async Task PrepareListsTheFilesOfAMagnet()
    {
        const string hash = "c12fe1c06bba254a9dc9f519b335aa7c1367a88a";
        // The listing numbers the files from 1 with Extras/a b.txt ahead of Film.mkv, the reverse
        // of the order they are written here.
        fixture.Files(hash, ("Film/Film.mkv", 3000), ("Film/Extras/a b.txt", 10));
        var statuses = new List<string>();
        var state = await Engine.Prepare(Magnet(hash), settings, statuses.Add, default);
        Assert.Equal(hash, Data.Text(state, "hash"));
        Assert.Equal(["1 Film/Extras/a b.txt 10", "2 Film/Film.mkv 3000"],
            Data.Rows(state, "file_stats").Select(f => $"{Data.Number(f, "id")} {Data.Text(f, "path")} {Data.Number(f, "length")}"));
        // The files exist before Prepare starts, so it returns without reporting any waiting
        // status.
        Assert.Empty(statuses);
    }

    [Fact]
    public async Task AMagnetWithoutAHashIsRefusedBeforeTheEngineStarts()
    {
        using var engine = new TorrentEngine();
        var error = await Assert.ThrowsAsync<IOException>(() => engine.Prepare("magnet:?xt=urn:btih:1234", settings, _ => { }, default));
        Assert.Contains("magnet", error.Message);
        Assert.False(engine.Running);
    }

    [Fact]
    public async Task PrepareWaitsForTheFileListAndDropsTheTorrentOnCancel()
    {
        // No folder yet: the engine lists no files, as while it waits for peers.
        var waiting = NewHash();
        var statuses = new List<string>();
        // The callback writes the file on the first status, so the next check finds it; a single
        // status shows Prepare stopped reporting once files appeared.
        var state = await Engine.Prepare(Magnet(waiting), settings, message =>
        {
            statuses.Add(message);
            fixture.Files(waiting, ("e01.mkv", 100));
        }, default);
        // The raw status carries the peer count, 0, in the engine's wording; Localized.Notice is
        // what rewrites such strings for display.
        Assert.Equal("Получение списка файлов…  ·  0 подключено", Assert.Single(statuses));
        Assert.Equal("e01.mkv", Data.Text(Data.Rows(state, "file_stats").Single(), "path"));

        var cancelled = NewHash();
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Engine.Prepare(Magnet(cancelled), settings, _ => cancel.Cancel(), cancel.Token));
        await Assert.ThrowsAsync<HttpRequestException>(() => Engine.Stats(cancelled));
    }

    [Fact]
    public async Task StartSetsCacheInBytesAndPreloadAsAClampedShareAndKeepsTheEngineKeys()
    {
        // Each row is cache, preload and the expected PreloadCache percent: 16 of 64 is 25; 20 of
        // 10 would be 200 and is capped at 90; 1 of 128 is under 1 and is raised to 5.
        foreach (var (cache, preload, percent) in new[] { (64, 16, 25), (10, 20, 90), (128, 1, 5) })
        {
            await Engine.Start(new JsonObject { ["cache"] = cache, ["preload"] = preload, ["peers"] = 50 }, default);
            // The settings are read back from the engine itself, so the test sees what the engine
            // keeps, not just what was sent.
            var engineSettings = await (await http.PostAsync(Base + "settings", new StringContent("{\"action\":\"get\"}",
                System.Text.Encoding.UTF8, "application/json"))).Content.ReadFromJsonAsync<JsonObject>();
            // The cache goes over in bytes, e.g. 64 × 1,048,576 = 67,108,864.
            Assert.Equal(cache * 1048576L, Data.Number(engineSettings, "CacheSize"));
            Assert.Equal(percent, Data.Number(engineSettings, "PreloadCache"));
            Assert.Equal(50, Data.Number(engineSettings, "ConnectionsLimit"));
            // The peers value becomes ConnectionsLimit and uploading is turned off.
            Assert.Equal("true", Data.Text(engineSettings, "DisableUpload"));
            // A key the app does not set keeps the engine's own value.
            Assert.Equal(95, Data.Number(engineSettings, "ReaderReadAHead"));
        }
        // The executable shipped beside the tests is copied into the engine folder under
        // Data.Root, and the two files match byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "engine", "TorrServer.exe")),
            File.ReadAllBytes(Path.Combine(Data.Root, "engine", "TorrServer.exe")));
    }

    [Fact]
    public async Task AnEngineThatNeverAnswersIsStoppedWhenStartGivesUp()
    {
        // Kestrel binds the endpoint from the configuration instead of --port, so the echo poll
        // finds nobody while the process keeps running.
        using var engine = new TorrentEngine();
        Environment.SetEnvironmentVariable("Kestrel__Endpoints__Elsewhere__Url", "http://127.0.0.1:0");
        // The test's own engine keeps the shared one running; Start throws an IOException once its
        // polls give up, and Running false shows the process was stopped, not left behind.
        try { await Assert.ThrowsAsync<IOException>(() => engine.Start(settings, default)); }
        finally { Environment.SetEnvironmentVariable("Kestrel__Endpoints__Elsewhere__Url", null); }
        Assert.False(engine.Running);
    }

    [Fact]
    public async Task WarmReadsTheHeadAndTailUpToTheBudget()
    {
        var hash = NewHash();
        // A 600,000-byte file with a budget of 200,000: 100,000 bytes from the head and 100,000
        // from the tail.
        fixture.Files(hash, ("film.mkv", 600_000));
        await Prepared(hash);
        var stream = Engine.Stream(hash, 1, "film.mkv");
        var calls = new List<(long Loaded, long Total)>();
        // A budget under the length: half of it at the end of the file.
        await Engine.Warm(stream, 600_000, 200_000, (loaded, total) => calls.Add((loaded, total)), default);
        Assert.Equal((200_000, 200_000), calls[^1]);
        // Every progress call reports the budget as its total, and loaded grows strictly from call
        // to call.
        Assert.True(calls.All(x => x.Total == 200_000) && calls.Zip(calls.Skip(1)).All(x => x.First.Loaded < x.Second.Loaded));
        var cache = await Engine.Cache(hash);
        var piece = (int)Data.Number(cache, "PiecesLength");
        // The pieces covering bytes 0–99,999 and 500,000–599,999, found by integer division by the
        // piece length, must be exactly the cached set, so nothing in the middle was read.
        var read = Enumerable.Range(0, 99_999 / piece + 1).Concat(Enumerable.Range(500_000 / piece, 599_999 / piece - 500_000 / piece + 1));
        Assert.Equal(read.Select(x => x.ToString()), ((JsonObject)cache!["Pieces"]!).Select(x => x.Key));

        // A budget over the length reads the whole file once.
        calls.Clear();
        await Engine.Warm(stream, 600_000, 1_000_000, (loaded, total) => calls.Add((loaded, total)), default);
        // Here the total is the file length, not the budget.
        Assert.Equal((600_000, 600_000), calls[^1]);

        // A stream for file index 9, which the torrent lacks, fails with a message that names the
        // range (диапазон).
        var refused = await Assert.ThrowsAsync<IOException>(() => Engine.Warm(Engine.Stream(hash, 9, "x.mkv"), 600_000, 1000, (_, _) => { }, default));
        Assert.Contains("диапазон", refused.Message);
        // Claiming 1,200,000 bytes for a 600,000-byte file makes the read end early, reported as
        // not complete (не полностью).
        var shortRead = await Assert.ThrowsAsync<IOException>(() => Engine.Warm(stream, 1_200_000, 2_000_000, (_, _) => { }, default));
        Assert.Contains("не полностью", shortRead.Message);
    }

    [Fact]
    public async Task TheStreamServesARangeAndReserveCountsThePiecesReadFromTheReader()
    {
        var hash = NewHash();
        var bytes = fixture.Files(hash, ("Season 1/E 1.mkv", 300_000))[0];
        await Prepared(hash);
        var stream = Engine.Stream(hash, 1, "Season 1/E 1.mkv");
        // The path holds only the escaped file name, and the hash and index travel in the query.
        Assert.EndsWith($"stream/E%201.mkv?link={hash}&index=1&play", stream);
        var cache = await Engine.Cache(hash);
        // Before any read Reserve has nothing to count and gives —%.
        Assert.Equal("—%", TorrentEngine.Reserve(cache, 1000));

        var piece = (int)Data.Number(cache, "PiecesLength");
        using var request = new HttpRequestMessage(HttpMethod.Get, stream);
        // The range covers exactly three pieces, and the answer must be 206 with those bytes.
        request.Headers.Range = new(0, 3 * piece - 1);
        using var response = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal(bytes[..(3 * piece)], await response.Content.ReadAsByteArrayAsync());
        cache = await Engine.Cache(hash);
        // Three completed pieces against a budget of four give 75%; against a budget of two the
        // share is capped at 100%.
        Assert.Equal("75%", TorrentEngine.Reserve(cache, 4 * piece));
        Assert.Equal("100%", TorrentEngine.Reserve(cache, 2 * piece));
    }

    [Fact]
    public void ReserveCountsContiguousCompletedPiecesFromTheLongestReaderWindow()
    {
        // Pieces of 10 bytes, 0..5 in the file; 3 is missing and 6 lies past the last piece.
        static JsonObject Cache(string readers) => JsonNode.Parse("""{"PiecesLength":10,"PiecesCount":6,"Pieces":{"0":{"Completed":true},"1":{"Completed":true},"2":{"Completed":true},"3":{"Completed":false},"4":{"Completed":true},"5":{"Completed":true},"6":{"Completed":true}},"Readers":[""" + readers + "]}")!.AsObject();
        // The longer window wins; counting stops at the last piece.
        Assert.Equal("20%", TorrentEngine.Reserve(Cache("""{"Reader":0,"End":0},{"Reader":4,"End":9}"""), 100));
        // On a tie the reader furthest into the file wins.
        Assert.Equal("20%", TorrentEngine.Reserve(Cache("""{"Reader":0,"End":2},{"Reader":4,"End":6}"""), 100));
        // A reader without a position is ignored, and the first gap stops the count.
        Assert.Equal("30%", TorrentEngine.Reserve(Cache("""{"Reader":-1,"End":50},{"Reader":0,"End":5}"""), 100));
        // The same 30 ready bytes against a budget of 25 are capped at 100%.
        Assert.Equal("100%", TorrentEngine.Reserve(Cache("""{"Reader":0,"End":5}"""), 25));
        // With no readers, with a zero budget or with no cache at all, the share is unknown and
        // shown as —%.
        Assert.Equal("—%", TorrentEngine.Reserve(Cache(""), 100));
        Assert.Equal("—%", TorrentEngine.Reserve(Cache("""{"Reader":0,"End":5}"""), 0));
        Assert.Equal("—%", TorrentEngine.Reserve(null, 100));
    }

    [Fact]
    public async Task DropEndsTheTorrentAndStopEndsTheEngine()
    {
        var hash = NewHash();
        fixture.Files(hash, ("film.mkv", 100));
        await Prepared(hash);
        // After Drop the engine no longer knows the hash, so Stats fails with an HTTP error.
        await Engine.Drop(hash);
        await Assert.ThrowsAsync<HttpRequestException>(() => Engine.Stats(hash));

        var echo = Base + "echo";
        // Stop returns with Running false at once, and the echo address is then polled for up to
        // about three seconds until a request fails, showing the process really ended.
        Engine.Stop();
        Assert.False(Engine.Running);
        var answers = true;
        for (var i = 0; i < 30 && answers; i++)
        {
            try { using var response = await http.GetAsync(echo); await Task.Delay(100); }
            catch (HttpRequestException) { answers = false; }
        }
        Assert.False(answers);
    }
}
