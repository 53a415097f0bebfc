/*
 * Sends every server call through one HttpClient with a 25-second timeout and redirects turned
 * off. Its base address is either the public origin or a loopback server on the smoke account
 * port. `Get` reads plain JSON, `Account` posts to account actions and turns server error codes
 * into readable messages, `Remote` posts device commands, and `UploadGuest` sends guest history. A
 * rejected session surfaces as `AccountSessionExpired`. That type derives from IOException, so a
 * handler meant for it must come before a general IOException handler.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DradeVel.Windows;

internal sealed class FilmsApi
{
    public static readonly Uri Origin = new("https://films.example/");
    private readonly HttpClient client;

    public FilmsApi()
    {
        // With redirects off, a 3xx response is returned as is and counts as a failure in the
        // status checks below.
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(25) };
        client.BaseAddress = Data.SmokeAccountPort > 0
            ? new Uri($"http://127.0.0.1:{Data.SmokeAccountPort}/") : Origin;
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"DradeVel/{WindowsUpdate.CurrentVersion} Windows");
    }

    /// <summary>The server this client talks to: the public origin, or the local one in smoke account mode.</summary>
    public string ServerAddress => client.BaseAddress!.ToString();

    /// <summary>Whether this computer is on a network at all; without one the server is not the cause of a failure.</summary>
    public string NetworkAvailability => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()
        ? "Сеть подключена" : "Нет подключения к сети";

    /// <summary>
    /// A non-2xx status throws HttpRequestException before the body is read. A JSON body of null
    /// gives an empty object.
    /// </summary>
    public async Task<JsonObject> Get(string path, CancellationToken token)
    {
        using HttpResponseMessage response = await client.GetAsync(path, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonObject>(token) ?? new JsonObject();
    }

    /// <summary>
    /// An empty bearer sends no Authorization header, as needed for sign-in or registration.
    /// </summary>
    public async Task<JsonObject> Account(string action, JsonObject body,
        string bearer = "", CancellationToken token = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/account/{action}")
            { Content = JsonContent.Create(body) };
        if (bearer.Length > 0) request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", bearer);
        using HttpResponseMessage response = await client.SendAsync(request, token);
        JsonObject result;
        // The body is parsed before the status is checked, so error codes can be read from failed
        // responses. A non-JSON body becomes an IOException carrying the HTTP status.
        try { result = await response.Content.ReadFromJsonAsync<JsonObject>(token) ?? new JsonObject(); }
        catch (JsonException) { throw new IOException($"Сервер аккаунта ответил HTTP {(int)response.StatusCode}."); }
        if (!response.IsSuccessStatusCode)
        {
            // Checked before the message mapping, so callers can catch this type and ask for
            // sign-in again.
            if (result.Text("error") == "session_expired") throw new AccountSessionExpired();
            string message = result.Text("error") switch
            {
                "invalid_credentials" => "Неверная почта или пароль.",
                "email_registered" => "Эта почта уже зарегистрирована.",
                "device_limit" => "Достигнут лимит устройств. Освободите место с мастер-устройства.",
                "master_device_required" => "Удалять устройства может только мастер-устройство.",
                _ => $"Аккаунт недоступен (HTTP {(int)response.StatusCode})."
            };
            throw new IOException(message);
        }
        return result;
    }

    /// <summary>
    /// Unlike `Account`, this does not read the error body. A 401 becomes a session expiry, and any
    /// other failure throws HttpRequestException.
    /// </summary>
    public async Task<JsonObject> Remote(string action, JsonObject body,
        string bearer, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"mcp/devices/{action}")
            { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using HttpResponseMessage response = await client.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new AccountSessionExpired();
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonObject>(ct) ?? new JsonObject();
    }

    public async Task UploadGuest(JsonObject body, string credential)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/guest/history")
        {
            Content = JsonContent.Create(body, options: new JsonSerializerOptions
                { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        using HttpResponseMessage response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
}

/// <summary>The server no longer accepts the session token; the user has to sign in again.</summary>
internal sealed class AccountSessionExpired() : IOException("Сеанс истёк. Войдите снова.");
