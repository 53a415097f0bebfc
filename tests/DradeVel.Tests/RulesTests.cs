/*
 * Covers rules that need no server. It checks the timing RemoteCommandTiming reports for a remote
 * command and which releases the card lists under the minimum quality setting. It also checks the
 * Russian wording of audio, type and engine notices.
 */
using System.Text.Json.Nodes;
using DradeVel.Windows;

namespace DradeVel.Tests;

public class RulesTests
{
    [Fact]
    public void RemoteTimingMeasuresOnTheTickAndFixesTheFirstFinish()
    {
        // The case SmokeAccount checks: the wall clock jumps back while the tick moves on.
        long wall = 900_000, tick = 100;
        // Wall clock and tick are lambdas over locals, so the test moves each one on its own; the
        // command brings a receive tick of 80 and a poll round trip of 35.
        var timing = new RemoteCommandTiming(new JsonObject { ["_received_at"] = 999_999, ["_received_tick"] = 80, ["_poll_rtt"] = 35 }, () => wall, () => tick);
        tick = 1_100;
        var running = timing.ForSend(false);
        // Execution runs on the tick from construction: 1,100 − 100 = 1,000 ms, and an unfinished
        // command has no finish time.
        Assert.Equal(1_000, Data.Number(running, "execution_ms"));
        Assert.Null(running["finished_at_ms"]);
        wall = 500_000; tick = 2_100;
        var before = timing.Snapshot(true);
        tick = 9_100;
        var after = timing.ForSend(true);
        // At finish execution is 2,100 − 100 = 2,000 and queue time 100 − 80 = 20; the round trip
        // is copied as 35, and finished_at_ms takes the wall clock of 500,000 though it moved
        // back.
        Assert.Equal((2_000, 20, 35, 500_000), (Data.Number(before, "execution_ms"), Data.Number(before, "ui_queue_ms"), Data.Number(before, "poll_rtt_ms"), Data.Number(before, "finished_at_ms")));
        // With the tick now at 9,100, the send after finishing still matches the snapshot taken at
        // the first finish.
        Assert.Equal(before.ToJsonString(), after.ToJsonString());
    }

    [Fact]
    public void CardListsRealReleasesAtTheMinimumQuality()
    {
        // settings.json is deleted in finally so the 1080 minimum cannot reach other tests using
        // the same data folder.
        Data.Save("settings.json", new JsonObject { ["minimum_quality"] = 1080 });
        try
        {
            var movie = new JsonObject { ["selected_torrent"] = new JsonObject { ["catalog_id"] = "picked" } };
            JsonObject Release(string name, string id = "") => new() { ["name"] = name, ["catalog_id"] = id };
            Assert.True(Localized.IsRelease(Release("Film 2024 1080p WEB-DL"), movie));
            // DVDRip gives no height and passes the 1080 minimum, while 720p falls below it.
            Assert.True(Localized.IsRelease(Release("Film 2024 DVDRip"), movie));
            Assert.False(Localized.IsRelease(Release("Film 2024 720p WEB-DL"), movie));
            // A cam or telesync name is refused even at 1080p.
            Assert.False(Localized.IsRelease(Release("Film 2024 HDCAM 1080p"), movie));
            Assert.False(Localized.IsRelease(Release("Film.2024.TS.1080p"), movie));
            // The release already selected for the movie is listed even though it is a cam.
            Assert.True(Localized.IsRelease(Release("Film 2024 HDCAM", "picked"), movie));
        }
        finally { File.Delete(Path.Combine(Data.Root, "settings.json")); }
    }

    [Fact]
    public void AudioAndEngineNoticesReadInRussian()
    {
        Assert.Equal("Русская озвучка", Localized.Audio("RU"));
        Assert.Equal("xx", Localized.Audio("xx"));
        Assert.Equal("Сериал", Localized.MovieType("tv"));
        // The engine's status text is rewritten with the peer count in a Russian phrase whose noun
        // agrees with the number: 21 пир, 3 пира, 12 пиров.
        Assert.Equal("Получение списка файлов… · подключён 21 пир", Localized.Notice("Получение списка файлов…  ·  21 подключено"));
        Assert.EndsWith("подключено 3 пира", Localized.Notice("· 3 подключено"));
        Assert.EndsWith("подключено 12 пиров", Localized.Notice("· 12 подключено"));
    }
}
