using System.Net.Http;

namespace DradeVel.Windows;

/// <summary>The further hosts of the program's catalogue, beside FilmsApi.Origin, that the settings' source check reports on.</summary>
internal static class CatalogMirrors
{
    public static readonly Uri[] Mirrors = [.. new[] { "mirror1", "mirror2" }
        .Select(name => new UriBuilder(FilmsApi.Origin) { Host = name + "." + FilmsApi.Origin.Host }.Uri)];
    // Each probe sets its own limit, which may be longer than HttpClient's default timeout.
    static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>How many mirrors answer a catalogue request within the given seconds; all are asked at once.</summary>
    public static async Task<int> Probe(int seconds)
    {
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        bool[] answers = await Task.WhenAll(Mirrors.Select(async mirror =>
        {
            try
            {
                using HttpResponseMessage response = await http.GetAsync(new Uri(mirror, "api/catalog?limit=1"), limit.Token);
                return response.IsSuccessStatusCode;
            }
            catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { return false; }
        }));
        return answers.Count(x => x);
    }
}
