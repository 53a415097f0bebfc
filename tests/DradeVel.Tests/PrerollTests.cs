using System.Text.Json.Nodes;
using DradeVel.Windows;

namespace DradeVel.Tests;

// PrerollSession (WPF) decides from AdDelivery's stored policy and sends its session and events
// through AdDelivery's queue; these run that part against the stand-in server.
public sealed class PrerollTests(FilmsServerFixture server) : IClassFixture<FilmsServerFixture>
{
    async Task<LibraryState> SignedIn()
    {
        var library = new LibraryState(server.Api());
        await library.Login($"ads-{Guid.NewGuid():N}@example.invalid", "synthetic-ad-test-password", true);
        await library.Ads.Refresh(true);
        return library;
    }

    [Fact]
    public async Task SessionAndEventsWaitOnDiskWhileTheServerIsAwayAndLeaveInOrder()
    {
        using var http = new HttpClient { BaseAddress = new Uri(server.Url) };
        var library = await SignedIn();
        JsonObject policy = library.Ads.Cached()!;
        Assert.Equal(("true", "/ads/player.html"), (Data.Text(policy, "enabled"), Data.Text(policy, "page")));
        string file = $"advertising-{library.UserId}.json";
        await http.GetStringAsync("fixture-offline?on=1");
        try
        {
            await library.Ads.Enqueue(library.UserId, "ad-session", new JsonObject { ["launch_id"] = "L1", ["content_id"] = "movie-1" });
            await library.Ads.Enqueue(library.UserId, "ad-event", new JsonObject { ["launch_id"] = "L1", ["event"] = "start" });
            Assert.Equal(2, (Data.Read(file)["queue"] as JsonArray)?.Count);
        }
        finally { await http.GetStringAsync("fixture-offline?on=0"); }
        await library.Ads.Flush();
        Assert.Empty((JsonArray)Data.Read(file)["queue"]!);
        var sent = JsonNode.Parse(await http.GetStringAsync("stub/ad-events?email=" + Uri.EscapeDataString(library.Email)));
        Assert.Equal(["ad-session L1 ", "ad-event L1 start"],
            Data.Rows(sent, "events").Select(x => $"{Data.Text(x, "route")} {Data.Text(x["body"], "launch_id")} {Data.Text(x["body"], "event")}"));
    }

    [Fact]
    public async Task StoredPolicyCountsForTwoDays()
    {
        var library = await SignedIn();
        string file = $"advertising-{library.UserId}.json";
        JsonObject stored = Data.Read(file);
        long twoDays = (long)TimeSpan.FromDays(2).TotalMilliseconds, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        stored["policyAt"] = now - twoDays + 60_000; Data.Save(file, stored);
        Assert.NotNull(library.Ads.Cached());
        // Older than that, the preroll has no policy and the title starts without an ad.
        stored["policyAt"] = now - twoDays - 60_000; Data.Save(file, stored);
        Assert.Null(library.Ads.Cached());
    }
}
