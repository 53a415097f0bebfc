using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using DradeVel.Windows;

namespace DradeVel.Tests;

/// <summary>Starts the stand-in server (stubs/FilmsServer) on a free loopback port for a test class.</summary>
public sealed class FilmsServerFixture : IDisposable
{
    readonly Process process;
    public string Url { get; }

    public FilmsServerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        string dll = Path.Combine(Repository, "stubs", "FilmsServer", "bin", "Debug", "net10.0", "FilmsServer.dll");
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in new[] { dll, "--urls", Url }) start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        using var http = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try { if (http.GetAsync(Url).Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("The FilmsServer stand-in did not start.");
    }

    internal static string Repository
    {
        get
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }

    /// <summary>A FilmsApi whose client talks to this stand-in instead of FilmsApi.Origin.</summary>
    internal FilmsApi Api()
    {
        var api = new FilmsApi();
        var client = (HttpClient)typeof(FilmsApi).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(api)!;
        client.BaseAddress = new Uri(Url);
        return api;
    }

    /// <summary>
    /// Calls one of the stand-in's own routes (stub/..., fixture-...) and reads its JSON answer; with
    /// a body the call is a POST.
    /// </summary>
    internal JsonObject Stub(string path, JsonObject? body = null)
    {
        using var http = new HttpClient { BaseAddress = new Uri(Url) };
        using var response = body == null ? http.GetAsync(path).Result
            : http.PostAsync(path, new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json")).Result;
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!.AsObject();
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(entireProcessTree: true);
        process.Dispose();
    }
}

/// <summary>
/// Tests that use LibraryState share one stand-in and the data folder's shared files
/// (installation.json, account.json, library-guest.json, guest-session.json), so they run one at a time.
/// </summary>
[CollectionDefinition("library", DisableParallelization = true)]
public sealed class LibraryCollection : ICollectionFixture<FilmsServerFixture>;
