using System.Text.Json.Nodes;

namespace DradeVel.Windows;

// Delivery of ad events. Each event is written to disk before anything else. The queue is
// drained in order. An entry leaves the file once the server has accepted it, or once it is a
// week old. The stored policy counts for two days.
internal sealed class AdDelivery(LibraryState library)
{
    /// <summary>
    /// Shared with the rest of the client; the signed-in user and the ad endpoint are read from it
    /// on every call, so a user switch is seen at once.
    /// </summary>
    private readonly LibraryState library = library;
    /// <summary>
    /// Guards every read-modify-save of the per-user file, so Enqueue, Cache and Flush never
    /// overwrite each other's changes.
    /// </summary>
    private readonly object storage = new();
    /// <summary>
    /// One flush at a time keeps the queue sent strictly in order and stops two loops posting the
    /// same head entry.
    /// </summary>
    private readonly SemaphoreSlim network = new(1);
    private DateTime refreshed = DateTime.MinValue;
    private string refreshedOwner = "";

    private static string FileName(string owner) => "advertising-" + owner + ".json";

    // launch_id and session_id name the same session; launch_id wins when present.
    private static string Session(JsonObject item) => Data.Text(item["body"]!, "launch_id", "")
                                                      is { Length: > 0 } id ? id
                                                      : Data.Text(item["body"]!, "session_id", "");

    public JsonObject? Cached()
    {
        // Owner is read before the sign-in check so the file matches the user the check passed
        // for.
        string owner = library.UserId;
        if (!library.SignedIn) return null;
        lock (storage)
        {
            JsonObject file = Data.Read(FileName(owner));
            // Unix milliseconds; with no stored timestamp the age is huge and the policy counts as
            // expired.
            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                - Data.Number(file, "policyAt", 0L) > TimeSpan.FromDays(2).TotalMilliseconds) return null;
            return file["policy"]?.DeepClone() as JsonObject;
        }
    }

    public Task Refresh(bool force = false)
    {
        string owner = library.UserId;
        if (!library.SignedIn) return Task.CompletedTask;
        lock (storage)
        {
            // Repeated calls within 30 seconds for the same user are skipped unless forced; a user
            // change always refreshes.
            if (!force && refreshedOwner == owner
                && DateTime.UtcNow - refreshed < TimeSpan.FromSeconds(30)) return Task.CompletedTask;
            refreshedOwner = owner;
            refreshed = DateTime.UtcNow;
        }
        return Task.Run(async () =>
        {
            try
            {
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
                // A failed or timed-out fetch is swallowed so the queued events are still flushed
                // below.
                JsonObject response = await library.Advertising("ad-policy", new(), timeout.Token);
                Cache(owner, response);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
            }
            // Whatever accumulated offline goes out before the next decision uses the policy.
            await Flush();
        });
    }

    private void Cache(string owner, JsonObject policy)
    {
        // A response that arrives after the user switched is not written into the new user's file.
        if (owner != library.UserId) return;
        lock (storage)
        {
            JsonObject file = Data.Read(FileName(owner));
            file["policy"] = policy.DeepClone();
            file["policyAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Data.Save(FileName(owner), file);
        }
    }

    public Task Enqueue(string owner, string route, JsonObject body) => Task.Run(() =>
    {
        if (owner != library.UserId || !library.SignedIn) return;
        lock (storage)
        {
            JsonObject file = Data.Read(FileName(owner));
            // A missing queue is created and attached; an existing one is edited in place so the
            // save below includes it.
            JsonArray queue = file["queue"] as JsonArray ?? new();
            if (file["queue"] is null) file["queue"] = queue;
            queue.Add(new JsonObject {
                ["id"] = Guid.NewGuid().ToString(), ["route"] = route,
                ["body"] = body.DeepClone(), ["created"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            // Past the cap, all events of the oldest session leave together.
            while (queue.Count > 2048)
            {
                // Removing every entry of that session can drop many at once; the loop repeats
                // until the count is at most 2048.
                string session = Session(queue[0]!.AsObject());
                // Walks backwards so RemoveAt does not shift entries still to be checked.
                for (int i = queue.Count - 1; i >= 0; i--)
                {
                    if (Session(queue[i]!.AsObject()) == session) queue.RemoveAt(i);
                }
            }
            Data.Save(FileName(owner), file);
        }
        // Not awaited: the event is already on disk, and a failed send leaves it queued.
        Flush();
    });

    public async Task Flush()
    {
        await network.WaitAsync();
        // Captured after taking the semaphore; the loop stops as soon as the user changes or signs
        // out.
        string owner = library.UserId;
        try
        {
            while (library.SignedIn && owner == library.UserId)
            {
                JsonObject item;
                lock (storage)
                {
                    JsonArray? queue = Data.Read(FileName(owner))["queue"] as JsonArray;
                    if (queue is null || queue.Count == 0) return;
                    // Cloned so the post works on a copy detached from the file's JSON tree.
                    item = queue[0]!.DeepClone().AsObject();
                }
                // An event a week old is dropped without being sent.
                if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    - Data.Number(item, "created", 0L) < TimeSpan.FromDays(7).TotalMilliseconds)
                {
                    using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
                    JsonObject response = await library.Advertising(
                        Data.Text(item, "route", ""), item["body"]!.AsObject(), timeout.Token);
                    // The server may piggyback a fresh policy on any event response.
                    if (response["policy"] is JsonObject policy) Cache(owner, policy);
                }
                // Reached also for expired events, so they leave the queue without a post; a
                // thrown post skips this and the entry stays.
                lock (storage)
                {
                    JsonObject file = Data.Read(FileName(owner));
                    // Compare by id, not position: Enqueue may have written during the post.
                    if (file["queue"] is JsonArray queue && queue.Count > 0
                        && Data.Text(queue[0]!, "id", "") == Data.Text(item, "id", ""))
                    { queue.RemoveAt(0); Data.Save(FileName(owner), file); }
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A queue that cannot be reached stays as it is; the next refresh retries it.
        }
        finally { network.Release(); }
    }
}
