/*
 * Keeps the user's film library (favorites and playback progress) in one JSON state object, stored
 * per account or in a guest file, and syncs it with the account service. Local edits go through
 * Change and SetItem; for a signed-in user, each edit also queues a pending operation that carries
 * the last remote revision seen. Sync sends those operations in batches, applies acknowledgements
 * and remote changes through Accept, and moves a cursor forward. A single semaphore keeps login,
 * logout, session checks, device calls and sync from overlapping. A library built as a guest is
 * copied into an account through CaptureGuest and then MergeGuest, while a guest's Sync uploads a
 * trimmed snapshot instead.
 */
namespace DradeVel.Windows;

using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed class LibraryState
{
    /// <summary>
    /// Library file used while signed out; signed-in libraries use the per-user name built by
    /// FileName.
    /// </summary>
    private const string GuestFile = "library-guest.json";
    /// <summary>
    /// Caps the round trips in one Sync call, so a server that keeps reporting more pages cannot
    /// keep the loop running.
    /// </summary>
    private const int MaximumBulkSyncPages = 20;
    /// <summary>
    /// At most this many pending operations go into one sync request; operations that are not
    /// acknowledged are sent again on the next page.
    /// </summary>
    private const int SyncOperationBatchSize = 12;
    /// <summary>
    /// Caps the history entries and the favorites entries, each separately, in an uploaded guest
    /// snapshot.
    /// </summary>
    private const int GuestSyncItemLimit = 100;
    private readonly FilmsApi api;
    private readonly AdDelivery advertisingDelivery;
    public AdDelivery Ads => advertisingDelivery;
    private readonly string deviceId;
    private JsonObject state;
    /// <summary>
    /// Serialized form of the last guest snapshot that uploaded successfully; it is held only in
    /// memory, so the first Sync after a restart uploads again.
    /// </summary>
    private string? lastGuestSnapshot;
    /// <summary>
    /// Restores the saved session: the token is stored as base64 of bytes protected for the current
    /// Windows user. If decoding fails, the exception is swallowed and the instance stays signed
    /// out. A token restored with an unparsable id leaves UserId empty, so SignedIn is false.
    /// </summary>
    public LibraryState(FilmsApi api)
    {
        this.api = api;
        advertisingDelivery = new AdDelivery(this);
        deviceId = DeviceIdentity();
        var account = Data.Read("account.json");
        try
        {
            token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(Data.Text(account, "token", "")), null, DataProtectionScope.CurrentUser));
            if (Guid.TryParse(Data.Text(account, "id", ""), out var id)) UserId = id.ToString();
            Email = Data.Text(account, "email", "");
        }
        catch (CryptographicException) { }
        catch (FormatException) { }
        catch (ArgumentException) { }
        // Read after UserId is known, so FileName selects the account's library, or the guest file
        // when the restore failed.
        state = Data.Read(FileName);
    }
    /// <summary>
    /// Installation id created once, saved, and reused on later starts; it is sent as deviceId on
    /// login, sync and device requests.
    /// </summary>
    private static string DeviceIdentity()
    {
        var current = Data.Read("installation.json");
        if (Guid.TryParse(Data.Text(current, "id", ""), out var id)) return id.ToString();
        id = Guid.NewGuid();
        Data.Save("installation.json", new JsonObject { ["id"] = id.ToString() });
        return id.ToString();
    }
    private static string DeviceName => Environment.MachineName + " · Windows";
    /// <summary>
    /// One holder at a time. Sync calls WaitAsync(0) and returns at once when the gate is busy,
    /// instead of waiting in line.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    public bool SignedIn => UserId.Length > 0 && token.Length > 0;
    /// <summary>
    /// Checks the session with the "me" action. Only an expired-session error signs the user out;
    /// network, IO and cancellation errors keep the session, so an offline start stays signed in.
    /// </summary>
    public async Task ValidateSession()
    {
        if (!SignedIn) return;
        await gate.WaitAsync();
        try { await api.Account("me", new JsonObject(), token, CancellationToken.None); }
        catch (AccountSessionExpired) { ClearSession(); }
        catch (HttpRequestException) { }
        catch (IOException) { }
        catch (OperationCanceledException) { }
        finally { gate.Release(); }
    }
    public string Email { get; private set; } = "";
    public string UserId { get; private set; } = "";
    private string token = "";
    private string FileName => UserId.Length == 0 ? GuestFile : "library-" + UserId + ".json";
    private JsonObject Items => Ensure("items");
    private JsonObject Remote => Ensure("remote");
    private JsonObject Pending => Ensure("pending");
    /// <summary>
    /// Replaces a missing or non-object value with an empty object, so Items, Remote and Pending
    /// are never null. The repair is written to disk only by a later Save.
    /// </summary>
    private JsonObject Ensure(string key)
    {
        if (state[key] is not JsonObject) state[key] = new JsonObject();
        return state[key]!.AsObject();
    }
    /// <summary>
    /// Newest viewing first; an entry without "viewed" counts as 0 and sorts last.
    /// </summary>
    public IEnumerable<JsonObject> History => Items.Where(x => x.Key.StartsWith("progress:"))
        .Select(x => x.Value).OfType<JsonObject>().OrderByDescending(x => Data.Number(x, "viewed", 0));
    /// <summary>
    /// In-memory counters that are bumped whenever favorites or any library item change, so callers
    /// can compare them to decide whether to refresh.
    /// </summary>
    public long FavoritesVersion { get; private set; }
    public long CollectionsVersion { get; private set; }
    /// <summary>
    /// Unsynced favorites come first. Those, and every favorite of a guest, are ordered by their
    /// local favorite_order stamp, falling back to enumeration position; synced ones are ordered by
    /// remote revision. Ties are broken by key, and records without an object "item" are dropped.
    /// </summary>
    public IEnumerable<JsonObject> Favorites => Items.Where(x => x.Key.StartsWith("favorite:", StringComparison.Ordinal))
        .Select((x, index) => new { x.Key, x.Value, index })
        .OrderByDescending(x => Pending.ContainsKey(x.Key))
        .ThenByDescending(x => Pending.ContainsKey(x.Key) || UserId.Length == 0 ? Data.Number(Ensure("favorite_order"), x.Key, x.index) : Data.Number(Remote, x.Key, 0))
        .ThenBy(x => x.Key, StringComparer.Ordinal)
        .Select(x => x.Value is JsonObject record ? record["item"] : null).OfType<JsonObject>();
    public JsonObject? Progress(JsonObject movie) => Items["progress:" + Data.MovieKey(movie)] as JsonObject;
    public bool IsFavorite(JsonObject movie) => Items["favorite:" + Data.MovieKey(movie)] is JsonObject;
    /// <summary>
    /// Adding stores a "catalog" record with the movie payload. Removing passes null, which deletes
    /// the item and, when signed in, queues a deletion.
    /// </summary>
    public bool ToggleFavorite(JsonObject movie)
    {
        var favorite = !IsFavorite(movie);
        var key = "favorite:" + Data.MovieKey(movie);
        Change(key, favorite ? new JsonObject { ["kind"] = "catalog", ["item"] = Data.MoviePayload(movie) } : null);
        return favorite;
    }
    public void SaveProgress(JsonObject movie, JsonObject progress) => Change("progress:" + Data.MovieKey(movie), progress);
    public void RemoveProgress(JsonObject movie) => Change("progress:" + Data.MovieKey(movie), null);
    /// <summary>
    /// Records a viewing chosen on the card without playing ("mark as watched"): the given file,
    /// episode and position of the release become the title's progress, stamped with the catalog id
    /// the card compares. Episode progress saved for the same release is kept, and the marked
    /// episode gets the watched flag.
    /// </summary>
    public void MarkProgress(JsonObject movie, JsonObject release, long position, string file, long index, bool watched)
    {
        // Saved progress is reused only for the same torrent hash, so episode positions from a
        // different release are discarded.
        var hash = Data.TorrentHash(Data.Text(release, "magnet"));
        var progress = Progress(movie) is { } saved && Data.Text(saved, "hash") == hash ? saved.DeepClone().AsObject() : new JsonObject();
        if (progress["episode_progress"] is not JsonObject episodes) progress["episode_progress"] = episodes = new JsonObject();
        // The episode's duration is copied from the stored top-level duration, which is 0 for a
        // fresh record.
        episodes[index.ToString()] = new JsonObject
            { ["position"] = position, ["duration"] = Data.Number(progress, "duration", 0), ["watched"] = watched };
        var catalog = Data.MoviePayload(movie);
        // The stored catalog copy lists only the chosen release, both as the selected torrent and
        // as the sole entry in torrents.
        catalog["selected_torrent"] = release.DeepClone();
        catalog["torrents"] = new JsonArray(release.DeepClone());
        progress["catalog_id"] = Data.Text(movie, "catalog_id");
        progress["hash"] = hash; progress["magnet"] = Data.Text(release, "magnet");
        progress["title"] = Data.Text(movie, "title"); progress["poster"] = Data.Text(movie, "poster");
        progress["index"] = index; progress["file"] = file; progress["position"] = position; progress["watched"] = watched;
        // The fresh viewed stamp moves this title to the front of History.
        progress["viewed"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        progress["catalog_movie"] = catalog;
        SaveProgress(movie, progress);
    }
    /// <summary>
    /// Catalog ids and file paths are compared in one form: trimmed, Unicode-composed, with forward
    /// slashes and lower case, so a path saved on one device finds the engine's file on another.
    /// </summary>
    public static string Normalize(string value) =>
        value.Trim().Normalize(NormalizationForm.FormC).Replace('\\', '/').ToLowerInvariant();
    /// <summary>
    /// Every local edit goes through here. Favorites also get an order stamp, and the state is
    /// saved on each call.
    /// </summary>
    private void Change(string key, JsonObject? value)
    {
        SetItem(key, value);
        CollectionsVersion++;
        if (key.StartsWith("favorite:", StringComparison.Ordinal))
        {
            var order = Ensure("favorite_order");
            // The stamp is the current time in milliseconds or one more than the largest stored
            // stamp, whichever is larger. For example, if the stored maximum and the clock are
            // both 1000, the stamp is 1001, so two toggles in the same millisecond still get
            // increasing stamps.
            order[key] = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                order.Select(x => x.Value is JsonValue stored && stored.TryGetValue(out long number) ? number : 0).DefaultIfEmpty().Max() + 1);
            FavoritesVersion++;
        }
        Data.Save(FileName, state);
    }
    /// <summary>
    /// Guests queue nothing. For an account, the new operation replaces any unsent one for the same
    /// key. Its base is the last accepted remote revision (0 if never seen), and its new id lets
    /// Sync match the acknowledgement to this exact operation.
    /// </summary>
    private void SetItem(string key, JsonObject? value)
    {
        if (value == null) Items.Remove(key); else Items[key] = value.DeepClone();
        if (UserId.Length > 0) Pending[key] = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["key"] = key,
            ["base"] = Data.Number(Remote, key, 0),
            ["value"] = value?.DeepClone()
        };
    }
    /// <summary>
    /// A malformed user id or a session that is not 43 characters long throws before anything is
    /// saved. Otherwise the session is sealed for the current Windows user, then the in-memory
    /// identity switches, the account library is loaded, and the guest library is captured for
    /// import.
    /// </summary>
    public async Task Login(string email, string password, bool register = false)
    {
        await gate.WaitAsync();
        try
        {
        var response = await api.Account(register ? "register" : "login", new JsonObject
        {
            ["email"] = email,
            ["password"] = password,
            ["device"] = DeviceName,
            ["deviceId"] = deviceId,
            ["guestCredential"] = ExistingGuestCredential()
        });
        var user = response["user"]?.AsObject() ?? throw new IOException("Сервер не вернул аккаунт.");
        var id = Guid.Parse(Data.Text(user, "id")).ToString();
        var session = Data.Text(response, "token");
        if (session.Length != 43) throw new IOException("Сервер не вернул сеанс.");
        var sealedSession = ProtectedData.Protect(Encoding.UTF8.GetBytes(session), null, DataProtectionScope.CurrentUser);
        Data.Save("account.json", new JsonObject
        {
            ["id"] = id,
            ["email"] = Data.Text(user, "email"),
            ["token"] = Convert.ToBase64String(sealedSession)
        });
        UserId = id; Email = Data.Text(user, "email"); token = session;
        state = Data.Read(FileName);
        CaptureGuest();
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// The local session is cleared before the server call, so the sign-out stands even if the
    /// logout request throws.
    /// </summary>
    public async Task Logout()
    {
        await gate.WaitAsync();
        try
        {
            var old = token;
            ClearSession();
            if (old.Length > 0) await api.Account("logout", new JsonObject(), old);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Ads.Refresh runs even when another account operation holds the gate and this sync is
    /// skipped.
    /// </summary>
    public async Task Sync()
    {
        Ads.Refresh();
        if (!await gate.WaitAsync(0)) return;
        try
        {
        // A guest has no account library to sync; the guest's history goes up instead.
        if (UserId.Length == 0) { await SyncGuest(); return; }
        CaptureGuest();
        for (var page = 0; page < MaximumBulkSyncPages; page++)
        {
            // Takes the first operations in queue order; acknowledged ones are removed, so the
            // next page sends the following ones.
            var batch = new JsonArray(Pending.Take(SyncOperationBatchSize).Select(x => x.Value?.DeepClone()).ToArray());
            var response = await api.Account("sync", new JsonObject
            {
                ["cursor"] = Data.Number(state, "cursor", 0),
                ["operations"] = batch,
                ["guestCredential"] = ExistingGuestCredential(),
                ["deviceId"] = deviceId,
                ["device"] = DeviceName
            }, token);
            foreach (var ack in Data.Rows(response, "acks"))
            {
                // The acknowledgement is matched by operation id. If a newer edit replaced the
                // queued operation after sending, the ids differ and the newer one stays queued,
                // with its base moved to the revision just accepted.
                if (ack["record"] is not JsonObject record) continue;
                var key = Data.Text(record, "key");
                if (Data.Text(Pending[key], "id") == Data.Text(ack, "id")) Pending.Remove(key);
                Accept(record);
                if (Pending[key] is JsonObject pending) pending["base"] = Data.Number(Remote, key, 0);
            }
            // Remote changes are applied after the acknowledgements; Accept leaves any key with a
            // pending edit untouched.
            foreach (var row in Data.Rows(response, "changes")) Accept(row);
            // The cursor stays the same when the response carries none.
            state["cursor"] = Data.Number(response, "cursor", Data.Number(state, "cursor", 0));
            var more = Data.Text(response, "more") == "true";
            // The guest import is merged only once the server reports no more pages. Records it
            // changes become pending operations that the next loop iteration sends.
            if (!more) MergeGuest();
            Data.Save(FileName, state);
            // Stops only when nothing is pending and the server has no more; otherwise it keeps
            // going until the page cap.
            if (Pending.Count == 0 && !more) break;
        }
        }
        catch (AccountSessionExpired)
        {
            // An expired session signs the user out locally before the error is passed on to the
            // caller.
            ClearSession();
            throw;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Empties the saved account and reloads state, which now reads the guest library because
    /// UserId is empty.
    /// </summary>
    private void ClearSession()
    {
        Data.Save("account.json", new JsonObject());
        UserId = Email = token = "";
        state = Data.Read(FileName);
    }
    /// <summary>
    /// Only the three ad actions are forwarded, and only with a signed-in session.
    /// </summary>
    public Task<JsonObject> Advertising(string action, JsonObject body, CancellationToken ct)
    {
        if (action is not "ad-policy" and not "ad-session" and not "ad-event")
            throw new ArgumentException(nameof(action));
        if (!SignedIn) throw new AccountSessionExpired();
        return api.Account(action, body, token, ct);
    }
    public Task<JsonObject> RemoteRequest(string action, JsonObject body, CancellationToken ct = default)
    {
        if (token.Length == 0 || UserId.Length == 0) throw new AccountSessionExpired();
        return api.Remote(action, body, token, ct);
    }
    /// <summary>
    /// With no argument it lists devices, registering this one by id and name; otherwise it removes
    /// the given device id.
    /// </summary>
    public async Task<JsonObject> Devices(string? remove = null)
    {
        await gate.WaitAsync();
        try
        {
            return remove == null
                ? await api.Account("devices", new JsonObject { ["deviceId"] = deviceId, ["device"] = DeviceName }, token)
                : await api.Account("remove-device", new JsonObject { ["targetDeviceId"] = remove }, token);
        }
        catch (AccountSessionExpired)
        {
            ClearSession();
            throw;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Claims the guest library for the current account by writing an owner and an import id into
    /// the guest file. It then copies favorite and progress records into the account state's
    /// guestImport, where MergeGuest applies them later.
    /// </summary>
    private void CaptureGuest()
    {
        var guest = Data.Read(GuestFile);
        if (Data.Text(guest, "importCompleted") == "true" ||
            guest["items"] is not JsonObject { Count: > 0 }) return;
        var owner = Data.Text(guest, "importOwner");
        var importId = Data.Text(guest, "importId");
        // An interrupted import must remain bound to the account that claimed
        // it. Never adopt it into another account.
        if (owner.Length != 0 && owner != UserId) return;
        if (importId.Length == 0)
        {
            importId = Guid.NewGuid().ToString();
            guest["importOwner"] = UserId;
            guest["importId"] = importId;
            Data.Save(GuestFile, guest);
        }
        // A successful prior pass already copied this exact snapshot. Do not
        // resurrect a record that was since deleted from the account library.
        if (Data.Text(state, "guestImportId") == importId) return;
        var guestImport = Ensure("guestImport");
        var favoriteOrder = guest["favorite_order"] as JsonObject ?? new JsonObject();
        // Records are taken in favorite_order order; keys without a stamp count as 0 and come
        // first.
        foreach (var pair in guest["items"]!.AsObject().OrderBy(x => Data.Number(favoriteOrder, x.Key, 0)))
        {
            if (pair.Value is JsonObject guestRecord && IsLibraryKey(pair.Key))
            {
                var source = guestRecord.DeepClone().AsObject();
                if (pair.Key.StartsWith("favorite:", StringComparison.Ordinal))
                {
                    var order = Data.Number(favoriteOrder, pair.Key, 0);
                    // Only a positive guest order stamp is carried over, as added_at.
                    if (order > 0) source["added_at"] = order;
                }
                guestImport[pair.Key] = MergeRecord(pair.Key, guestImport[pair.Key] as JsonObject, source).DeepClone();
            }
        }
        state["guestImportId"] = importId;
        Data.Save(FileName, state);
    }
    /// <summary>
    /// Applies each imported record through MergeRecord. A pass is complete only when no key is
    /// pending and no record changed. For example, a first pass queues the merged records, the next
    /// sync page has them acknowledged, and the second pass finds them equal, removes guestImport,
    /// and marks the guest file completed if this account owns it.
    /// </summary>
    private void MergeGuest()
    {
        if (state["guestImport"] is not JsonObject guest) return;
        var complete = true;
        foreach (var pair in guest)
        {
            if (pair.Value is not JsonObject guestRecord || !IsLibraryKey(pair.Key)) continue;
            var existing = Items[pair.Key] as JsonObject;
            // A key with an unsent edit is left for a later pass, so a local change is not
            // overwritten before it syncs.
            if (Pending.ContainsKey(pair.Key)) { complete = false; continue; }
            var merged = MergeRecord(pair.Key, existing, guestRecord);
            if (JsonNode.DeepEquals(existing, merged)) continue;
            complete = false;
            SetItem(pair.Key, merged);
            CollectionsVersion++;
            if (pair.Key.StartsWith("favorite:", StringComparison.Ordinal)) FavoritesVersion++;
        }
        if (complete)
        {
            // Only a successful, completed pass proves that progress from this
            // guest session has been copied. An interrupted pass keeps its
            // ownership marker so it can be resumed by the same account.
            state.Remove("guestImport");
            var guestMarker = Data.Read(GuestFile);
            if (Data.Text(guestMarker, "importOwner") == UserId)
            {
                guestMarker["importCompleted"] = true;
                Data.Save(GuestFile, guestMarker);
            }
        }
    }
    private static bool IsLibraryKey(string key) => key.StartsWith("favorite:", StringComparison.Ordinal) ||
        key.StartsWith("progress:", StringComparison.Ordinal);
    /// <summary>
    /// With no existing record the guest one wins, and an existing favorite is kept as it is. For
    /// progress, the record with the later viewed stamp wins, and on a tie the existing one wins.
    /// </summary>
    private static JsonObject MergeRecord(string key, JsonObject? existing, JsonObject guest)
    {
        if (existing == null) return guest;
        if (!key.StartsWith("progress:", StringComparison.Ordinal)) return existing;
        var guestFirst = Data.Number(guest, "viewed", 0) > Data.Number(existing, "viewed", 0);
        var latest = guestFirst ? guest : existing;
        var other = guestFirst ? existing : guest;
        // Episodes are combined only when both records share the same non-empty hash. For example,
        // if the latest has episode 2 and the other has episodes 1 and 2, the result takes 1 from
        // the other and 2 from the latest.
        if (Data.Text(latest, "hash").Length == 0 || Data.Text(latest, "hash") != Data.Text(other, "hash") ||
            other["episode_progress"] is not JsonObject otherEpisodes) return latest;
        var merged = latest.DeepClone().AsObject();
        if (merged["episode_progress"] is not JsonObject episodes)
            merged["episode_progress"] = episodes = new JsonObject();
        foreach (var pair in otherEpisodes)
            if (!episodes.ContainsKey(pair.Key)) episodes[pair.Key] = pair.Value?.DeepClone();
        return merged;
    }
    /// <summary>
    /// Returns null when no credential is stored or it cannot be decoded or unprotected, so login
    /// and sync then send no guest credential.
    /// </summary>
    private static string? ExistingGuestCredential()
    {
        var sealedCredential = Data.Text(Data.Read("guest-session.json"), "sealed");
        if (sealedCredential.Length == 0) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sealedCredential), null, DataProtectionScope.CurrentUser)); }
        catch (FormatException) { return null; }
        catch (CryptographicException) { return null; }
    }
    /// <summary>
    /// Builds the guest snapshot from history and favorites; an unchanged snapshot is not uploaded
    /// again.
    /// </summary>
    private async Task SyncGuest()
    {
        var snapshot = new JsonObject
        {
            ["history"] = new JsonArray(History.Take(GuestSyncItemLimit).Select(x => new JsonObject
            {
                ["title"] = CleanTitle((x["catalog_movie"] as JsonObject) ?? x),
                ["viewed"] = Data.Number(x, "viewed", 0),
                ["position"] = Data.Number(x, "position", 0),
                ["duration"] = Data.Number(x, "duration", 0)
            }).ToArray()),
            ["favorites"] = new JsonArray(Favorites.Take(GuestSyncItemLimit).Select(x => new JsonObject
            {
                ["title"] = CleanTitle(x),
                ["year"] = Data.Text(x, "year"),
                ["type"] = Data.Text(x, "type")
            }).ToArray())
        };
        var serialized = snapshot.ToJsonString();
        if (serialized == lastGuestSnapshot) return;
        var session = Data.Read("guest-session.json");
        string credential;
        if (Data.Text(session, "sealed") is { Length: 0 })
        {
            // A first upload creates a credential of 32 random bytes written as 64 lowercase hex
            // characters, and stores only its sealed form.
            credential = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var sealedCredential = ProtectedData.Protect(Encoding.UTF8.GetBytes(credential), null, DataProtectionScope.CurrentUser);
            session["sealed"] = Convert.ToBase64String(sealedCredential);
        }
        else
        {
            credential = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(Data.Text(session, "sealed")), null, DataProtectionScope.CurrentUser));
        }
        // The revision is saved before the upload, so a failed upload still uses up a number.
        var revision = Data.Number(session, "revision", 0) + 1;
        session["revision"] = revision;
        Data.Save("guest-session.json", session);
        snapshot["revision"] = revision;
        await api.UploadGuest(snapshot, credential);
        // Recorded only after the upload returns, so a failed upload is retried on the next Sync.
        lastGuestSnapshot = serialized;
    }
    /// <summary>
    /// Allowed only for one fixed account email, compared without regard to case. Returns true only
    /// when the response's "started" is "true".
    /// </summary>
    public async Task<bool> RebuildCatalog()
    {
        if (!Email.Equals("catalog.admin@mail.example", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Недостаточно прав.");
        return Data.Text(await api.Account("catalog-rebuild", new JsonObject(), token), "started", "") == "true";
    }
    /// <summary>
    /// Records older than the known remote revision are ignored, while an equal revision is applied
    /// again. The revision is recorded even when a local edit is pending, but then the local value
    /// is kept. A null value deletes the item.
    /// </summary>
    private void Accept(JsonObject record)
    {
        var key = Data.Text(record, "key");
        if (key.Length == 0 || Data.Number(record, "revision", 0) < Data.Number(Remote, key, 0)) return;
        var favoriteOrderChanged = key.StartsWith("favorite:", StringComparison.Ordinal) &&
            Data.Number(record, "revision", 0) > Data.Number(Remote, key, 0);
        Remote[key] = Data.Number(record, "revision", 0);
        if (Pending.ContainsKey(key)) return;
        if (favoriteOrderChanged) FavoritesVersion++;
        if (!JsonNode.DeepEquals(Items[key], record["value"])) CollectionsVersion++;
        if (record["value"] is JsonObject value) Items[key] = value.DeepClone();
        else Items.Remove(key);
    }
    /// <summary>
    /// Removes control characters and keeps at most 160 UTF-16 characters of the title.
    /// </summary>
    internal static string CleanTitle(JsonObject row) =>
        new(Data.Text(row, "title", "").Where(c => !char.IsControl(c)).Take(160).ToArray());
}
