/*
 * Starts video playback for a torrent file and records how far it got. BeginPlayback shows a
 * preparation page and runs a preroll alongside an optional download warm-up. Unless the page or
 * command token is cancelled first, it then hands over to Play, which builds the VLC player and a
 * WPF overlay of controls, buffering indicators and an episode popup. Play forwards VLC events to
 * the dispatcher, and StartMedia opens the engine's stream URL with audio options taken from
 * settings. Fields such as playback, player, pendingPreroll and the overlay controls carry state
 * between these methods. SavePlayback is called before each StopPlayer here and on pause, so the
 * outgoing title keeps its place.
 */
using LibVLCSharp.Shared;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace DradeVel.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Prepares and starts a title: the preroll runs while the file's first bytes are fetched, and
    /// Play is reached only when both have settled and neither token was cancelled. A resume
    /// position above zero skips the warm-up.
    /// </summary>
    private async Task BeginPlayback(Playback item, long resume, CancellationToken commandToken = default)
    {
        // Show the preparation screen before any waiting; VLC is only initialised once the download is ready.
        SavePlayback();
        StopPlayer();
        // Cancelling leaves for the card; the new page's token stops the warm-up and the preroll.
        var preparation = Preparation("Подключение к пирам…", () => ShowDetails(item.Movie), true);
        var preparationHost = preparation.Host;
        var preparationStatus = preparation.Status;
        var preparationBar = preparation.Indicator;
        var token = Page(Data.Text(item.Movie, "title"), preparationHost, () => ShowDetails(item.Movie), false, true);
        // Either source cancels the run: leaving the preparation page, or the caller's command
        // token.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token, commandToken);
        token = operation.Token;
        // Run is started without awaiting, so the preroll plays over the preparation page while
        // the warm-up below proceeds.
        var advertising = new PrerollSession(library, (int)Data.Number(settings, "volume", 100));
        pendingPreroll = advertising;
        var advertisements = advertising.Run(preparationHost, item.Movie, item.Path, token);
        try {
            // Warm-up only happens on a fresh start and only when the file's length is known,
            // since progress is computed against it.
            if (resume <= 0 && Data.Number(item.File, "length") > 0) {
                // The preload setting is in mebibytes: the default 32 gives 32 × 1048576 =
                // 33,554,432 bytes to fetch ahead.
                try { await engine.Warm(engine.Stream(item.Hash, item.Index, item.Path), Data.Number(item.File, "length"), Data.Number(settings, "preload", 32) * 1048576, (loaded, total) => {
                    if (token.IsCancellationRequested) return;
                    // Example: 8 MiB loaded of a 32 MiB target puts the bar at 25 and the text at
                    // "25%".
                    preparationBar.Value = loaded * 100.0 / total;
                    preparationStatus.Text = $"{preparationBar.Value:0}%  ·  {Data.Bytes(loaded)} / {Data.Bytes(total)}";
                }, token); }
                // A peer failure must not discard an otherwise loaded title; VLC owns the final read/error state.
                catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or IOException or OperationCanceledException) {}
            }
            await advertisements;
            // The warm-up swallows its own cancellation, so the token is checked again here before
            // playback starts.
            token.ThrowIfCancellationRequested();
            pendingPreroll = null;
            Play(item, resume, advertising);
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            // A run cancelled by a later player command must not tear down that command's playback.
            advertising.Dispose();
            if (ReferenceEquals(pendingPreroll, advertising)) pendingPreroll = null;
            // Releases the engine's hold on this torrent when the run is abandoned.
            await engine.Drop(item.Hash);
        }
    }
    /// <summary>
    /// Replaces any running player with a new one for item and builds the whole player page around
    /// it. advertising is kept in activePreroll for the new player.
    /// </summary>
    private void Play(Playback item, long resume, PrerollSession? advertising = null) {
        SavePlayback(); StopPlayer();
        activePreroll = advertising;
        Core.Initialize();
        // The LibVLC instance is created once and reused by every later player.
        vlc ??= new LibVLC("--no-video-title-show", "--no-sub-autodetect-file");
        playback = item; resumeAt = resume;
        // VLC's own key handling is off; keys reach the overlay's PreviewKeyDown handler instead.
        player = new MediaPlayer(vlc) { EnableKeyInput = false };
        // Handlers capture this local rather than the player field, so a stale handler keeps
        // acting on its own player after the field is replaced.
        var current = player;
        var hasFrame = false;
        // An almost invisible but non-null background lets the whole overlay receive mouse moves
        // and clicks over the video.
        var overlay = new Grid { Focusable = true, Background = new SolidColorBrush(Color.FromArgb(2, 0, 0, 0)) };
        playerOverlay = overlay;
        overlay.Loaded += (_, _) => overlay.Focus();
        overlay.PreviewKeyDown += OnKey; overlay.MouseMove += (_, _) => RevealControls();
        overlay.MouseLeftButtonUp += (_, _) => current.Pause();
        var controls = Column();
        controls.Margin = new(24, 0, 24, 15); controls.VerticalAlignment = VerticalAlignment.Bottom;
        playerControls = controls;
        var shade = new Border { VerticalAlignment = VerticalAlignment.Bottom, Height = 166, IsHitTestVisible = false, Background = new LinearGradientBrush(Colors.Transparent, Color.FromArgb(230, 0, 0, 0), 90) };
        // The shade and the header follow the controls' visibility, so all three hide and reappear
        // together.
        shade.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility") { Source = controls });
        overlay.Children.Add(shade);
        overlay.Children.Add(controls);
        playerState = Label(PlaybackTitle(item), 17); playerStats = Label("", 12, true);
        var header = Column(18);
        header.VerticalAlignment = VerticalAlignment.Top; header.IsHitTestVisible = false;
        header.Children.Add(playerState); header.Children.Add(playerStats);
        header.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility") { Source = controls });
        overlay.Children.Add(header);
        var preparation = Preparation("Загрузка видео… 0%", () => RestoreWindow(), true);
        var loading = preparation.Host; var loadingStatus = preparation.Status; var loadingBar = preparation.Indicator;
        // The full loading screen covers the video until the first complete buffer;
        // playerBuffering starts true for that period.
        playerBuffering = true;
        overlay.Children.Add(loading);

        inlineBufferText = Label("Буферизация…", 14);
        inlineBufferBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, Margin = new(0, 7, 0, 0) };
        var bufferPanel = Column();
        bufferPanel.Children.Add(inlineBufferText); bufferPanel.Children.Add(inlineBufferBar);
        var buffering = new Border {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false, Visibility = Visibility.Collapsed, Padding = new(18, 11, 18, 11), MinWidth = 300,
            CornerRadius = new(11), Background = new SolidColorBrush(Color.FromArgb(235, 23, 30, 42)), Child = bufferPanel
        };
        // The small buffering box is used only for re-buffering after a frame has been shown.
        inlineBuffer = buffering;
        overlay.Children.Add(buffering);

        playerSeek = new Slider { Minimum = 0, Maximum = 1, Margin = new(4, 8, 4, 8), IsMoveToPointEnabled = true };
        // The flag marks a drag in progress; the position is applied once, on release, instead of
        // on every slider change.
        // The slider counts milliseconds, as UpdateTick sets it.
        playerSeek.PreviewMouseDown += (_, _) => changingSeek = true;
        // Time is in milliseconds, matching the slider's units, so the released value is applied
        // directly.
        playerSeek.PreviewMouseUp += (_, _) => { changingSeek = false; current.Time = (long)playerSeek.Value; };
        playerSeek.KeyUp += (_, e) => { if (e.Key is Key.Left or Key.Right or Key.Home or Key.End or
            Key.PageUp or Key.PageDown) current.Time = (long)playerSeek.Value; };
        controls.Children.Add(playerSeek);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        buttons.Children.Add(Button("Назад", () => back?.Invoke(), "back"));
        buttons.Children.Add(Button("Предыдущая серия", () => SwitchEpisode(-1), "previous"));
        // Position is a 0–1 fraction, so 10 seconds becomes 10000 / duration: for a one-hour file,
        // 10000 / 3,600,000 ≈ 0.0028. The result is clamped at 0, and at 1 when skipping forward.
        buttons.Children.Add(Button("Назад 10 секунд", () => current.Position = Math.Max(0, current.Position - 10000f / current.Media!.Duration), "rewind"));
        var toggle = Button("Пауза / продолжить", current.Pause, "play");
        buttons.Children.Add(toggle);
        buttons.Children.Add(Button("Вперёд 10 секунд", () => current.Position = Math.Min(1, current.Position + 10000f / current.Media!.Duration), "forward"));
        buttons.Children.Add(Button("Следующая серия", () => SwitchEpisode(1), "next"));
        // The episode button and popup exist only for multi-file releases or TV titles; otherwise
        // episodeChoices is left as it was.
        if (item.Files.Length > 1 || Data.Text(item.Movie, "type") == "tv") {
            var episodesButton = Button("Сезоны и серии", OpenPlayerEpisodes, "list");
            buttons.Children.Add(episodesButton);
            episodeChoices = new Popup { PlacementTarget = episodesButton, Placement = PlacementMode.Top, VerticalOffset = -8, StaysOpen = false, AllowsTransparency = true };
            episodeChoices.Closed += (_, _) => RevealControls();
            overlay.Children.Add(episodeChoices);
        }
        buttons.Children.Add(Button("Полный экран", Fullscreen, "fullscreen"));
        audioChoices = new ComboBox { Width = 244, Margin = new(4) };
        audioChoices.ItemTemplate = (DataTemplate)FindResource("SingleLineChoice");
        // updatingTracks suppresses this while FillAudio repopulates the list; the choice Id holds
        // VLC's track id as text.
        audioChoices.SelectionChanged += (_, _) => { if (!updatingTracks && audioChoices.SelectedItem is Choice choice && int.TryParse(choice.Id, out var track)) current.SetAudioTrack(track); };
        buttons.Children.Add(audioChoices);
        var volume = new Slider { Minimum = 0, Maximum = 100, Value = Data.Number(settings, "volume", 100), Width = 90, Margin = new(8) };
        // Every volume change is also written to settings.json and becomes the default for the
        // next player and preroll.
        current.Volume = (int)volume.Value; volume.ValueChanged += (_, _) => { current.Volume = (int)volume.Value; settings["volume"] = (int)volume.Value; Data.Save("settings.json", settings); };
        buttons.Children.Add(volume);
        playerClock = Label("00:00:00", 13);
        buttons.Children.Add(playerClock);
        controls.Children.Add(buttons);

        AutomationProperties.SetName(audioChoices, "Звуковая дорожка"); AutomationProperties.SetName(volume, "Громкость");
        var view = new LibVLCSharp.WPF.VideoView { MediaPlayer = current, Content = overlay };
        playerView = view;
        // PlayerView's handlers add what the ones below lack: the resume position, the preroll's
        // content events and the autonext setting at the end.
        var events = new PlayerView { owner = this, current = current, item = item, overlay = overlay, loading = loading, buffering = buffering, loadingBar = loadingBar, loadingStatus = loadingStatus, toggle = toggle, volume = volume };
        // PlayerView's handlers are attached before the dispatcher handlers below.
        current.Playing += events.OnPlaying;
        current.EndReached += events.OnEnded;
        // VLC callbacks arrive on native threads; never touch WPF controls or state from them.
        current.Playing += (_, _) => Dispatcher.BeginInvoke(() => {
            playerBuffering = false; buffering.Visibility = Visibility.Collapsed;
            FillAudio(current); RevealControls();
        });
        current.Paused += (_, _) => Dispatcher.BeginInvoke(() => {
            SavePlayback(); RevealControls();
        });
        current.Buffering += (_, e) => Dispatcher.BeginInvoke(() => {
            // Cache below 100 means buffering. hasFrame latches once 100 is reached, which hides
            // the loading screen for good. Example: 40 before that only moves the loading bar; a
            // later drop to 60 shows the inline box at 60%.
            playerBuffering = e.Cache < 100; SetInlineBuffer(e.Cache);
            hasFrame |= e.Cache >= 100;
            loadingBar.Value = e.Cache; loadingStatus.Text = $"Загрузка видео… {e.Cache:0}%";
            if (hasFrame) loading.Visibility = Visibility.Collapsed;
            buffering.Visibility = hasFrame && playerBuffering ? Visibility.Visible : Visibility.Collapsed;
        });
        current.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() => {
            loading.Visibility = Visibility.Collapsed;
            playerState.Text = "Не удалось воспроизвести выбранный файл.";
        });
        Page(Data.Text(item.Movie, "title"), view, () => { RestoreWindow(); },
             false, false);
        // The navigation rail and tools stay disabled while the player page is shown.
        Rail.IsEnabled = Tools.IsEnabled = false;
        lastVideoPointer = ScreenPointer();
        // Fullscreen toggles the current state rather than forcing it on.
        Fullscreen();
        StartMedia(current, item);
    }
    private void StartMedia(MediaPlayer current, Playback item)
    {
        // VLC reads the engine's local stream URL, the same one BeginPlayback warmed.
        media = new Media(vlc!, new Uri(engine.Stream(item.Hash, item.Index, item.Path)));
        // Compatibility mode turns off S/PDIF passthrough and sets stereo-mode to 1.
        if (Data.Text(settings, "audio_compat") == "true") {
            media.AddOption(":no-spdif");
            media.AddOption(":stereo-mode=1");
        }
        // Russian is first when present, while original/non-Russian audio remains selectable and is the fallback.
        if (Data.Text(settings, "audio_language", "ru") == "ru")
            media.AddOption(":audio-language=rus,ru,russian");
        current.Play(media);
    }
    private static string PlaybackTitle(Playback item) {
        // Episode names use a 1-based number, so At 0 is shown as episode 1.
        return Data.Text(item.Movie, "title") + (item.Files.Length > 1 || Data.Text(item.Movie, "type") == "tv" ? " · " + EpisodeName(item.Path, item.At + 1) : "");
    }
    private void OpenPlayerEpisodes() {
        // Clicking the button while the popup is open closes it instead of rebuilding it.
        if (episodeChoices is not { } popup || playback is not { } item) return;
        if (popup.IsOpen) { popup.IsOpen = false; return; }
        var stack = Column(4);
        stack.Children.Add(Label("Сезоны и серии", 16));
        KeyboardNavigation.SetTabNavigation(stack, KeyboardNavigationMode.Cycle);
        Button? currentChoice = null;
        // Files keep their index in item.Files and are grouped by the season parsed from their
        // path; season 0 collects files with no season and lists their plain file names.
        foreach (var season in item.Files.Select((file, index) => (file, index)).GroupBy(x => Episode(Data.Text(x.file, "path"), x.index + 1).Season)) {
            var episodes = Column(3);
            foreach (var (file, index) in season) {
                var path = Data.Text(file, "path");
                var name = Path.GetFileNameWithoutExtension(path);
                var text = season.Key == 0 ? name : $"Серия {Episode(path, index + 1).Episode} · {name}";
                var selected = index == item.At;
                // The popup closes before the switch begins; the captured index is the file's
                // position in item.Files.
                var button = Button(text, () => Run(async () => { popup.IsOpen = false; await SwitchEpisodeTo(index); }), null, false);
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                if (button.Content is TextBlock episodeText) { episodeText.TextWrapping = TextWrapping.NoWrap; episodeText.TextTrimming = TextTrimming.CharacterEllipsis; }
                if (selected) { button.FontWeight = FontWeights.Bold; currentChoice = button; }
                episodes.Children.Add(button);
            }
            // Only the season holding the current episode starts expanded.
            stack.Children.Add(new Expander { Header = Label(season.Key == 0 ? "Серии и файлы" : $"Сезон {season.Key}", 15), Foreground = Brushes.WhiteSmoke, Content = episodes, IsExpanded = season.Any(x => x.index == item.At) });
        }
        // The height is capped at 365 or 60% of the window's height, whichever is smaller; longer
        // lists scroll.
        popup.Child = new Border { Background = Surface, BorderBrush = Muted, BorderThickness = new(1), CornerRadius = new(10), Padding = new(12), Width = 390, MaxHeight = Math.Min(365, ActualHeight * .6), Child = Scroll(stack) };
        popup.IsOpen = true;
        // Deferred to Loaded priority so the current episode is scrolled to after the popup has
        // been laid out.
        if (currentChoice != null) Dispatcher.BeginInvoke(new Action(() => currentChoice.BringIntoView()), DispatcherPriority.Loaded);
        RevealControls();
    }
    private void SetInlineBuffer(double percent) {
        // The percentage is clamped to 0–100 before it is shown, so out-of-range buffer values
        // cannot overflow the bar or text.
        inlineEpisodeProgress = Math.Clamp(percent, 0, 100);
        if (inlineBufferText != null) inlineBufferText.Text = $"{(inlineEpisodeLoading ? "Загрузка серии" : "Буферизация")} · {inlineEpisodeProgress:0}% · Пиры: {inlinePeers?.ToString() ?? "—"}";
        if (inlineBufferBar != null) inlineBufferBar.Value = inlineEpisodeProgress;
    }
    private void FillAudio(MediaPlayer current) {
        if (audioChoices == null) return;
        updatingTracks = true;
        // Runs of whitespace in VLC track names are collapsed to single spaces so they fit on one
        // line.
        var choices = current.AudioTrackDescription.Select(t => new Choice(t.Id.ToString(), System.Text.RegularExpressions.Regex.Replace(t.Name, @"\s+", " ").Trim())).ToArray();
        audioChoices.ItemsSource = choices;
        // Selects the entry whose id matches the active track; with no match nothing is selected.
        audioChoices.SelectedItem = choices.FirstOrDefault(x => x.Id == current.AudioTrack.ToString());
        updatingTracks = false;
    }
    private void Fullscreen() {
        fullscreenVideo = !fullscreenVideo;
        // The header and rail hide and the page margin drops to zero in full screen; the second
        // call restores them.
        Header.Visibility = Rail.Visibility = fullscreenVideo ? Visibility.Collapsed : Visibility.Visible;
        PageFrame.Margin = fullscreenVideo ? new(0) : new(14, 10, 18, 12);
        CoverMonitor(fullscreenVideo);
        RevealControls();
    }
    private void RevealControls() {
        if (playerControls != null) playerControls.Visibility = Visibility.Visible;
        if (playerOverlay != null) playerOverlay.Cursor = Cursors.Arrow;
        // Sets a deadline five seconds ahead on the 64-bit tick counter; each mouse move, pause or
        // popup close pushes it back again.
        hideControlsAt = Environment.TickCount64 + 5000;
    }
    private void SwitchEpisode(int change) {
        var item = playback;
        // Out-of-range moves are ignored: at the first episode, change -1 would give -1 and
        // nothing happens.
        if (item == null || item.At + change < 0 || item.At + change >= item.Files.Length) return;
        Run(() => SwitchEpisodeTo(item.At + change));
    }
    private void SavePlayback(bool completed = false) {
        var item = playback;
        // Nothing is saved while an episode switch or inline episode load is in progress.
        if (item == null || player == null || episodeSwitch != null || inlineEpisodeLoading) return;
        var duration = player.Length;
        var position = completed ? duration : player.Time;
        // A zero position or unknown length, such as before VLC reports the duration, saves
        // nothing.
        if (position <= 0 || duration <= 0) return;
        var progress = library.Progress(item.Movie);
        // Per-episode progress is kept only for the same torrent hash; another release starts an
        // empty map. The clone is needed because a JsonNode can have only one parent.
        var episodes = Data.Text(progress, "hash") == item.Hash && progress?["episode_progress"] is JsonObject saved
            ? saved.DeepClone().AsObject() : new JsonObject();
        // Watched means at least 90% of the length: 5,400,000 of 6,000,000 ms counts, 5,399,999
        // does not.
        episodes[item.Index.ToString()] = new JsonObject { ["position"] = position, ["duration"] = duration, ["watched"] = position >= duration * 0.9 };
        var catalog = Data.MoviePayload(item.Movie);
        catalog["selected_torrent"] = item.Release.DeepClone();
        catalog["torrents"] = new JsonArray(item.Release.DeepClone());
        // The saved record narrows the catalog entry to this release, and its file list holds at
        // most the first 400 files with id, path and length.
        library.SaveProgress(item.Movie, new JsonObject {
            ["catalog_id"] = Data.Text(item.Movie, "catalog_id"),
            ["hash"] = item.Hash, ["magnet"] = Data.Text(item.Release, "magnet"), ["title"] = Data.Text(item.Movie, "title"),
            ["poster"] = Data.Text(item.Movie, "poster"), ["index"] = item.Index, ["file"] = item.Path,
            ["position"] = position, ["duration"] = duration, ["viewed"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["catalog_movie"] = catalog, ["episode_progress"] = episodes,
            ["files"] = new JsonArray(item.Files.Take(400).Select(f => (JsonNode)new JsonObject {
                ["id"] = Data.Number(f, "id"), ["path"] = Data.Text(f, "path"), ["length"] = Data.Number(f, "length")
            }).ToArray())
        });
    }
}
