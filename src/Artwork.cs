namespace DradeVel.Windows;

using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

/// <summary>
/// Posters and backdrops (downloaded directly or through the server's image relay, kept on disk
/// and in a bounded memory cache) and the details a list answer leaves out of a movie.
/// </summary>
internal sealed class Artwork(FilmsApi api, JsonObject settings)
{
    // Cards are 162 px wide; 240 keeps posters sharp at 150 % scaling without holding full-size
    // bitmaps for every card.
    private const int PosterWidth = 240;
    private const int MemoryLimit = 200;
    private static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(45);
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    // All callers await on the UI thread, so these plain collections are only touched there;
    // downloads and decoding run elsewhere and hand back frozen bitmaps.
    private readonly Dictionary<string, BitmapImage> memory = new(StringComparer.Ordinal);
    private readonly Queue<string> memoryOrder = new();
    private readonly Dictionary<string, DateTime> failures = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> details = new(StringComparer.Ordinal);

    /// <summary>The same server FilmsApi talks to (loopback in smoke account mode).</summary>
    private Uri Server => new(api.ServerAddress);

    /// <summary>The "Резервный доступ к источникам" switch, read live from the settings.</summary>
    public bool PreferRelay => Data.Text(settings, "network_compat") == "true";

    public BitmapImage? CachedPoster(JsonObject movie)
    {
        string url = Data.Text(movie, "poster");
        return url.Length > 0 && memory.TryGetValue(Key(url, PosterWidth), out var image) ? image : null;
    }

    public bool CanRetry(JsonObject movie)
        => !failures.TryGetValue(Data.MovieKey(movie), out var at) || DateTime.UtcNow - at >= RetryPause;

    public void MarkFailure(JsonObject movie) => failures[Data.MovieKey(movie)] = DateTime.UtcNow;

    /// <summary>
    /// Null when the movie has no poster, the request was cancelled, or it failed (the failure is
    /// recorded and the poster is not requested again before the pause ends). Never throws, because
    /// galleries await several posters together and one missing poster must not stop a page.
    /// </summary>
    public async Task<BitmapImage?> Poster(JsonObject movie, CancellationToken ct)
    {
        string url = Data.Text(movie, "poster");
        if (url.Length == 0) return null;
        if (CachedPoster(movie) is { } cached) return cached;
        if (!CanRetry(movie)) return null;
        try
        {
            var image = await Load(url, PosterWidth, ct);
            failures.Remove(Data.MovieKey(movie));
            return image;
        }
        catch (Exception error) when (Expected(error))
        {
            if (!ct.IsCancellationRequested) MarkFailure(movie);
            return null;
        }
    }

    /// <summary>Null for an empty url or any failure: a backdrop is decoration only.</summary>
    public async Task<BitmapImage?> Image(string url, int width, CancellationToken ct)
    {
        if (url.Length == 0) return null;
        try { return await Load(url, width, ct); }
        catch (Exception error) when (Expected(error)) { return null; }
    }

    /// <summary>
    /// Completes the movie with the fields api/catalog/item has and the list answer left out. The
    /// answer is kept by catalog id, so reopening the card (ApplyCache) shows it at once. A failed
    /// request leaves the movie as it is: the details view works without the extra facts.
    /// </summary>
    public async Task Fill(JsonObject movie, CancellationToken ct)
    {
        string id = Data.Text(movie, "catalog_id");
        if (id.Length == 0) return;
        if (!details.ContainsKey(id))
        {
            try { details[id] = await api.Get("api/catalog/item?" + Data.Url(("id", id)), ct); }
            catch (Exception error) when (Expected(error)) { return; }
        }
        ApplyCache(movie);
    }

    /// <summary>
    /// Copies cached details into fields the movie lacks or has empty. The object is changed in
    /// place because galleries and the library hold the same instance.
    /// </summary>
    public void ApplyCache(JsonObject movie)
    {
        if (!details.TryGetValue(Data.Text(movie, "catalog_id"), out var known)) return;
        foreach (var (name, value) in known)
            if (value is not null && (movie[name] is null || movie[name] is JsonValue v && v.ToString().Length == 0))
                movie[name] = value.DeepClone();
    }

    /// <summary>
    /// Tries the catalogue, then one of its posters directly and through the relay, bypassing the
    /// caches, so the settings page shows what works now.
    /// </summary>
    public async Task<string> Availability()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        string poster;
        try
        {
            var answer = await api.Get("api/catalog?" + Data.Url(("section", "new"), ("limit", "1")), timeout.Token);
            poster = Data.Rows(answer, "items").Select(x => Data.Text(x, "poster")).FirstOrDefault(x => x.Length > 0) ?? "";
        }
        catch (Exception error) when (Expected(error)) { return "сервер недоступен"; }
        if (poster.Length == 0) return "метаданные доступны, постеров для проверки нет";
        async Task<string> Probe(bool relay)
        {
            try
            {
                byte[] bytes = await Download(poster, PosterWidth, relay, timeout.Token);
                await Task.Run(() => Decode(bytes, PosterWidth));
                return "доступны";
            }
            catch (Exception error) when (Expected(error)) { return "недоступны"; }
        }
        return $"метаданные доступны, постеры напрямую {await Probe(false)}, через сервер {await Probe(true)}";
    }

    /// <summary>
    /// Memory, then the disk copy, then the network. Bytes are written to disk only after they
    /// decode, so a broken download never becomes a permanent cache entry.
    /// </summary>
    private async Task<BitmapImage> Load(string url, int width, CancellationToken ct)
    {
        string key = Key(url, width);
        if (memory.TryGetValue(key, out var known)) return known;
        string file = Path.Combine(Data.Root, "artwork",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32] + ".img");
        bool stored = File.Exists(file);
        byte[] bytes = stored ? await File.ReadAllBytesAsync(file, ct) : await Download(url, width, PreferRelay, ct);
        var image = await Task.Run(() => Decode(bytes, width), ct);
        if (!stored)
        {
            // Written to a temp file and moved, like Data.Save, so a reader never sees half a
            // file; a failed write (another request storing the same image) does not fail it.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); await File.WriteAllBytesAsync(temp, bytes, CancellationToken.None); File.Move(temp, file, true); }
            catch (IOException) { }
            finally { File.Delete(temp); }
        }
        if (memory.TryAdd(key, image))
        {
            memoryOrder.Enqueue(key);
            // Oldest entries leave first; cards still showing them keep their own reference.
            if (memoryOrder.Count > MemoryLimit) memory.Remove(memoryOrder.Dequeue());
        }
        return memory[key];
    }

    /// <summary>
    /// Relative posters belong to the program's server. The relay (api/image) fetches the absolute
    /// url on the server side, for networks where image hosts are blocked.
    /// </summary>
    private Task<byte[]> Download(string url, int width, bool relay, CancellationToken ct)
    {
        Uri source = Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https"
            ? absolute : new Uri(Server, url);
        return http.GetByteArrayAsync(relay ? new Uri(Server, "api/image?" + Data.Url(("url", source.AbsoluteUri),
            ("width", width.ToString(CultureInfo.InvariantCulture)))) : source, ct);
    }

    private static BitmapImage Decode(byte[] bytes, int width)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        // Frozen so the bitmap made on a pool thread can be used by the UI thread.
        image.Freeze();
        return image;
    }

    private static string Key(string url, int width) => width.ToString(CultureInfo.InvariantCulture) + "|" + url;

    private static bool Expected(Exception error) => error is HttpRequestException or IOException
        or OperationCanceledException or NotSupportedException or FormatException or JsonException;
}
