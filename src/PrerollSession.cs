using System.Text.Json.Nodes;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DradeVel.Windows;

// One preroll ad before a title. The ad page runs in a WebView2 laid over the preparation screen
// while the content warms up; the session and every event go out through AdDelivery, so they are
// on disk first and reach the server whenever it is reachable.
internal sealed class PrerollSession(LibraryState library, int volume) : IDisposable
{
    /// <summary>Cancelled by Dispose, so a stopped player also ends an ad still showing.</summary>
    private readonly CancellationTokenSource disposal = new();
    /// <summary>
    /// Enqueue runs on the thread pool; chaining each call after the previous one keeps the
    /// session before its events and the events in the order they happened.
    /// </summary>
    private readonly object order = new();
    private Task sending = Task.CompletedTask;
    /// <summary>
    /// The player reports "content_start" on every Playing event (each resume too); the session
    /// counts each player event once.
    /// </summary>
    private readonly HashSet<string> reported = [];
    private string owner = "", launch = "", content = "";

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public async Task Run(Grid surface, JsonObject movie, string label, CancellationToken token)
    {
        // The stored policy decides now, so the ad never waits for the network; the refresh only
        // prepares the next decision and flushes what is queued.
        JsonObject? policy = library.Ads.Cached();
        _ = library.Ads.Refresh();
        if (!library.SignedIn || policy is null || Data.Text(policy, "enabled") != "true") return;
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(token, disposal.Token);
        owner = library.UserId; launch = Guid.NewGuid().ToString(); content = Data.Text(movie, "catalog_id");
        Send("ad-session", new JsonObject
        {
            ["launch_id"] = launch, ["content_id"] = content, ["title"] = Data.Text(movie, "title"),
            ["label"] = label, ["at"] = Now
        });
        // The black default background keeps the preparation screen from flashing white while the
        // page loads; autoplay without a click is what a preroll needs, and the browser profile
        // lives with the app's data rather than beside the exe.
        WebView2 view = new()
        {
            DefaultBackgroundColor = System.Drawing.Color.Black,
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(Data.Root, "webview2"),
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
            }
        };
        surface.Children.Add(view);
        try
        {
            TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
            await view.EnsureCoreWebView2Async().WaitAsync(stop.Token);
            CoreWebView2 core = view.CoreWebView2;
            core.WebMessageReceived += (_, e) =>
            {
                JsonObject? message;
                try { message = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; }
                catch (System.Text.Json.JsonException) { return; }
                if (Data.Text(message, "event") is { Length: > 0 } name) Post(name);
                // The page marks the event that ends the ad (complete, skipped, no fill, or the
                // error after the fallback also failed).
                if (Data.Text(message, "done") == "true") ended.TrySetResult();
            };
            // A page that cannot load never reports, so it ends the ad instead of the timeout.
            core.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess) { Post("error"); ended.TrySetResult(); }
            };
            string query = "?" + Data.Url(("scenario", Data.Text(policy, "scenario")), ("volume", volume.ToString()),
                ("launch_id", launch), ("title", Data.Text(movie, "title")));
            string fixture = Path.Combine(Data.Root, "ads-fixture");
            // The self-test serves the page from the files it downloaded; the page names its
            // scripts by absolute path, so the mapped folder's root stands for the server's.
            if (Data.SmokeAccountPort > 0 && Directory.Exists(fixture))
            {
                core.SetVirtualHostNameToFolderMapping("ads-fixture.example", fixture, CoreWebView2HostResourceAccessKind.Allow);
                core.Navigate("https://ads-fixture.example/player.html" + query);
            }
            else core.Navigate(new Uri(FilmsApi.Origin, Data.Text(policy, "page")) + query);
            Task finished = await Task.WhenAny(ended.Task, Task.Delay((int)Data.Number(policy, "timeout_ms", 15000), stop.Token));
            stop.Token.ThrowIfCancellationRequested();
            if (finished != ended.Task) Post("timeout");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A missing WebView2 runtime or a failed start must not hold the title back.
            Post("error");
        }
        finally
        {
            surface.Children.Remove(view);
            view.Dispose();
        }
    }

    public void Event(string name)
    {
        lock (order) { if (!reported.Add(name)) return; }
        Post(name);
    }

    private void Post(string name)
    {
        // Without a started session there is nothing to attach the event to; after Dispose the
        // session is over.
        if (launch.Length == 0 || disposal.IsCancellationRequested) return;
        Send("ad-event", new JsonObject { ["launch_id"] = launch, ["event"] = name, ["at"] = Now, ["content_id"] = content });
    }

    private void Send(string route, JsonObject body)
    {
        lock (order)
            sending = sending.ContinueWith(_ => library.Ads.Enqueue(owner, route, body), TaskScheduler.Default).Unwrap();
    }

    public void Dispose() => disposal.Cancel();
}
