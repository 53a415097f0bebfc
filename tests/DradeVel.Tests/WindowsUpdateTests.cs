/*
 * Tests WindowsUpdate against the stub release server from the shared fixture. The constructor
 * redirects the updater's static api field to the fixture, and each test publishes a release on
 * the stub before calling Check, so the stub's current release is shared state across the tests.
 * The tests cover which version is offered, whether a downloaded package is kept and how
 * cancellation works during the hand-off, and the ready signal between the installer and the
 * waiting process.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using DradeVel.Windows;

namespace DradeVel.Tests;

public class WindowsUpdateTests : IClassFixture<FilmsServerFixture>
{
    static readonly HttpClient http = new();
    readonly FilmsServerFixture server;
    static string Updates => Path.Combine(Data.Root, "updates");

    public WindowsUpdateTests(FilmsServerFixture server)
    {
        this.server = server;
        // The field is static, so every test in the class uses this one fixture API; reflection
        // fails if the field is renamed.
        typeof(WindowsUpdate).GetField("api", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, server.Api());
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws if the stub rejects the query, which stops a test before it
    /// checks a stale release.
    /// </summary>
    async Task Publish(string query) => (await http.PostAsync(server.Url + "stub/release?" + query, null)).EnsureSuccessStatusCode();

    /// <summary>Reports synchronously, so a test can act at an exact stage.</summary>
    sealed class Steps(Action<WindowsUpdate.Stage> step) : IProgress<WindowsUpdate.Stage>
    {
        public void Report(WindowsUpdate.Stage value) => step(value);
    }

    /// <summary>
    /// Counts the temporary installer folders so a test can show that no installer copy was
    /// created.
    /// </summary>
    static int Installers() => Directory.GetDirectories(Path.GetTempPath(), "DradeVelInstaller-*").Length;

    [Fact]
    public async Task NewerReleaseIsOfferedAndTheCurrentOneIsNot()
    {
        await Publish("version=0.1.11");
        var release = await WindowsUpdate.Check();
        Assert.True(Version.Parse(release.Version) > WindowsUpdate.CurrentVersion);
        Assert.Equal("Выпуск от 01.12.2026", release.DateLabel);
        Assert.StartsWith(server.Url + "api/windows/package", release.Url);
        await Publish("version=0.1.10");
        Assert.Equal(WindowsUpdate.CurrentVersion, Version.Parse((await WindowsUpdate.Check()).Version));
    }

    [Fact]
    public async Task PackageIsKeptOnlyWhenItMatchesTheManifest()
    {
        int installers = Installers();
        await Publish("version=0.1.11&corrupt=1");
        var corrupt = await WindowsUpdate.Check();
        await Assert.ThrowsAsync<InvalidDataException>(() => WindowsUpdate.DownloadAndHandOff(corrupt, new Steps(_ => { }), CancellationToken.None));
        // The trailing wildcard also matches partial download files, so a rejected package must
        // leave nothing behind.
        Assert.Empty(Directory.GetFiles(Updates, "DradeVel-0.1.11.zip*"));

        // A sound package is saved; cancelling as the hand-off begins stops it before any copy is made.
        await Publish("version=0.1.11");
        var release = await WindowsUpdate.Check();
        using var cancel = new CancellationTokenSource();
        var percents = new List<int?>();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => WindowsUpdate.DownloadAndHandOff(release,
            new Steps(stage => { percents.Add(stage.Percent); if (stage.Percent is null) cancel.Cancel(); }), cancel.Token));
        // The last report is the null-percent stage that triggers cancellation, so the report
        // before it must show the download finished at 100.
        Assert.Equal(100, percents[^2]);
        using (var zip = ZipFile.OpenRead(Path.Combine(Updates, "DradeVel-0.1.11.zip")))
            Assert.Equal("0.1.11", new StreamReader(zip.GetEntry("version.txt")!.Open()).ReadToEnd().Trim());
        Assert.Equal(installers, Installers());
    }

    [Fact]
    public async Task HandOffSignalReachesTheWaitingSide()
    {
        string token = Guid.NewGuid().ToString("N");
        Task waiting = WindowsUpdate.WaitReady(token, Process.GetCurrentProcess(), CancellationToken.None);
        // The wait must still be pending after half a second without a signal.
        await Task.Delay(500);
        Assert.False(waiting.IsCompleted);
        WindowsUpdate.SignalReady(token);
        await waiting.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Empty(Directory.GetFiles(Updates, token + "*"));

        // An installer that ends without signalling fails the wait instead of leaving it hanging.
        using var gone = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        await gone.WaitForExitAsync();
        // The process has already exited and its token was never signalled, so the wait has to
        // fail.
        await Assert.ThrowsAsync<IOException>(() => WindowsUpdate.WaitReady(Guid.NewGuid().ToString("N"), gone, CancellationToken.None));
    }
}
