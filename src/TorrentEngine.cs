/*
 * Runs a TorrServer child process bound to loopback on a free port and drives it through JSON
 * posts to its HTTP endpoints. Start launches the engine, polls its echo endpoint until it
 * answers, then rewrites its settings from the app's settings object. Prepare calls Start, adds a
 * magnet link and polls torrent stats until a file list appears, dropping the torrent on any
 * failure. Warm reads a stream URL by byte ranges to fill the engine's cache, and Reserve turns a
 * cache snapshot into a percentage. Every call built on Address depends on the port Start picked,
 * so Start must run first; Stop and Dispose kill the process tree.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DradeVel.Windows;

/// <summary>Local TorrServer controlled over its HTTP API.</summary>
sealed class TorrentEngine : IDisposable
{
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };
    Process? process;
    /// <summary>
    /// Stays 0 until Start picks a port, so Address points nowhere useful before the first Start.
    /// </summary>
    int port;

    /// <summary>
    /// False both when no process was ever started and when the last one has exited, which lets
    /// Start relaunch a crashed engine.
    /// </summary>
    public bool Running => process is { HasExited: false };
    string Address => $"http://127.0.0.1:{port}/";

    public async Task Start(JsonObject settings, CancellationToken ct)
    {
        if (!Running)
        {
            // Releases the handle of an exited process before it is replaced.
            process?.Dispose();
            // Binding to port 0 makes the OS assign a free loopback port; the listener is stopped
            // at once so the engine can bind that port itself.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var path = Path.Combine(Data.Root, "engine");
            Directory.CreateDirectory(path);
            var start = new ProcessStartInfo(StageEngine(path))
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = path
            };
            // ArgumentList passes each entry as a separate argument, so a data path containing
            // spaces reaches the engine intact.
            foreach (var argument in new[] { "--ip", "127.0.0.1", "--port", port.ToString(), "--path", path })
            {
                start.ArgumentList.Add(argument);
            }
            process = Process.Start(start) ?? throw new IOException("Движок не запустился.");
            var ready = false;
            // Up to 35 attempts 300 ms apart, about 10.5 seconds of waiting plus request time, and
            // the loop ends early if the process exits.
            for (var i = 0; i < 35 && Running; i++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // While the engine is still starting, the connection is refused; that
                    // HttpRequestException is swallowed below so the loop retries.
                    using var echo = await http.GetAsync(Address + "echo", ct);
                    if (echo.IsSuccessStatusCode)
                    {
                        ready = true;
                        break;
                    }
                }
                catch (HttpRequestException)
                {
                }
                await Task.Delay(300, ct);
            }
            if (!ready)
            {
                // An engine that never answered is ended, so the next Start launches a new one.
                Stop();
                throw new IOException("TorrServer не ответил.");
            }
        }
        // The current settings are fetched first so any engine field not overwritten here keeps
        // its value when the whole object is posted back.
        var engineSettings = await Post("settings", new JsonObject { ["action"] = "get" }, ct)
            ?? new JsonObject();
        var cache = (int)Data.Number(settings, "cache", 128);
        var preload = (int)Data.Number(settings, "preload", 32);
        // Megabytes to bytes; the long cast keeps a large cache size from overflowing int.
        engineSettings["CacheSize"] = (long)cache * 1048576;
        // Preload is stored as a percent of the cache: cache 128 and preload 32 give 32*100/128 =
        // 25, and the result is clamped to 5..90.
        engineSettings["PreloadCache"] = Math.Clamp(preload * 100 / cache, 5, 90);
        engineSettings["ConnectionsLimit"] = Data.Number(settings, "peers", 35);
        engineSettings["DisableUpload"] = true;
        engineSettings["DisableDHT"] = false;
        engineSettings["DisablePEX"] = false;
        engineSettings["RetrackersMode"] = 1;
        engineSettings["TrackersListURL"] = "https://films.example/api/trackers";
        // Settings are reapplied on every Start, even when the engine was already running, so
        // changed cache or peer values take effect on the next call.
        await Post(
            "settings",
            new JsonObject { ["action"] = "set", ["sets"] = engineSettings },
            ct
        );
    }

    /// <summary>
    /// Copies the packaged engine into the working folder when it differs, so a stale running
    /// process cannot keep an old TorrServer.exe locked.
    /// </summary>
    static string StageEngine(string workingDirectory)
    {
        // Streams the whole file through SHA-256 rather than loading it into memory.
        static byte[] Hash(string path)
        {
            using var stream = File.OpenRead(path);
            return SHA256.HashData(stream);
        }
        var packaged = Path.Combine(AppContext.BaseDirectory, "engine", "TorrServer.exe");
        var target = Path.Combine(workingDirectory, "TorrServer.exe");
        // An existing copy with the same hash is returned without writing anything.
        var reference = Hash(packaged);
        if (File.Exists(target) && Hash(target).AsSpan().SequenceEqual(reference))
        {
            return target;
        }
        // The copy is written under a unique temporary name and then moved over the target, so the
        // target is replaced by a single move instead of being written in place.
        var staged = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(packaged, staged);
            File.Move(staged, target, true);
        }
        // A concurrently started app may have completed the same deterministic
        // replacement. Reuse its verified file rather than failing the second launch.
        catch (IOException) when (File.Exists(target) && Hash(target).AsSpan().SequenceEqual(reference))
        {
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete does
            // not throw for a missing file.
            File.Delete(staged);
        }
        return target;
    }

    /// <summary>
    /// Sends the body as JSON and throws on a non-success status; a blank body or a JSON null
    /// yields an empty object, while a non-object root makes AsObject throw.
    /// </summary>
    async Task<JsonObject?> Post(string path, JsonObject body, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync(Address + path, body, ct);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(text)
            ? new JsonObject()
            : JsonNode.Parse(text)?.AsObject() ?? new JsonObject();
    }

    public async Task<JsonObject> Prepare(
        string magnet,
        JsonObject settings,
        Action<string> status,
        CancellationToken ct
    )
    {
        // This linked token fires after 90 seconds or when the caller cancels, and both Start and
        // the polling run under it.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(90));
        // The original token is kept so the catch below can tell a caller cancellation from the
        // deadline.
        var caller = ct;
        ct = deadline.Token;
        if (Data.TorrentHash(magnet).Length == 0)
        {
            throw new IOException("У раздачи нет допустимой magnet-ссылки.");
        }
        await Start(settings, ct);
        var added = await Post(
            "torrents",
            new JsonObject { ["action"] = "add", ["link"] = magnet, ["save_to_db"] = false },
            ct
        );
        var hash = Data.Text(added, "hash", "");
        // Without a valid 40-digit hex hash the method fails before the try block, so nothing is
        // dropped.
        if (!Regex.IsMatch(hash, "^[a-fA-F0-9]{40}$"))
        {
            throw new IOException("Движок не вернул хеш раздачи.");
        }
        try
        {
            // Up to 75 polls 800 ms apart, 60 seconds of waiting, still bounded by the 90-second
            // deadline.
            for (var i = 0; i < 75; i++)
            {
                // The add response is checked before any delay, so a torrent whose file list is
                // already known returns at once.
                if (Data.Rows(added, "file_stats").Any())
                {
                    return added!;
                }
                status($"Получение списка файлов…  ·  "
                    + $"{Data.Number(added, "active_peers", 0)} подключено");
                await Task.Delay(800, ct);
                added = await Stats(hash, ct) ?? added;
            }
            throw new IOException("Пиры пока не передали список файлов. Попробуй другую раздачу.");
        }
        catch (OperationCanceledException) when (
            !caller.IsCancellationRequested && deadline.IsCancellationRequested
        )
        {
            // Only the deadline is turned into this message; a caller cancellation falls through
            // to the general catch.
            await Drop(hash);
            throw new IOException("Пиры не передали список файлов за 90 секунд. "
                + "Выберите другую раздачу.");
        }
        catch
        {
            // Any other failure, including caller cancellation, drops the torrent and rethrows the
            // original exception.
            await Drop(hash);
            throw;
        }
    }

    public Task<JsonObject?> Stats(
        string hash,
        CancellationToken ct = default
    ) => Post("torrents", new JsonObject { ["action"] = "get", ["hash"] = hash }, ct);

    /// <summary>
    /// Runs with no cancellation token, so only the client's 8-second timeout limits it.
    /// </summary>
    public Task<JsonObject?> Cache(string hash) =>
        Post(
            "cache",
            new JsonObject { ["action"] = "get", ["hash"] = hash },
            CancellationToken.None
        );

    /// <summary>Percentages of the readers being served rather than their whole queues.</summary>
    public static string Reserve(JsonObject? cache, long target)
    {
        // Takes the reader with the widest Reader-to-End span, breaking ties by the highest
        // position; entries with a negative or missing Reader are skipped.
        var reader = Data.Rows(cache, "Readers")
            .Where(x => Data.Number(x, "Reader", -1) >= 0)
            .OrderByDescending(x => Data.Number(x, "End", -1) - Data.Number(x, "Reader", -1))
            .ThenByDescending(x => Data.Number(x, "Reader", -1))
            .FirstOrDefault();
        var pieceLength = Data.Number(cache, "PiecesLength", 0);
        if (reader is null || cache?["Pieces"] is not JsonObject pieces
            || target <= 0 || pieceLength <= 0)
        {
            return "—%";
        }
        var first = Data.Number(reader, "Reader", 0);
        // End is clipped to the last existing piece index.
        var last = Math.Min(
            Data.Number(reader, "End", 0),
            Data.Number(cache, "PiecesCount", 0) - 1
        );
        long loaded = 0;
        // Counts consecutive completed pieces from the reader position: with 4 MiB pieces, target
        // 10 MiB, pieces 5 and 6 completed and 7 not, loaded is 8 MiB and the result is 80%.
        for (var index = first; index <= last && loaded < target; index++)
        {
            if (Data.Text(pieces[index.ToString()], "Completed", "") != "true")
            {
                break;
            }
            loaded += pieceLength;
        }
        // Capped at 100 because the last counted piece can overshoot the target.
        return Math.Min(100, loaded * 100 / target) + "%";
    }

    public async Task Warm(
        string stream,
        long length,
        long budget,
        Action<long, long> progress,
        CancellationToken token
    )
    {
        // The byte count to read is the file length limited to the budget, and a negative length
        // gives 0.
        var total = Math.Clamp(length, 0L, budget);
        // When the file exceeds the budget, up to 8 MiB (at most half the budget) comes from the
        // end and the rest from the start: length 1 GiB with budget 64 MiB reads 56 MiB from
        // offset 0 and 8 MiB from the end; a file that fits gets no tail range.
        var tailBytes = length > total ? Math.Min(8L << 20, total / 2) : 0L;
        var ranges = new[]
        {
            (First: 0L, Size: total - tailBytes),
            (First: length - tailBytes, Size: tailBytes)
        };
        long loaded = 0;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 75-second limit covers both ranges together.
        timeout.CancelAfter(TimeSpan.FromSeconds(75));
        foreach (var range in ranges)
        {
            if (range.Size <= 0)
            {
                continue;
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, stream);
            // HTTP range ends are inclusive, hence the minus one.
            request.Headers.Range = new(range.First, range.First + range.Size - 1);
            using var response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token
            );
            // Anything but 206 Partial Content means the requested range was not served, so it is
            // rejected.
            if (response.StatusCode != HttpStatusCode.PartialContent)
            {
                throw new IOException("Движок не подтвердил диапазон предбуфера.");
            }
            await using Stream input = await response.Content
                .ReadAsStreamAsync(timeout.Token);
            var chunk = new byte[64 * 1024];
            var rangeLeft = range.Size;
            while (rangeLeft > 0)
            {
                // Each read is capped at the bytes still owed for this range, so the stream is
                // never read past it.
                var read = await input.ReadAsync(
                    chunk.AsMemory(0, (int)Math.Min(rangeLeft, chunk.Length)),
                    timeout.Token
                );
                if (read <= 0)
                {
                    throw new IOException("Предбуфер получен не полностью.");
                }
                loaded += read;
                rangeLeft -= read;
                // Progress is cumulative over both ranges and measured against total.
                progress(loaded, total);
            }
        }
    }

    public string Stream(string hash, int index, string path)
    {
        // Only the file name part of the path is escaped into the URL; the engine is given the
        // torrent hash and file index as query values.
        return Address + "stream/" + Uri.EscapeDataString(Path.GetFileName(path))
            + "?link=" + hash + "&index=" + index + "&play";
    }

    public async Task Drop(string hash)
    {
        // Nothing to remove when the engine is not running or the hash is empty.
        if (!Running || hash.Length == 0)
        {
            return;
        }
        try
        {
            // Uses no cancellation token so cleanup still runs after the caller cancelled, and the
            // listed errors are swallowed so a failed drop does not mask the error that led here.
            await Post(
                "torrents",
                new JsonObject { ["action"] = "drop", ["hash"] = hash },
                CancellationToken.None
            );
        }
        catch (Exception e)
            when (e is HttpRequestException or IOException or TaskCanceledException or JsonException)
        {
        }
    }

    public void Stop()
    {
        if (process is null)
        {
            return;
        }
        if (!process.HasExited)
        {
            // Killing the whole tree also ends any children the engine started.
            process.Kill(entireProcessTree: true);
        }
        process.Dispose();
        // Clearing the field makes Stop safe to repeat and lets the next Start launch a fresh
        // engine.
        process = null;
    }

    public void Dispose()
    {
        // The process is stopped before the shared client is disposed.
        Stop();
        http.Dispose();
    }
}
