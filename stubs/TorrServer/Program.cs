// Stand-in for TorrServer, the torrent engine that TorrentEngine stages as engine/TorrServer.exe,
// starts with --ip, --port and --path, and drives over HTTP; the real engine cannot be had here.
// It answers the calls TorrentEngine makes (echo, settings, torrents, cache, stream), but instead
// of fetching a torrent from peers it serves the files of a local folder kept per info hash:
// <content>/<hash>/..., where <content> is TORRSERVER_CONTENT or else <--path>/content. A hash
// without a folder lists no files, like a real engine still waiting for peers.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string Arg(string name, string fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var content = Environment.GetEnvironmentVariable("TORRSERVER_CONTENT") is { Length: > 0 } folder
    ? folder : Path.Combine(Arg("--path", "."), "content");
// The engine's own defaults; TorrentEngine reads them and overwrites only the keys it sets, so
// ReaderReadAHead (the share of the cache read ahead of a reader) stays the engine's.
var settings = new JsonObject
{
    ["CacheSize"] = 64L << 20, ["PreloadCache"] = 50, ["ReaderReadAHead"] = 95, ["ConnectionsLimit"] = 25
}.ToJsonString();
var torrents = new ConcurrentDictionary<string, Torrent>();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add($"http://{Arg("--ip", "127.0.0.1")}:{Arg("--port", "8090")}");

app.MapGet("echo", () => "TorrServer stand-in");

app.MapPost("settings", (JsonObject body) =>
{
    switch ((string?)body["action"])
    {
        case "get":
            return Results.Text(settings, "application/json");
        case "set" when body["sets"] is JsonObject sets:
            settings = sets.ToJsonString();
            return Results.Ok();
        default:
            return Results.BadRequest();
    }
});

app.MapPost("torrents", (JsonObject body) =>
{
    var action = (string?)body["action"];
    if (action == "add")
    {
        var added = Torrent.Hash((string?)body["link"] ?? "");
        return added.Length == 0 ? Results.BadRequest()
            : Results.Json(torrents.GetOrAdd(added, x => new Torrent(x, Path.Combine(content, x))).Stats());
    }
    var hash = ((string?)body["hash"] ?? "").ToLowerInvariant();
    if (action == "get" && torrents.TryGetValue(hash, out var torrent))
    {
        return Results.Json(torrent.Stats());
    }
    return action == "drop" && torrents.TryRemove(hash, out _) ? Results.Ok() : Results.NotFound();
});

app.MapPost("cache", (JsonObject body) =>
    (string?)body["action"] == "get"
    && torrents.TryGetValue(((string?)body["hash"] ?? "").ToLowerInvariant(), out var torrent)
        ? Results.Json(torrent.Cache(JsonNode.Parse(settings)!))
        : Results.NotFound());

// NAME is only there for players that read a file name from the URL; index picks the file.
app.MapGet("stream/{name}", async (HttpContext http, string link, int index) =>
{
    if (!torrents.TryGetValue(link.ToLowerInvariant(), out var torrent)
        || torrent.Layout().Files.FirstOrDefault(x => x.Id == index) is not { Full: not null } file)
    {
        http.Response.StatusCode = 404;
        return;
    }
    var (first, last) = (0L, file.Length - 1);
    if (http.Request.GetTypedHeaders().Range?.Ranges.FirstOrDefault() is { } range)
    {
        (first, last) = range.From is { } from ? (from, Math.Min(range.To ?? last, last))
            : (Math.Max(0, file.Length - (range.To ?? 0)), last);
        if (first > last)
        {
            http.Response.StatusCode = 416;
            http.Response.Headers.ContentRange = $"bytes */{file.Length}";
            return;
        }
        http.Response.StatusCode = 206;
        http.Response.Headers.ContentRange = $"bytes {first}-{last}/{file.Length}";
    }
    http.Response.Headers.AcceptRanges = "bytes";
    http.Response.ContentType = "application/octet-stream";
    http.Response.ContentLength = last - first + 1;
    await using var input = File.OpenRead(file.Full);
    input.Position = first;
    var buffer = new byte[64 * 1024];
    for (var at = first; at <= last;)
    {
        var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, last - at + 1)),
            http.RequestAborted);
        if (read <= 0)
        {
            break;
        }
        torrent.Read(file.Offset + at, read);
        await http.Response.Body.WriteAsync(buffer.AsMemory(0, read), http.RequestAborted);
        at += read;
    }
});

app.Run();

/// <summary>
/// One added torrent: its files are those of its folder, laid end to end in path order as a real
/// torrent lays its files over the pieces.
/// </summary>
sealed class Torrent(string hash, string folder)
{
    readonly HashSet<long> completed = [];
    long reader = -1, served;
    DateTime since = DateTime.UtcNow;

    /// <summary>The info hash of a magnet as 40 lowercase hex characters, or "" without one.</summary>
    public static string Hash(string link)
    {
        var value = Regex.Match(Uri.UnescapeDataString(link), "urn:btih:([0-9a-z]+)", RegexOptions.IgnoreCase)
            .Groups[1].Value.ToUpperInvariant();
        if (Regex.IsMatch(value, "^[0-9A-F]{40}$"))
        {
            return value.ToLowerInvariant();
        }
        if (!Regex.IsMatch(value, "^[A-Z2-7]{32}$"))
        {
            return "";
        }
        // 32 base32 digits of 5 bits each are the 160 bits of the hash.
        var bits = string.Concat(value.Select(x =>
            Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(x), 2).PadLeft(5, '0')));
        return Convert.ToHexStringLower(
            Enumerable.Range(0, 20).Select(x => Convert.ToByte(bits.Substring(x * 8, 8), 2)).ToArray());
    }

    /// <summary>
    /// The files with ids from 1 and their offsets in the torrent. Read on every call, so a folder
    /// that appears later brings its files, as peers would. The piece length grows with the size
    /// from 16 KB, keeping a torrent near a thousand pieces.
    /// </summary>
    public ((int Id, string? Full, string Path, long Offset, long Length)[] Files, long Piece) Layout()
    {
        var files = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(x => (Full: x, Path: Path.GetRelativePath(folder, x).Replace('\\', '/')))
                .OrderBy(x => x.Path, StringComparer.Ordinal)
                .ToArray()
            : [];
        long offset = 0, piece = 16384;
        var layout = files.Select((x, i) =>
        {
            var length = new FileInfo(x.Full).Length;
            offset += length;
            return (i + 1, x.Full, x.Path, offset - length, length);
        }).ToArray();
        while (offset > piece * 1024)
        {
            piece *= 2;
        }
        return (layout, piece);
    }

    /// <summary>Marks the pieces under a read as completed and moves the reader to where it began.</summary>
    public void Read(long offset, int count)
    {
        var piece = Layout().Piece;
        lock (completed)
        {
            for (var index = offset / piece; index <= (offset + count - 1) / piece; index++)
            {
                completed.Add(index);
            }
            reader = offset / piece;
            served += count;
        }
    }

    public JsonObject Stats()
    {
        var files = Layout().Files;
        // The local folder is the one seeder; the speed is what was served since the last call.
        var seeders = Directory.Exists(folder) ? 1 : 0;
        double speed;
        lock (completed)
        {
            var now = DateTime.UtcNow;
            speed = served / Math.Max((now - since).TotalSeconds, 0.001);
            (served, since) = (0, now);
        }
        return new JsonObject
        {
            ["hash"] = hash,
            ["file_stats"] = new JsonArray(files.Select(x => (JsonNode)new JsonObject
            {
                ["id"] = x.Id, ["path"] = x.Path, ["length"] = x.Length
            }).ToArray()),
            ["active_peers"] = seeders,
            ["connected_seeders"] = seeders,
            ["download_speed"] = speed
        };
    }

    /// <summary>
    /// The cache: completed pieces by index, and the reader with the end of the window the engine
    /// would read ahead of it (ReaderReadAHead percent of CacheSize).
    /// </summary>
    public JsonObject Cache(JsonNode settings)
    {
        var (files, piece) = Layout();
        var window = Math.Max(1, (long)settings["CacheSize"]! * (long)settings["ReaderReadAHead"]! / 100 / piece);
        lock (completed)
        {
            var pieces = new JsonObject();
            foreach (var index in completed.Order())
            {
                pieces[index.ToString()] = new JsonObject { ["Completed"] = true };
            }
            return new JsonObject
            {
                ["Hash"] = hash,
                ["PiecesLength"] = piece,
                ["PiecesCount"] = (files.Sum(x => x.Length) + piece - 1) / piece,
                ["Pieces"] = pieces,
                ["Readers"] = reader < 0 ? new JsonArray()
                    : new JsonArray(new JsonObject { ["Reader"] = reader, ["End"] = reader + window })
            };
        }
    }
}
