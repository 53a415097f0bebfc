using System.Text.Json.Nodes;

namespace DradeVel.Windows;

// Catalog option values, read once from CatalogUiOptions.json beside the executable.
internal static class CatalogUi
{
    /// <summary>
    /// Read at first use; a missing or malformed file makes the type initializer throw.
    /// </summary>
    internal static readonly JsonObject Options = JsonNode.Parse(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CatalogUiOptions.json"))
    )!.AsObject();

    /// <summary>
    /// The self-test's offline catalogue: films and series alternate, each with one release whose
    /// magnet carries a valid info hash.
    /// </summary>
    internal static IEnumerable<JsonObject> Demo(int count) => Enumerable.Range(1, count).Select(n => new JsonObject
    {
        ["catalog_id"] = $"demo-{n}", ["title"] = $"Демо {n}", ["year"] = 2000 + n % 25, ["type"] = n % 2 == 0 ? "tv" : "movie",
        ["rating"] = (5 + n % 5).ToString(), ["description"] = "Демонстрационная карточка для самопроверки.",
        ["torrents"] = new JsonArray(new JsonObject
        {
            ["name"] = $"Демо {n} 1080p", ["size"] = "1.4 ГБ", ["seeders"] = n % 12, ["quality"] = 1080, ["language"] = "ru",
            ["catalog_id"] = $"demo-{n}-1080", ["magnet"] = $"magnet:?xt=urn:btih:{n:x40}&dn=demo-{n}"
        })
    });

    internal static IEnumerable<JsonObject> Rows(string key) => Options[key]!.AsArray().OfType<JsonObject>();
    internal static bool Rotates(string section) => section is "movies" or "series" or "animation" or "animationtv" or "shows";
    /// <summary>
    /// The "daily" sort is offered only for sections that rotate.
    /// </summary>
    internal static IEnumerable<JsonObject> Sorts(string section) => Rows("sorts").Where(x => x["id"]!.ToString() != "daily" || Rotates(section));

    /// <summary>
    /// Non-numbers become 0 and drop out with anything outside 1880–2100; "2001,x,1999,2001" gives
    /// "1999,2001".
    /// </summary>
    internal static string Years(string value) => string.Join(",", value.Split(',').Select(x => int.TryParse(x, out int y) ? y : 0)
        .Where(y => y >= 1880 && y <= 2100).Distinct().Order());

    /// <summary>
    /// Empty input gives an empty array, as RemoveEmptyEntries drops the lone blank.
    /// </summary>
    internal static JsonArray YearArray(string value) => new(Years(value).Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => JsonValue.Create(int.Parse(x))!).ToArray());

    /// <summary>
    /// These codes get fixed names instead of the system's region names.
    /// </summary>
    internal static string Country(string code) => code switch { "SU" => "СССР", "RU" => "Россия", "US" => "Соединенные Штаты", _ => CountryName(code) };

    // Localized country name from the system's region data; anything unknown falls back to
    // the raw code.
    private static string CountryName(string code)
    {
        try
        {
            return new System.Globalization.RegionInfo(code).DisplayName;
        }
        catch
        {
            return code;
        }
    }
}
