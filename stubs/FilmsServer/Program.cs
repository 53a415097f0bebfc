// Stand-in for the program's own server (FilmsApi.Origin), which cannot be had here. It serves
// what the app calls, bound to 127.0.0.1 through --urls, with its data in memory: the catalogue
// (Catalog.cs, from catalog.json), accounts, library sync, devices, the remote-control relay, ads
// and guest history (Accounts.cs), the update manifest and package, images and the image relay
// (below), and the fixture of the app's --smoke-account self-tests (Fixture.cs). Routes that only
// the stand-in has live under stub/, besides the fixture routes the app itself names.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using FilmsServer;

var app = WebApplication.CreateBuilder(new WebApplicationOptions
    { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
var accounts = new Accounts();
var catalog = new Catalog(Path.Combine(AppContext.BaseDirectory, "catalog.json"));
using var relay = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
string published = "0.1.10";
bool corrupt = false;

// The absolute root the request came in on; catalogue art is made absolute with it.
static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}/";
static string Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ") ? value[7..].Trim() : "";
static async Task<JsonObject> Body(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? []; }
    catch (System.Text.Json.JsonException) { return []; }
}

app.UseStaticFiles();
app.MapGet("/", () => "FilmsServer stand-in");

app.MapPost("/api/account/{action}", async (string action, HttpRequest request) =>
    accounts.Handle(action, await Body(request), Bearer(request)));
app.MapPost("/mcp/devices/{action}", async (string action, HttpRequest request) =>
    accounts.Remote(action, await Body(request), Bearer(request)));
app.MapPost("/api/guest/history", async (HttpRequest request) =>
    accounts.GuestHistory(Bearer(request), await Body(request)));

app.MapGet("/api/catalog", (HttpRequest request) => catalog.List(request.Query, Origin(request)));
app.MapGet("/api/catalog/item", (string id, HttpRequest request) =>
    catalog.Item(id, Origin(request)) is { } item ? Results.Json(item) : Results.NotFound(new JsonObject { ["error"] = "not_found" }));
app.MapGet("/api/releases", (HttpRequest request) => new JsonObject { ["torrents"] = catalog.Releases(request.Query) });

// The package is built the same way on every call (fixed entry times), so the manifest's hash
// describes the bytes the package route sends.
static byte[] Package(string version)
{
    using var buffer = new MemoryStream();
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        foreach ((string name, string text) in new[] { ("version.txt", version), ("DradeVel.exe", $"DradeVel {version} placeholder") })
        {
            var entry = zip.CreateEntry(name);
            entry.LastWriteTime = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
            using var stream = entry.Open();
            stream.Write(Encoding.UTF8.GetBytes(text));
        }
    return buffer.ToArray();
}
app.MapGet("/api/windows/release", () =>
{
    byte[] package = Package(published);
    // A corrupt release announces the hash of other bytes than it serves.
    byte[] hashed = corrupt ? [.. package, 0] : package;
    return new JsonObject
    {
        ["version"] = published, ["label"] = published + " · 2026-12-01", ["date"] = "2026-12-01",
        ["size"] = package.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(hashed)),
        ["url"] = "api/windows/package?version=" + Uri.EscapeDataString(published)
    };
});
app.MapGet("/api/windows/package", (string version) => Results.Bytes(Package(version), "application/zip"));
app.MapPost("/stub/release", (HttpRequest request) =>
{
    published = request.Query["version"].ToString() is { Length: > 0 } version ? version : "0.1.10";
    corrupt = request.Query["corrupt"] == "1";
    return new JsonObject { ["ok"] = true, ["version"] = published };
});

// A small solid PNG whose colour comes from the name, so every poster differs.
static byte[] Png(string name)
{
    byte[] colour = SHA256.HashData(Encoding.UTF8.GetBytes(name))[..3];
    const int width = 16, height = 24;
    using var pixels = new MemoryStream();
    using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
        for (int y = 0; y < height; y++)
        {
            zlib.WriteByte(0);
            for (int x = 0; x < width; x++) zlib.Write(colour);
        }
    using var png = new MemoryStream();
    png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
    void Chunk(string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length); png.Write(number);
        png.Write(body);
        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc); png.Write(number);
    }
    byte[] header = new byte[13];
    BinaryPrimitives.WriteInt32BigEndian(header, width);
    BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
    header[8] = 8; header[9] = 2; // 8-bit RGB
    Chunk("IHDR", header); Chunk("IDAT", pixels.ToArray()); Chunk("IEND", []);
    return png.ToArray();
}
app.MapGet("/images/{name}.png", (string name) => Results.Bytes(Png(name), "image/png"));
// The relay fetches the image itself and passes its bytes on. The stand-in reaches no network
// but loopback, so any other host counts as unreachable.
app.MapGet("/api/image", async (string url) =>
{
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback) return Results.StatusCode(502);
    try
    {
        using var response = await relay.GetAsync(uri);
        if (!response.IsSuccessStatusCode) return Results.StatusCode(502);
        return Results.Bytes(await response.Content.ReadAsByteArrayAsync(),
            response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream");
    }
    catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { return Results.StatusCode(502); }
});

app.MapGet("/fixture-scenario", (string name) =>
{
    if (name is not ("complete" or "fallback" or "no_fill" or "disabled" or "cancel")) return Results.BadRequest();
    accounts.Scenario = name;
    return Results.Json(new JsonObject { ["ok"] = true });
});
app.MapGet("/fixture-offline", (string on) =>
{
    accounts.Offline = on == "1";
    return new JsonObject { ["ok"] = true };
});
app.MapGet("/stub/ad-events", (string email) => accounts.Listing(email, "events"));
app.MapGet("/stub/acks", (string email) => accounts.Listing(email, "acks"));
app.MapGet("/stub/guest-history", (string email) => accounts.Listing(email, "guests"));
app.MapPost("/stub/remote", async (string email, string? device_id, HttpRequest request) =>
    accounts.Queue(email, device_id, await Body(request)));

Fixture.Start(app, accounts);
app.Run();
