/*
 * Holds the storage root, reads and writes JSON files under it, and turns catalog, release and
 * magnet data into text for display and keys. The root folder depends on the command line: a valid
 * `--smoke-account` port gives a per-port temporary folder, any other smoke flag gives one shared
 * temporary folder, and normal runs use local application data. `Read` and `Save` work only inside
 * that root. The JSON helpers return fallbacks instead of throwing, so callers can chain them over
 * partial or missing data.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DradeVel.Windows;

internal static class Data
{
    /// <summary>
    /// Set before `Root`, because the root path is chosen from this port.
    /// </summary>
    public static readonly int SmokeAccountPort = GetSmokePort();
    public static readonly string Root = SmokeAccountPort > 0
        ? Path.Combine(Path.GetTempPath(),
            "DradeVelSyncSmoke-" + SmokeAccountPort)
        : Environment.GetCommandLineArgs().Any(arg => arg == "--smoke" ||
            arg == "--smoke-stream" || arg == "--smoke-startup")
            ? Path.Combine(Path.GetTempPath(), "DradeVelWindowsSmoke")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DradeVelWindows");

    /// <summary>
    /// Takes the argument after `--smoke-account` and accepts it only in 1025–65535. For example,
    /// `--smoke-account 5000` gives 5000, while `--smoke-account 80`, a non-number, or a flag with
    /// nothing after it gives 0.
    /// </summary>
    private static int GetSmokePort()
    {
        string[] args = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(args, "--smoke-account");
        if (index < 0 || index + 1 >= args.Length ||
            !int.TryParse(args[index + 1], out int port) || port <= 1024 ||
            port > 65535) return 0;
        return port;
    }

    /// <summary>
    /// A string value comes back unquoted and a number comes back as its digits. A missing key, a
    /// JSON null, an object or an array all give the fallback.
    /// </summary>
    public static string Text(this JsonNode? node, string name,
        string fallback = "")
        => node is JsonObject o && o[name] is JsonValue v ? v.ToString() : fallback;
    /// <summary>
    /// Parses through `Text`, so both 42 and "42" read as 42. "4.5" or a missing key gives the
    /// fallback.
    /// </summary>
    public static long Number(this JsonNode? node, string name, long fallback = 0)
        => long.TryParse(Text(node, name), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out long value) ? value : fallback;
    public static IEnumerable<JsonObject> Rows(this JsonNode? node, string name)
        => node is JsonObject o && o[name] is JsonArray a
            ? a.OfType<JsonObject>() : [];
    /// <summary>
    /// A missing file or invalid JSON gives an empty object, so a first run starts with no saved
    /// state.
    /// </summary>
    public static JsonObject Read(string name)
    {
        try { return JsonNode.Parse(File.ReadAllText(Path.Combine(Root, name)))!.AsObject(); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return new(); }
    }
    /// <summary>
    /// Writes to a uniquely named temp file and then moves it over the target, so a failed write
    /// leaves the old file intact. The finally block removes the temp file only if the move did not
    /// happen.
    /// </summary>
    public static void Save(string name, JsonObject value)
    {
        Directory.CreateDirectory(Root);
        string target = Path.Combine(Root, name);
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, value.ToJsonString()); File.Move(temp, target, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Only values are percent-escaped; names go in as written.
    /// </summary>
    public static string Url(params (string name, string value)[] fields) =>
        string.Join("&", fields.Select(x => $"{x.name}={Uri.EscapeDataString(x.value)}"));
    /// <summary>
    /// A movie without `catalog_id` gives just "movie:".
    /// </summary>
    public static string MovieKey(JsonObject movie) => "movie:" + Text(movie, "catalog_id");
    /// <summary>
    /// Returns the lowercase 40-hex info hash from a `urn:btih:` magnet, or "" for anything else.
    /// The 32-character base32 form is 32×5 = 160 bits, which is exactly 20 bytes.
    /// </summary>
    public static string TorrentHash(string magnet)
    {
        if (!magnet.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) return "";
        string exact = Uri.UnescapeDataString(Regex.Match(magnet, @"[?&]xt=([^&]+)",
            RegexOptions.IgnoreCase).Groups[1].Value);
        if (!exact.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase)) return "";
        string value = exact[9..];
        if (Regex.IsMatch(value, "\\A[0-9a-fA-F]{40}\\z")) return value.ToLowerInvariant();
        if (!Regex.IsMatch(value, "\\A[a-zA-Z2-7]{32}\\z")) return "";
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        Span<byte> bytes = stackalloc byte[20];
        int acc = 0, bits = 0, count = 0;
        foreach (char ch in value.ToUpperInvariant())
        {
            // Each character adds 5 bits. Once 8 or more are pending, the top eight become a byte;
            // the byte cast drops older bits still held in `acc`.
            acc = acc << 5 | alphabet.IndexOf(ch); bits += 5;
            if (bits >= 8) { bits -= 8; bytes[count++] = (byte)(acc >> bits); }
        }
        return Convert.ToHexStringLower(bytes);
    }
    /// <summary>
    /// Prefers the magnet's `dn` when it is longer than the stored name and is not just a domain.
    /// Otherwise it may append details from the link slug when the name has no year.
    /// </summary>
    public static string ReleaseName(JsonObject release)
    {
        string name = Text(release, "name", "Раздача").Trim();
        string dn = WebUtility.UrlDecode(Regex.Match(Text(release, "magnet"), @"[?&]dn=([^&]+)", RegexOptions.IgnoreCase).Groups[1].Value).Trim();
        if (dn.Length > name.Length && !Regex.IsMatch(dn, @"^(?:https?://)?[\w.-]+\.[a-z]{2,}/?$", RegexOptions.IgnoreCase)) return dn;
        string link = Text(release, "link");
        if (!Regex.IsMatch(link, @"/torrent/\d+/")) return name;
        var slug = Regex.Match(link, @"(?:-|/)((?:\d{1,2}x\d{1,3}-|(?:19|20)\d{2}-)[^/?#]+)", RegexOptions.IgnoreCase);
        if (!slug.Success || Regex.IsMatch(name, @"\b(?:19|20)\d{2}\b")) return name;
        string details = slug.Groups[1].Value;
        // For example, the slug "1x05-08-iz-10-web-dl" becomes "[1x05–08 из 10] web dl". The en
        // dash survives the hyphen-to-space replacement on the next line.
        details = Regex.Replace(details, @"^(\d{1,2}x\d{1,3})(?:-(\d{1,3}))?(?:-iz-(\d+))?(?=-)",
            static match => $"[{match.Groups[1].Value}{(match.Groups[2].Success ? "–" + match.Groups[2].Value : "")}{(match.Groups[3].Success ? " из " + match.Groups[3].Value : "")}]", RegexOptions.IgnoreCase);
        return name + " " + details.Replace('-', ' ');
    }
    public static JsonObject MoviePayload(JsonObject movie)
    {
        var result = new JsonObject();
        string[] keys = ["catalog_id", "tmdb", "imdb", "type", "title", "original",
            "year", "date", "poster", "background", "rating", "overview", "runtime",
            "countries", "genre_ids"];
        foreach (string key in keys)
            if (movie[key] is { } value) result[key] = value.DeepClone();
        return result;
    }
    public static bool Video(string path) => new[] { ".mkv", ".mp4", ".avi", ".m4v",
        ".webm", ".mov", ".ts", ".m2ts", ".mpg", ".mpeg", ".wmv" }.Contains(
            Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    public static bool IsCamOrTs(JsonObject release)
    {
        string raw = string.Join(' ', Text(release, "name"), Text(release, "title"), Text(release, "link"));
        // Removes "mpeg-ts" style container names first, so they are not read as telesync.
        string text = Regex.Replace(Uri.UnescapeDataString(raw), @"mpeg[ ._-]?ts", "", RegexOptions.IgnoreCase);
        // Tokens must be bounded by non-alphanumerics. "Film.2023.TS.avi" matches, but "m2ts" does
        // not.
        return Regex.IsMatch(text, @"(?:^|[^a-z0-9])(?:cam(?:[ ._-]?rip)?|(?:hd|hq)[ ._-]?cam(?:rip)?|(?:hd|hq)[ ._-]?ts|ts|telesync)(?=$|[^a-z0-9])", RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// The checks run from highest to lowest, so the first match wins. For example, quality 1080
    /// with "720p" in the text still gives "1080p". Codes 300, 200 and 100 count the same as the
    /// pixel heights.
    /// </summary>
    public static string Quality(JsonObject release)
    {
        string text = ReleaseName(release) + " " + Text(release, "link");
        long q = Number(release, "quality");
        if (q >= 2160 || q == 300 || Regex.IsMatch(text, @"2160|\b4k\b|\buhd\b", RegexOptions.IgnoreCase)) return "4K";
        if (q >= 1080 || q == 200 || Regex.IsMatch(text, @"1080[pPiI]?")) return "1080p";
        if (q >= 720 || q == 100 || Regex.IsMatch(text, @"720[pP]?")) return "720p";
        return "—";
    }
    /// <summary>
    /// A whole number gets thousands separators ("1,234", which the release rows parse back);
    /// anything else is shown as it is.
    /// </summary>
    public static string Format(JsonObject? node, string name) => long.TryParse(Text(node, name), NumberStyles.Integer,
        CultureInfo.InvariantCulture, out long value) ? value.ToString("#,0", CultureInfo.InvariantCulture) : Text(node, name);
    /// <summary>
    /// Negative durations are clamped to zero.
    /// </summary>
    public static string Clock(long ms) => TimeSpan.FromMilliseconds(Math.Max(0, ms)).ToString(@"hh\:mm\:ss");
    /// <summary>
    /// Sizes under 1 GiB are shown as whole MiB, larger ones as GiB with two decimals, using the
    /// current culture. For example, 5,242,880 gives "5 МБ".
    /// </summary>
    public static string Bytes(long bytes) => bytes < 1_073_741_824L ?
        $"{bytes / 1_048_576.0:0} МБ" : $"{bytes / 1_073_741_824.0:0.00} ГБ";
}
