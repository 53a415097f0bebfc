/*
 * Handles the window's remote-control side and a self-test of the advertising preroll. A
 * timer-driven poll sends the current UI and playback status to the library's remote endpoint and
 * receives queued commands stamped with timing data. Each command goes to ExecuteRemote, and
 * results are reported through RemoteAck. NavigateRemote switches the catalog section or the
 * details view, and PrepareRemote turns a release into a Playback by picking one video file and
 * optionally warming its stream. The remotePolling flag stops polls from overlapping, and a change
 * of library user discards the prepared command and the stored timings.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using Point = System.Windows.Point;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using static DradeVel.Windows.WindowsUpdate;

namespace DradeVel.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// True while a remote navigation is still in progress; RemoteUiState reports it and
    /// NavigateRemote clears it once the target screen is shown.
    /// </summary>
    bool remoteUiLoading;
    /// <summary>
    /// Cancelled when the logged-in user changes and when the window closes.
    /// </summary>
    CancellationTokenSource? remoteOperation;
    /// <summary>
    /// remotePolling blocks a second PollRemote from starting while one is running; remotePreparing
    /// makes RemoteStatus report the "preparing" state.
    /// </summary>
    bool remotePolling, remotePreparing;
    (string CommandId, Playback Playback, long Season, long Deadline)? remotePrepared;
    Action? refreshVisibleArtwork;
    NetworkAvailabilityChangedEventHandler? artworkNetworkChanged;
    readonly LibraryState library;
    Action? back;
    CancellationTokenSource? categoryWarmup;
    DateTime categoryWarmupAt;
    Action? suspendGallery;
    Func<Task>? refreshFavorites;
    bool ignoreSearchFilters;
    TextBox? searchField;
    TextBlock? searchFilters;
    Button? clearSearchFilters;
    bool fullscreenVideo, updating, stopping, checkingRelease;
    Release? checkedRelease;
    long closeDeadline;
    PrerollSession? pendingPreroll, activePreroll;
    LibVLC? vlc;
    LibVLCSharp.Shared.MediaPlayer? player;
    LibVLCSharp.Shared.Media? media;
    Playback? playback;
    TextBlock? playerClock, playerStats, playerState;
    Slider? playerSeek;
    ComboBox? audioChoices;
    StackPanel? playerControls;
    Grid? playerOverlay;
    LibVLCSharp.WPF.VideoView? playerView;
    bool playerBuffering;
    Popup? episodeChoices;
    CancellationTokenSource? episodeSwitch;
    bool inlineEpisodeLoading;
    double inlineEpisodeProgress;
    long? inlinePeers;
    TextBlock? inlineBufferText;
    ProgressBar? inlineBufferBar;
    Border? inlineBuffer;
    Point lastVideoPointer;
    long hideControlsAt, resumeAt;
    bool changingSeek, updatingTracks;
    int seconds;
    bool taskbarMarked;

    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out CursorPoint point);
    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint window, out NativeRect bounds);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Runs each preroll scenario against a local fixture server and stores one boolean per mode in
    /// result. Any exception is recorded under "error", and the report is saved and the window
    /// closed in every case.
    /// </summary>
    async Task SmokePreroll()
    {
        var result = new JsonObject();
        try
        {
            // Logs in first so library.UserId is set, because the per-user advertising file read
            // below is named after it.
            await library.Login("ads-smoke@example.invalid", "synthetic-ad-test-password");
            StartupCover.Visibility = Visibility.Collapsed;
            Shell.IsHitTestVisible = true;
            Grid screen = new();
            Page("Проверка рекламы", screen, () => { }, false, true, false);
            JsonObject movie = new() { ["catalog_id"] = "movie-ad-fixture", ["title"] = "Тестовый фильм" };
            using HttpClient http = new();
            string root = $"http://127.0.0.1:{Data.SmokeAccountPort}";
            // Copies the player assets from the fixture server into an ads-fixture folder under
            // Data.Root, keeping their layout; for example /ads/player.js becomes ads/player.js.
            string fixture = Path.Combine(Data.Root, "ads-fixture"); Directory.CreateDirectory(Path.Combine(fixture, "ads"));
            foreach ((string remote, string local) in new[] { ("/ads/player.html", "player.html"), ("/ads/player.js", "ads/player.js"), ("/fixture-ima.js", "fixture-ima.js") })
                await File.WriteAllTextAsync(Path.Combine(fixture, local), await http.GetStringAsync(root + remote));
            // When this environment variable equals "1", only the "complete" case runs.
            bool realAd = Environment.GetEnvironmentVariable("BEAVER_REAL_AD_TEST") == "1";
            string[] cases = realAd ? ["complete"] : ["complete", "fallback", "no_fill", "disabled", "cancel"];
            foreach (string mode in cases)
            {
                // Selects the server's scenario, then forces the ads configuration to reload so
                // the preroll sees it.
                await http.GetStringAsync(root + "/fixture-scenario?name=" + mode);
                await library.Ads.Refresh(true);
                if (mode == "complete")
                    await http.GetStringAsync(root + "/fixture-offline?on=1");
                using var ad = new PrerollSession(library, 100);
                using CancellationTokenSource cancel = new(TimeSpan.FromSeconds(25));
                Task task = ad.Run(screen, movie, mode, cancel.Token);
                bool warmReady = false;
                // warmReady turns true after 150 ms. bufferedWhileAdPending is true only if the ad
                // task is still running at that point.
                Task warm = Task.Run(async () => { await Task.Delay(150); warmReady = true; });
                if (mode == "complete")
                {
                    await warm;
                    result["bufferedWhileAdPending"] = warmReady && !task.IsCompleted;
                }
                if (mode == "cancel")
                    cancel.CancelAfter(300);
                bool cancelled = false;
                // Cancellation is the expected outcome only in "cancel" mode; other exceptions
                // reach the outer catch and end the run.
                try { await task; }
                catch (OperationCanceledException) { cancelled = true; }
                await warm;
                if (mode == "complete")
                {
                    // Simulates content playback after the ad so that content events enter the
                    // queue.
                    ad.Event("content_start");
                    ad.Event("content_complete");
                }
                if (mode == "complete")
                {
                    // After 200 ms, checks that the user's advertising file holds a non-empty
                    // queue, then brings the server back online and flushes the queue.
                    await Task.Delay(200);
                    result["queuedWhileNASUnavailable"] = Data.Read("advertising-" + library.UserId + ".json")["queue"] is JsonArray { Count: > 0 };
                    await http.GetStringAsync(root + "/fixture-offline?on=0");
                    await library.Ads.Flush();
                }
                // A mode passes if it was cancelled in "cancel" mode and was not cancelled in
                // every other mode. SurfaceRemoved checks that the ad left no children on the
                // screen grid.
                result[mode] = mode == "cancel" ? cancelled : !cancelled;
                result[mode + "SurfaceRemoved"] = screen.Children.Count == 0;
            }
            // Waits, then flushes again so events queued late are sent before the report is
            // written.
            await Task.Delay(1000);
            await library.Ads.Flush();

        }
        catch (Exception ex) { result["error"] = ex.ToString(); }
        Data.Save("ad-smoke.json", result);
        Close();
    }
    /// <summary>
    /// genre is sent as an integer, and an unparsable value becomes 0.
    /// </summary>
    JsonObject RemoteUiState() => new()
    {
        ["screen"] = remoteUiScreen, ["content_id"] = remoteUiContent, ["command_id"] = remoteUiCommand,
        ["loading"] = remoteUiLoading,
        ["filters"] = new JsonObject { ["country"] = country, ["genre_id"] = int.TryParse(genre, out int g) ? g : 0, ["years"] = CatalogUi.YearArray(years), ["sort"] = SortFor(section) }
    };

    /// <summary>
    /// Only "details" or an id listed in the "sections" rows is accepted; any other screen throws
    /// before playback is saved and stopped.
    /// </summary>
    async Task NavigateRemote(JsonObject payload, string id, CancellationToken ct)
    {
        string screen = Data.Text(payload, "screen");
        if (screen != "details" && !CatalogUi.Rows("sections").Any(x => Data.Text(x, "id") == screen))
            throw new IOException("Неизвестный раздел");
        SavePlayback(false); StopPlayer();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (episodeChoices?.IsOpen == true) episodeChoices.IsOpen = false;
        // Records the command id and marks the UI as loading before the switch, so a status sent
        // in the meantime shows the navigation as unfinished.
        remoteUiCommand = id; remoteUiContent = ""; remoteUiLoading = true;
        if (screen == "details")
        {
            // Takes a deep copy so the movie node does not stay attached to the command payload.
            JsonObject movie = (payload["movie"] as JsonObject)?.DeepClone().AsObject() ?? throw new IOException("movie_missing");
            ShowDetails(movie); remoteUiScreen = screen; remoteUiContent = Data.Text(movie, "catalog_id"); remoteUiLoading = false;
        }
        else
        {
            section = screen; query = ""; SearchToolbar.Visibility = Visibility.Collapsed;
            if (payload["filters"] is JsonObject filters)
            {
                // Reset is applied first, so keys present in the same payload override it; for
                // example, reset plus a country gives that country with genre "0" and years
                // cleared.
                if (Data.Text(filters, "reset") == "true") { country = ""; genre = "0"; years = ""; settings["sort_" + section] = DefaultSort(section); }
                if (filters.ContainsKey("country")) country = Data.Text(filters, "country");
                if (filters.ContainsKey("genre_id")) genre = filters["genre_id"]!.ToString();
                // A years array such as [2020,2021] is joined to "2020,2021" before
                // CatalogUi.Years parses it.
                if (filters["years"] is JsonArray y) years = CatalogUi.Years(string.Join(",", y.Select(x => x!.ToString())));
                if (filters.ContainsKey("sort")) settings["sort_" + section] = Data.Text(filters, "sort");
                SaveCatalogFilters();
                ignoreSearchFilters = false;
            }
            SetNavigation();
            await LoadCatalog();
            ct.ThrowIfCancellationRequested();
            // LoadCatalog must have set remoteUiScreen to this screen and cleared the loading
            // flag; otherwise the command fails with an IOException.
            if (remoteUiScreen != screen || remoteUiLoading) throw new IOException("Каталог не подтвердил открытие");
        }
        // Yields to the dispatcher at Loaded priority so layout finishes before the matching tab
        // is focused.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded); ct.ThrowIfCancellationRequested();
        if (screen != "details")
        {
            // Picks the first navigation or tools button whose Tag equals the screen id.
            var tab = Navigation.Children.OfType<Button>().Concat(Tools.Children.OfType<Button>())
                .FirstOrDefault(x => x.Tag as string == screen);
            if (tab is not null) { tab.Focus(); Keyboard.Focus(tab); }
        }
    }

    JsonObject RemoteStatus()
    {
        // State priority is preparing, then idle when there is no player, then playing or paused.
        // Negative times are clamped to 0, volume defaults to 100, and season and episode are
        // derived from the playback path and index.
        return new JsonObject
        {
            ["ui"] = RemoteUiState(),
            ["state"] = remotePreparing ? "preparing" : player is null ? "idle" : player.IsPlaying ? "playing" : "paused",
            ["content_id"] = playback?.Movie is { } movie ? Data.Text(movie, "catalog_id") : "",
            ["title"] = playback?.Movie is { } current ? Data.Text(current, "title") : "",
            ["position_ms"] = Math.Max(0, player?.Time ?? 0), ["duration_ms"] = Math.Max(0, player?.Length ?? 0),
            ["volume"] = player?.Volume ?? 100, ["index"] = playback?.Index ?? 0,
            ["file"] = playback?.Path ?? "", ["season"] = playback is { } s ? Episode(s.Path, s.Index).Season : 0,
            ["episode"] = playback is { } e ? Episode(e.Path, e.Index).Episode : 0,
            ["release"] = playback?.Release.DeepClone()
        };
    }

    void StartRemoteControl()
    {
        // The timer polls on every tick. Polling starts once the window has loaded, but not in
        // SmokeMode, and stops on close together with the cancellation of pending work.
        remoteTick.Tick += (_, _) => PollRemote();
        Loaded += (_, _) => { if (!SmokeMode) { remoteTick.Start(); PollRemote(); } };
        Closed += (_, _) => { remoteTick.Stop(); remoteOperation?.Cancel(); remoteLifetime.Cancel(); };
    }

    async Task PollRemote()
    {
        // Skips the poll if one is already running, the window is stopping, or no user is logged
        // in (empty UserId).
        if (remotePolling || stopping || library.UserId.Length == 0) return;
        remotePolling = true;
        try
        {
            if (remoteUser != library.UserId)
            {
                remoteOperation?.Cancel();
                remotePrepared = null; remoteTimings.Clear(); remoteUser = library.UserId;
            }
            if (remotePrepared is { } prepared && prepared.Deadline < Environment.TickCount64)
                remotePrepared = null;
            // The user is captured so commands from a poll that finishes after a logout or user
            // switch are discarded below.
            string polledUser = library.UserId;
            JsonObject pollBody = new() { ["platform"] = "windows", ["name"] = Environment.MachineName + " · Windows", ["limited"] = LightProfile, ["capabilities"] = new JsonArray { "play", "prepare", "commit", "cancel_prepare", "pause", "resume", "stop", "seek", "volume", "next", "previous", "navigate" }, ["status"] = RemoteStatus() };
            // The request runs off the UI thread. Each command is stamped with the receive tick,
            // wall-clock milliseconds and round trip; for example, began 1000 and finished 1250
            // give _poll_rtt 250.
            var result = await Task.Run(async () =>
            {
                long began = Environment.TickCount64;
                JsonObject value = await library.RemoteRequest("poll", pollBody, remoteLifetime.Token).ConfigureAwait(false);
                long finished = Environment.TickCount64, wall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach (JsonObject command in Data.Rows(value, "commands")) { command["_received_tick"] = finished; command["_received_at"] = wall; command["_poll_rtt"] = finished - began; }
                return value;
            });
            // Network, IO and cancellation errors are swallowed so the next tick simply retries;
            // the finally block always releases the polling flag.
            if (polledUser != library.UserId) return;
            foreach (JsonObject command in Data.Rows(result, "commands"))
                ExecuteRemote(command, polledUser);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException) { }
        finally { remotePolling = false; }
    }

    async Task RemoteAck(string id, string status, string user, string error = "", bool preparationOpened = false)
    {
        // Acks are dropped if the user changed since the command arrived or the window is
        // stopping.
        if (library.UserId != user || stopping) return;
        try
        {
            JsonObject body = new() { ["command_id"] = id, ["status"] = status, ["state"] = RemoteStatus(), ["error"] = error };
            if (preparationOpened)
                body["state"]!["preparation_opened"] = true;
            // The timing is sent with every ack but removed only after a final status, so an
            // "accepted" ack keeps it for the later final ack.
            if (remoteTimings.TryGetValue(id, out RemoteCommandTiming? timing))
                body["timing"] = timing.ForSend(status != "accepted");
            await library.RemoteRequest("ack", body, remoteLifetime.Token);
            if (status != "accepted") remoteTimings.Remove(id);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException) { }
    }

    async Task<Playback> PrepareRemote(JsonObject payload, CancellationToken ct, bool warm = true)
    {
        JsonObject movie = payload["movie"]?.DeepClone().AsObject() ?? throw new IOException("movie_missing");
        JsonObject release = payload["release"]?.DeepClone().AsObject() ?? throw new IOException("release_missing");
        string magnet = Data.Text(release, "magnet");
        // The gate serialises engine.Prepare calls and is released in finally, even on failure or
        // cancellation.
        await preparationGate.WaitAsync(ct);
        JsonObject status;
        try { status = await engine.Prepare(magnet, settings, _ => { }, ct); }
        finally { preparationGate.Release(); }
        // Keeps only video files and sorts them by the (season, episode) pair from Episode,
        // comparing season first.
        JsonObject[] files = [.. Data.Rows(status, "file_stats").Where(f => Data.Video(Data.Text(f, "path"))).OrderBy(f => Episode(Data.Text(f, "path"), Data.Number(f, "id")))];
        if (files.Length == 0) throw new IOException("no_video_files");
        long season = Data.Number(payload, "season"), episode = Data.Number(payload, "episode"), index = Data.Number(payload, "index");
        string path = Data.Text(payload, "file");
        // A positive index matches the file id, and the path too if one is given. Otherwise a
        // positive episode matches the episode number, and the season unless it is 0; season 0
        // with episode 3 takes the first file with episode 3 in any season.
        int selected = Array.FindIndex(files, f =>
        {
            if (index > 0)
                return Data.Number(f, "id") == index && (path.Length == 0 || Data.Text(f, "path") == path);
            if (episode <= 0) return false;
            var (fileSeason, fileEpisode) = Episode(Data.Text(f, "path"), Data.Number(f, "id"));
            return fileEpisode == episode && (season == 0 || fileSeason == season);
        });
        // An explicit index or episode that matches no file is an error, not a fallback.
        if (selected < 0 && (episode > 0 || index > 0))
            throw new IOException("episode_not_found");
        // A series with several files and no choice needs the caller to name an episode.
        if (selected < 0 && Data.Text(movie, "type") == "tv" && files.Length > 1)
            throw new IOException("episode_required");
        if (selected < 0)
        {
            // Falls back to the longest file whose path has none of these sample, trailer or bonus
            // words; if every file has one, it takes the longest overall.
            JsonObject selectedFile = files.Where(f => !Regex.IsMatch(Data.Text(f, "path"), "(?i)(?:sample|trailer|bonus|трейлер|бонус)"))
                .OrderByDescending(f => Data.Number(f, "length")).FirstOrDefault() ?? files.OrderByDescending(f => Data.Number(f, "length")).First();
            selected = Array.IndexOf(files, selectedFile);
        }
        Playback playback = new(movie, release, status, files, selected);

        // Preloads the "preload" setting in MiB, 32 by default, which gives 32 × 1048576 =
        // 33554432 bytes.
        if (warm)
            await engine.Warm(engine.Stream(playback.Hash, playback.Index, playback.Path), Data.Number(playback.File, "length"), Data.Number(settings, "preload", 32) * 1048576, (_, _) => { }, ct);
        return playback;
    }
}
