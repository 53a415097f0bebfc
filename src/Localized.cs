using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DradeVel.Windows;

/// <summary>Russian wording of catalogue and engine values, and which releases a card lists.</summary>
internal static class Localized
{
    static readonly Dictionary<string, string> languages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ru"] = "Русская озвучка", ["uk"] = "Украинская озвучка", ["en"] = "Английская озвучка",
        ["original"] = "Оригинальная дорожка"
    };

    public static string MovieType(string type) => type == "tv" ? "Сериал" : "Фильм";

    /// <summary>A language code becomes its Russian label; anything else is returned as it came,
    /// so an unknown code stays Latin and the card leaves it out.</summary>
    public static string Audio(string language) => languages.GetValueOrDefault(language.Trim(), language.Trim());

    /// <summary>
    /// Whether a release is listed on the card: camera and telesync recordings are not releases,
    /// and a recognised quality below the "Минимальное качество" setting is hidden. A release of
    /// unknown quality stays, since Data.Quality cannot tell it apart from a good one.
    /// </summary>
    public static bool IsRelease(JsonObject release, JsonObject movie)
    {
        // The release chosen for this title (resumed, played from another device) is always
        // listed, or its highlighted row would vanish.
        if (Data.Text(release, "catalog_id") is { Length: > 0 } id && id == Data.Text(movie["selected_torrent"], "catalog_id")) return true;
        if (Data.IsCamOrTs(release)) return false;
        long height = Data.Quality(release) switch { "4K" => 2160, "1080p" => 1080, "720p" => 720, _ => 0 };
        return height == 0 || height >= Data.Number(Data.Read("settings.json"), "minimum_quality", 720);
    }

    /// <summary>
    /// The engine's progress line ("Получение списка файлов…  ·  3 подключено") with its padding
    /// collapsed and the peer count worded in the right plural form.
    /// </summary>
    public static string Notice(string message) =>
        Regex.Replace(Regex.Replace(message.Trim(), @"\s+", " "), @"(\d+) подключено", match =>
        {
            long n = long.Parse(match.Groups[1].Value);
            return n % 10 == 1 && n % 100 != 11 ? $"подключён {n} пир"
                : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? $"подключено {n} пира" : $"подключено {n} пиров";
        });
}
