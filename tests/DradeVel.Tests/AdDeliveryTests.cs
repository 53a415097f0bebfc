/*
 * Tests the ad queue and ad policy of LibraryState against the shared fixture server. Events
 * queued while the server is offline stay in the per-user advertising file and leave in order on
 * the next Flush once it is back. An event queued eight days ago is dropped without being sent. A
 * Refresh under the disabled scenario stores a policy whose enabled is false. The second test
 * edits the stored policyAt stamp to show that Cached returns the policy just inside two days and
 * null just past them.
 */
using System.Text.Json.Nodes;
using DradeVel.Windows;

namespace DradeVel.Tests;

[Collection("library")]
public class AdDeliveryTests(FilmsServerFixture server)
{
    [Fact]
    public async Task EventsQueuedOfflineLeaveInOrderOnceBackAndAWeekOldOneIsDroppedUnsent()
    {
        string email = $"ads-{Guid.NewGuid():N}@mail.example";
        // A fresh installation id makes the LibraryState built next count as a new device of the
        // account.
        Data.Save("installation.json", new JsonObject { ["id"] = Guid.NewGuid().ToString() });
        var library = new LibraryState(server.Api());
        await library.Login(email, "ad-test-password", true);
        string file = "advertising-" + library.UserId + ".json";
        // Sent reads what the server recorded for this email as route:event pairs joined by
        // commas; the ad-session body has no event, hence the bare ad-session: in the expected
        // string.
        string Sent() => string.Join(",", Data.Rows(server.Stub("stub/ad-events?email=" + Uri.EscapeDataString(email)), "events")
            .Select(x => x.Text("route") + ":" + x["body"].Text("event")));
        // An event left from a week ago, ahead of the new ones.
        Data.Save(file, new JsonObject { ["queue"] = new JsonArray(new JsonObject {
            ["id"] = "old", ["route"] = "ad-event", ["body"] = new JsonObject { ["launch_id"] = "old", ["event"] = "stale" },
            ["created"] = DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeMilliseconds() }) });

        // The offline switch is turned off again in finally, so a failing assertion cannot leave
        // the shared server offline for later tests in the collection.
        server.Stub("fixture-offline?on=1");
        try
        {
            await library.Ads.Enqueue(library.UserId, "ad-session", new JsonObject { ["launch_id"] = "L", ["content_id"] = "m-last-ferry" });
            await library.Ads.Enqueue(library.UserId, "ad-event", new JsonObject { ["launch_id"] = "L", ["event"] = "start" });
            await library.Ads.Enqueue(library.UserId, "ad-event", new JsonObject { ["launch_id"] = "L", ["event"] = "complete" });
            await library.Ads.Flush();
            Assert.Equal("", Sent());
            // The three new events are still queued and the stale one is already gone, or the
            // count would be four.
            Assert.Equal(3, Data.Rows(Data.Read(file), "queue").Count());
        }
        finally { server.Stub("fixture-offline?on=0"); }
        await library.Ads.Flush();
        // The events arrive in enqueue order and the stale one never appears, so it was dropped,
        // not sent late.
        Assert.Equal("ad-session:,ad-event:start,ad-event:complete", Sent());
        Assert.Empty(Data.Rows(Data.Read(file), "queue"));

        // The policy is fetched and kept; a disabled scenario turns ads off.
        server.Stub("fixture-scenario?name=disabled");
        try { await library.Ads.Refresh(true); }
        finally { server.Stub("fixture-scenario?name=complete"); }
        Assert.Equal("false", library.Ads.Cached().Text("enabled"));
    }

    [Fact]
    public async Task StoredPolicyCountsForTwoDays()
    {
        Data.Save("installation.json", new JsonObject { ["id"] = Guid.NewGuid().ToString() });
        var library = new LibraryState(server.Api());
        await library.Login($"ads-{Guid.NewGuid():N}@mail.example", "ad-test-password", true);
        await library.Ads.Refresh(true);
        string file = "advertising-" + library.UserId + ".json";
        JsonObject stored = Data.Read(file);
        // Both stamps are Unix milliseconds; two days is 172,800,000 ms, and a minute either side,
        // e.g. now minus 172,740,000, keeps the check clear of time passing between steps.
        long twoDays = (long)TimeSpan.FromDays(2).TotalMilliseconds, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        stored["policyAt"] = now - twoDays + 60_000; Data.Save(file, stored);
        // Cached reflects the edited file without another Refresh.
        Assert.NotNull(library.Ads.Cached());
        // Older than that, the preroll has no policy and the title starts without an ad.
        stored["policyAt"] = now - twoDays - 60_000; Data.Save(file, stored);
        Assert.Null(library.Ads.Cached());
    }
}
