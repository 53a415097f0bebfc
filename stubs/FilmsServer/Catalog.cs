// Part of the FilmsServer stand-in (see Program.cs): the catalogue and its releases, read from
// catalog.json and filtered, sorted and paged per request as CatalogPath asks.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FilmsServer;

sealed class Catalog(string file)
{
    readonly JsonObject[] items = [.. JsonNode.Parse(File.ReadAllText(file))!.AsArray().OfType<JsonObject>()];

    static string Text(JsonObject item, string name) => item[name] is JsonValue value ? value.ToString() : "";
    static long Number(string value) => long.TryParse(value, out long number) ? number : 0;
    static IEnumerable<string> Strings(JsonObject item, string name) =>
        (item[name] as JsonArray ?? []).OfType<JsonValue>().Select(x => x.ToString());
    static IEnumerable<JsonObject> Torrents(JsonObject item) => (item["torrents"] as JsonArray ?? []).OfType<JsonObject>();
    static long Seeders(JsonObject item) => Torrents(item).Sum(x => Number(Text(x, "seeders")));
    // An item is as good as its best release; "quality" holds the picture height.
    static long Quality(JsonObject item) => Torrents(item).Select(x => Number(Text(x, "quality"))).DefaultIfEmpty().Max();
    static double Age(JsonObject item) =>
        DateTime.TryParse(Text(item, "date"), out var date) ? Math.Max(0, (DateTime.UtcNow - date).TotalDays) : 3650;

    public JsonObject List(IQueryCollection query, string origin)
    {
        string section = query["section"].ToString(), term = query["q"].ToString().Trim(), country = query["country"].ToString();
        long genre = Number(query["genre"].ToString()), minimum = Number(query["minimum"].ToString());
        long[] years = [.. query["years"].ToString().Split(',').Select(Number).Where(x => x > 0)];
        int offset = (int)Math.Max(0, Number(query["offset"].ToString()));
        int limit = Number(query["limit"].ToString()) is > 0 and var wanted ? (int)Math.Min(wanted, 100) : 60;
        // Search and the empty section span the whole catalogue and take the search term; other
        // sections are listed per item.
        var shown = items.Where(x => section is "" or "search" || Strings(x, "sections").Contains(section))
            .Where(x => section is not ("" or "search") || term.Length == 0 || Text(x, "title").Contains(term, StringComparison.OrdinalIgnoreCase)
                || Text(x, "original").Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        var matching = shown.Where(x => country.Length == 0 || Strings(x, "countries").Contains(country))
            .Where(x => genre == 0 || Strings(x, "genre_ids").Contains(genre.ToString()))
            .Where(x => Quality(x) >= minimum)
            .Where(x => years.Length == 0 || years.Contains(Number(Text(x, "year"))));
        var sorted = (query["sort"].ToString() switch
        {
            "rating" => matching.OrderByDescending(x => double.TryParse(Text(x, "rating"), out double r) ? r : 0),
            "date" => matching.OrderByDescending(x => Number(Text(x, "year"))),
            "available" => matching.OrderBy(Age),
            // The day's selection is a shuffle fixed by the rotation date the app sends.
            "daily" => matching.OrderBy(x => Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(query["rotation"] + "|" + Text(x, "catalog_id"))))),
            "trending" => matching.OrderByDescending(x => Seeders(x) / (1 + Age(x) / 30)),
            _ => matching.OrderByDescending(Seeders)
        }).ThenBy(x => Text(x, "catalog_id"), StringComparer.Ordinal).ToList();
        return new JsonObject
        {
            ["items"] = new JsonArray([.. sorted.Skip(offset).Take(limit).Select(x => Answer(x, origin, false))]),
            ["total"] = sorted.Count,
            ["date"] = items.Max(x => Text(x, "date")),
            ["nextOffset"] = offset + limit < sorted.Count ? offset + limit : -1,
            ["countries"] = new JsonArray([.. shown.SelectMany(x => Strings(x, "countries")).Distinct().Order().Select(x => JsonValue.Create(x))])
        };
    }

    public JsonObject? Item(string id, string origin) =>
        items.FirstOrDefault(x => Text(x, "catalog_id") == id) is { } item ? Answer(item, origin, true) : null;

    /// <summary>The releases of the title named by q or original (and year and type when given).</summary>
    public JsonArray Releases(IQueryCollection query)
    {
        string[] names = [.. new[] { query["q"].ToString(), query["original"].ToString() }.Select(x => x.Trim()).Where(x => x.Length > 0)];
        string year = query["year"].ToString(), type = query["type"].ToString();
        var item = items.FirstOrDefault(x => names.Any(name => name.Equals(Text(x, "title"), StringComparison.OrdinalIgnoreCase)
                || name.Equals(Text(x, "original"), StringComparison.OrdinalIgnoreCase))
            && (year.Length == 0 || Text(x, "year") == year) && (type.Length == 0 || Text(x, "type") == type));
        return item == null ? [] : (JsonArray)Answer(item, "", false)["torrents"]!.DeepClone();
    }

    // Art paths become absolute on the request's own host; each release gets its own id, its
    // title's with its quality. A list answer leaves the long details out.
    static JsonObject Answer(JsonObject item, string origin, bool details)
    {
        var answer = item.DeepClone().AsObject();
        foreach (string key in new[] { "poster", "background" })
            if (Text(answer, key) is { Length: > 0 } path && !path.Contains("://")) answer[key] = origin + path;
        foreach (var torrent in Torrents(answer)) torrent["catalog_id"] = Text(item, "catalog_id") + "-" + Text(torrent, "quality");
        if (details)
        {
            answer["overview"] = Text(item, "description");
            answer["cast"] = Text(item, "actors");
            answer["runtime"] = $"{Number(Text(item, "duration")) / 60} мин";
        }
        else foreach (string key in new[] { "description", "director", "actors" }) answer.Remove(key);
        return answer;
    }
}
