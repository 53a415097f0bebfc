// Part of the FilmsServer stand-in (see Program.cs): accounts, sessions, devices, library records,
// guest history, ad policy and events and the remote-control relay, in memory behind one lock.
using System.Security.Cryptography;
using System.Buffers.Text;
using System.Text.Json.Nodes;

namespace FilmsServer;

sealed class Accounts
{
    const int DeviceLimit = 5, PageLimit = 50, Iterations = 50_000;
    const string Administrator = "catalog.admin@mail.example";
    readonly object gate = new();
    readonly Dictionary<string, Account> byEmail = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (Account Account, string Device)> sessions = [];
    readonly Dictionary<string, Guest> guests = [];
    public volatile string Scenario = "complete";
    public volatile bool Offline;

    sealed class Account
    {
        public readonly string Id = Guid.NewGuid().ToString(), Email;
        // Only a salted PBKDF2 hash of the password is kept.
        readonly byte[] salt = RandomNumberGenerator.GetBytes(16), hash;
        public readonly List<Device> Devices = []; // the first one is the master
        public readonly Dictionary<string, JsonObject> Library = []; // key -> {key, revision, value}
        public readonly JsonArray Events = [], Acks = [];
        public long Revision;
        public Account(string email, string password) { Email = email; hash = Hash(password); }
        byte[] Hash(string password) => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        public bool Verifies(string password) => CryptographicOperations.FixedTimeEquals(Hash(password), hash);
    }
    sealed class Device(string id, string name)
    {
        public readonly string Id = id;
        public string Name = name, Label = name;
        public DateTime Polled = DateTime.MinValue;
        public readonly List<JsonNode?> Commands = [];
    }
    sealed class Guest { public long Revision; public JsonObject Snapshot = []; public Account? Owner; }

    static string Text(JsonObject body, string name) => body[name] is JsonValue value ? value.ToString() : "";
    static IResult Error(string code, int status) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);
    static IResult Ok(JsonObject? answer = null) => Results.Json(answer ?? new JsonObject { ["ok"] = true });
    static JsonObject User(Account account) => new() { ["id"] = account.Id, ["email"] = account.Email };

    /// <summary>Registers an account as the fixture's own accounts are made.</summary>
    public void Register(string email, string password, params (string Key, JsonObject Value)[] library)
    {
        lock (gate)
        {
            var account = byEmail[email] = new Account(email, password);
            foreach (var (key, value) in library) Put(account, key, value);
        }
    }

    /// <summary>Writes a record as a new revision of the account's library.</summary>
    public void Put(string email, string key, JsonObject? value)
    {
        lock (gate) if (byEmail.TryGetValue(email, out var account)) Put(account, key, value);
    }
    static JsonObject Put(Account account, string key, JsonNode? value) => account.Library[key] =
        new JsonObject { ["key"] = key, ["revision"] = ++account.Revision, ["value"] = value?.DeepClone() };

    public IResult Handle(string action, JsonObject body, string bearer)
    {
        lock (gate)
        {
            if (Offline) return Error("offline", 503);
            if (action is "register" or "login") return SignIn(body, action == "register");
            if (!sessions.TryGetValue(bearer, out var session)) return Error("session_expired", 401);
            var (account, device) = session;
            switch (action)
            {
                case "me": return Ok(new JsonObject { ["user"] = User(account) });
                case "logout": sessions.Remove(bearer); return Ok();
                case "sync": return Sync(account, body);
                case "devices": return Ok(Devices(account, device));
                case "remove-device":
                    if (account.Devices[0].Id != device) return Error("master_device_required", 403);
                    string target = Text(body, "targetDeviceId");
                    if (target == device || account.Devices.RemoveAll(x => x.Id == target) == 0) return Error("unknown_device", 404);
                    // A removed device is signed out everywhere at once.
                    foreach (var token in sessions.Where(x => x.Value.Account == account && x.Value.Device == target).Select(x => x.Key).ToList())
                        sessions.Remove(token);
                    return Ok(Devices(account, device));
                case "ad-policy":
                    return Ok(new JsonObject
                    {
                        ["enabled"] = Scenario != "disabled", ["page"] = "/ads/player.html",
                        ["timeout_ms"] = 15000, ["scenario"] = Scenario
                    });
                case "ad-session" or "ad-event":
                    account.Events.Add(new JsonObject { ["route"] = action, ["body"] = body.DeepClone() });
                    return Ok();
                case "catalog-rebuild":
                    return account.Email.Equals(Administrator, StringComparison.OrdinalIgnoreCase)
                        ? Ok(new JsonObject { ["started"] = true }) : Error("forbidden", 403);
                default: return Error("unknown_action", 404);
            }
        }
    }

    IResult SignIn(JsonObject body, bool register)
    {
        string email = Text(body, "email").Trim(), password = Text(body, "password"), deviceId = Text(body, "deviceId");
        if (!email.Contains('@') || password.Length == 0 || deviceId.Length == 0) return Error("invalid_request", 400);
        Account? account;
        if (register)
        {
            if (byEmail.ContainsKey(email)) return Error("email_registered", 409);
            account = new Account(email, password);
        }
        else if (!byEmail.TryGetValue(email, out account) || !account.Verifies(password)) return Error("invalid_credentials", 401);
        var device = account.Devices.Find(x => x.Id == deviceId);
        if (device == null)
        {
            if (account.Devices.Count >= DeviceLimit) return Error("device_limit", 403);
            account.Devices.Add(device = new Device(deviceId, Text(body, "device")));
        }
        byEmail[email] = account;
        Link(account, Text(body, "guestCredential"));
        // 32 random bytes in base64url without padding: 43 characters.
        string token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        sessions[token] = (account, deviceId);
        return Ok(new JsonObject { ["user"] = User(account), ["token"] = token });
    }

    // A guest's uploads belong to the first account that signs in with its credential.
    void Link(Account account, string credential)
    {
        if (credential.Length == 0) return;
        if (!guests.TryGetValue(credential, out var guest)) guests[credential] = guest = new Guest();
        guest.Owner ??= account;
    }

    IResult Sync(Account account, JsonObject body)
    {
        var acks = new JsonArray();
        foreach (var operation in body["operations"] as JsonArray ?? [])
        {
            if (operation is not JsonObject edit || Text(edit, "key") is not { Length: > 0 } key) continue;
            account.Library.TryGetValue(key, out var current);
            // An edit made on an older revision than the stored one still wins, except a progress
            // edit against a viewing that is later than its own: then the stored record is acked.
            bool stale = current != null && (long)current["revision"]! > (long.TryParse(Text(edit, "base"), out long b) ? b : 0)
                && key.StartsWith("progress:") && Viewed(current["value"]) > Viewed(edit["value"]);
            if (!stale) current = Put(account, key, edit["value"]);
            acks.Add(new JsonObject { ["id"] = Text(edit, "id"), ["record"] = current!.DeepClone() });
        }
        Link(account, Text(body, "guestCredential"));
        long cursor = long.TryParse(Text(body, "cursor"), out long c) ? c : 0;
        var changes = account.Library.Values.Where(x => (long)x["revision"]! > cursor)
            .OrderBy(x => (long)x["revision"]!).Take(PageLimit + 1).ToList();
        bool more = changes.Count > PageLimit;
        if (more) changes.RemoveAt(PageLimit);
        return Ok(new JsonObject
        {
            ["acks"] = acks,
            ["changes"] = new JsonArray([.. changes.Select(x => x.DeepClone())]),
            ["cursor"] = changes.Count > 0 ? (long)changes[^1]["revision"]! : cursor,
            ["more"] = more
        });
    }
    static long Viewed(JsonNode? value) =>
        value is JsonObject record && long.TryParse(Text(record, "viewed"), out long viewed) ? viewed : 0;

    static JsonObject Devices(Account account, string current) => new()
    {
        ["devices"] = new JsonArray([.. account.Devices.Select((x, index) => new JsonObject
            { ["id"] = x.Id, ["name"] = x.Name, ["current"] = x.Id == current, ["master"] = index == 0 })]),
        ["limit"] = DeviceLimit
    };

    public IResult Remote(string action, JsonObject body, string bearer)
    {
        lock (gate)
        {
            if (!sessions.TryGetValue(bearer, out var session)) return Error("session_expired", 401);
            var (account, id) = session;
            var device = account.Devices.First(x => x.Id == id);
            switch (action)
            {
                case "poll":
                    device.Polled = DateTime.UtcNow;
                    var commands = new JsonArray([.. device.Commands]);
                    device.Commands.Clear();
                    return Ok(new JsonObject { ["commands"] = commands });
                case "ack":
                    account.Acks.Add(body.DeepClone());
                    return Ok();
                case "manage" when Text(body, "action") == "list":
                    return Ok(new JsonObject
                    {
                        ["devices"] = new JsonArray([.. account.Devices.Select(x => new JsonObject
                        {
                            ["device_id"] = x.Id, ["id"] = x.Id, ["name"] = x.Label, ["current"] = x == device,
                            ["online"] = DateTime.UtcNow - x.Polled < TimeSpan.FromSeconds(30)
                        })])
                    });
                case "manage" when Text(body, "action") == "rename":
                    var target = account.Devices.Find(x => x.Id == Text(body, "device_id"));
                    string name = Text(body, "name").Trim();
                    if (target == null) return Error("unknown_device", 404);
                    // The name is what a voice assistant calls the device, so it must be unique.
                    if (name.Length == 0 || account.Devices.Any(x => x != target && x.Label.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        return Error("invalid_name", 400);
                    target.Label = name;
                    return Ok();
                default: return Error("unknown_action", 404);
            }
        }
    }

    /// <summary>Queues a command for a device, by default the one that polled last.</summary>
    public IResult Queue(string email, string? deviceId, JsonObject command)
    {
        lock (gate)
        {
            var device = byEmail.GetValueOrDefault(email)?.Devices
                .Where(x => string.IsNullOrEmpty(deviceId) ? x.Polled > DateTime.MinValue : x.Id == deviceId)
                .MaxBy(x => x.Polled);
            if (device == null) return Error("unknown_device", 404);
            device.Commands.Add(command);
            return Ok(new JsonObject { ["ok"] = true, ["device_id"] = device.Id });
        }
    }

    public IResult GuestHistory(string credential, JsonObject body)
    {
        if (credential.Length == 0) return Error("unauthorized", 401);
        lock (gate)
        {
            if (!guests.TryGetValue(credential, out var guest)) guests[credential] = guest = new Guest();
            // Uploads can arrive out of order; only a newer revision replaces the kept one.
            long revision = long.TryParse(Text(body, "revision"), out long r) ? r : 0;
            if (revision > guest.Revision) { guest.Revision = revision; guest.Snapshot = (JsonObject)body.DeepClone(); }
            return Ok(new JsonObject { ["ok"] = true, ["revision"] = guest.Revision });
        }
    }

    /// <summary>What the stub/ routes list for an account: its ad events, acks or linked guest uploads.</summary>
    public IResult Listing(string email, string kind)
    {
        lock (gate)
        {
            if (!byEmail.TryGetValue(email, out var account)) return Error("unknown_account", 404);
            JsonNode list = kind switch
            {
                "events" => account.Events.DeepClone(),
                "acks" => account.Acks.DeepClone(),
                _ => new JsonArray([.. guests.Values.Where(x => x.Owner == account).Select(x => x.Snapshot.DeepClone())])
            };
            return Ok(new JsonObject { [kind] = list });
        }
    }
}
