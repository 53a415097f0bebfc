// Part of the FilmsServer stand-in (see Program.cs): the fixture of the app's own self-tests
// against this server (MainWindow.SmokeAccount and SmokePreroll, run with --smoke-account PORT).
// Their accounts exist from the start, the sync one with a series in its history and favourites.
// The app writes its phase to smoke-phase.json in its data folder for that port; once it says the
// favourites are on screen, a newer favourite arrives as if from another device, and once it says
// the favourite arrived, that favourite is removed again.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FilmsServer;

static class Fixture
{
    const string Email = "windows-smoke@example.invalid", RemoteKey = "favorite:movie:remote-newest";

    public static void Start(WebApplication app, Accounts accounts)
    {
        var series = new JsonObject { ["catalog_id"] = "tv-smoke", ["title"] = "Тестовый сериал", ["type"] = "tv" };
        accounts.Register(Email, "synthetic-test-password-0123",
            ("progress:movie:tv-smoke", new JsonObject
            {
                ["catalog_id"] = "tv-smoke", ["title"] = "Тестовый сериал", ["index"] = 2, ["file"] = "Test.Series.S01E02.mkv",
                ["position"] = 61000, ["duration"] = 2700000, ["viewed"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["catalog_movie"] = series.DeepClone()
            }),
            ("favorite:movie:tv-smoke", new JsonObject { ["kind"] = "catalog", ["item"] = series }));
        accounts.Register("ads-smoke@example.invalid", "synthetic-ad-test-password");
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var root = new Uri(app.Urls.First());
            string file = Path.Combine(Path.GetTempPath(), "DradeVelSyncSmoke-" + root.Port, "smoke-phase.json");
            // A phase file left by an earlier run on this port counts only once it is written again.
            DateTime started = DateTime.UtcNow;
            string seen = "";
            var watch = new Timer(_ =>
            {
                string phase;
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < started) return;
                    phase = JsonNode.Parse(File.ReadAllText(file))?["phase"]?.ToString() ?? "";
                }
                catch (Exception error) when (error is IOException or JsonException) { return; }
                if (phase == seen) return;
                seen = phase;
                if (phase == "favorites-visible") accounts.Put(Email, RemoteKey, new JsonObject
                {
                    ["kind"] = "catalog",
                    ["item"] = new JsonObject
                    {
                        ["catalog_id"] = "remote-newest", ["title"] = "Добавлено на другом устройстве", ["type"] = "movie",
                        ["poster"] = new Uri(root, "images/remote-newest.png").ToString()
                    }
                });
                else if (phase == "favorite-arrived") accounts.Put(Email, RemoteKey, null);
            }, null, 200, 200);
            app.Lifetime.ApplicationStopping.Register(() => watch.Dispose());
        });
    }
}
