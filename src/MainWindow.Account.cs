/*
 * Tears down the video player, runs a periodic tick that refreshes player controls, torrent stats
 * and account sync, and builds the account page with sign-in, profile and device management.
 * StopPlayer clears the player and playback fields that UpdateTick reads. UpdateTick copies both
 * into locals and, after each await, compares the fields with those copies so results for a
 * stopped or switched video are dropped. On the account page, the devices tab hands one panel to
 * LoadDevices, which rebuilds it in place. RenameDevice reuses the same panel and goes back to
 * LoadDevices on save or cancel.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace DradeVel.Windows;

public partial class MainWindow
{
    private void StopPlayer()
    {
        // Prerolls, the pending episode switch and the episode popup are released before the
        // player itself, and the inline loading state is reset so a later video starts clean.
        pendingPreroll?.Dispose();
        pendingPreroll = null;
        activePreroll?.Dispose();
        activePreroll = null;
        // The old player is kept in a local so the field can be nulled first; UpdateTick's player
        // == current checks then fail for any request still awaiting.
        var previous = player;
        player = null;
        playback = null;
        episodeSwitch?.Cancel();
        episodeSwitch = null;
        if (episodeChoices is not null) episodeChoices.IsOpen = false;
        episodeChoices = null;
        inlineEpisodeLoading = false;
        inlinePeers = null;
        inlineBuffer = null;
        inlineBufferBar = null;
        inlineBufferText = null;
        if (previous is not null)
        {
            previous.Stop();
            // The view is disposed after Stop and before the player it shows.
            playerView?.Dispose();
            previous.Dispose();
        }
        playerView = null;
        playerBuffering = false;
        media?.Dispose();
        media = null;
        audioChoices = null;
        playerControls = null;
        playerOverlay = null;
        Rail.IsEnabled = Tools.IsEnabled = true;
        // Fullscreen is called only when fullscreenVideo is set, so a windowed stop leaves the
        // window mode unchanged.
        if (fullscreenVideo) Fullscreen();
    }

    private async Task UpdateTick()
    {
        // The method awaits network calls, so a later tick could start before this one ends; the
        // updating flag skips such overlaps, and the finally clears it even when an exception
        // escapes.
        if (updating || stopping) return;
        updating = true;
        try
        {
            seconds++;
            // seconds counts ticks, and multiples of it schedule work: at 300, 600 and so on the
            // category warmup runs, but only while nothing is playing.
            if (seconds % 300 == 0 && player is null) StartCategoryWarmup(section);
            var current = player;
            var item = playback;
            if (current is not null && item is not null)
            {
                if (playerControls is not null)
                {
                    var pointer = ScreenPointer();
                    if (pointer != lastVideoPointer)
                    {
                        lastVideoPointer = pointer;
                        RevealControls();
                    }
                    // Controls auto-hide only while playing and not buffering or seeking, with no
                    // menu open, the mouse off the controls and the hide deadline passed; "!=
                    // true" treats a missing menu as closed.
                    if (current.IsPlaying && !playerBuffering && !changingSeek && audioChoices?.IsDropDownOpen != true
                        && episodeChoices?.IsOpen != true && !playerControls.IsMouseOver && Environment.TickCount64 >= hideControlsAt)
                    {
                        playerControls.Visibility = Visibility.Collapsed;
                        if (playerOverlay is not null) playerOverlay.Cursor = Cursors.None;
                    }
                }
                // The seek bar waits for a known length (above 0) and is not moved while the user
                // drags it; negative times are clamped to 0.
                if (playerSeek is not null && current.Length > 0 && !changingSeek)
                {
                    playerSeek.Maximum = current.Length;
                    playerSeek.Value = Math.Max(0, current.Time);
                }
                if (playerClock is not null) playerClock.Text = Data.Clock(current.Time) + " / " + Data.Clock(current.Length);
                if (inlineEpisodeLoading)
                {
                    try
                    {
                        var stats = await engine.Stats(item.Hash, default);
                        // Stats are applied only if the same player and item are active and the
                        // episode is still loading after the await.
                        if (player == current && playback == item && inlineEpisodeLoading)
                        {
                            inlinePeers = Data.Number(stats, "active_peers", 0);
                            SetInlineBuffer(inlineEpisodeProgress);
                        }
                    }
                    catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException) { }
                }
                // Every fifth tick the playback position is saved and the stats line is refreshed.
                if (seconds % 5 == 0)
                {
                    SavePlayback(false);
                    try
                    {
                        var cache = await engine.Cache(item.Hash);
                        // The torrent object inside the cache response is used when present;
                        // otherwise a separate Stats request supplies it.
                        var stats = cache["Torrent"] as JsonObject ?? await engine.Stats(item.Hash, default);
                        if (player == current && playback == item && playerStats is not null)
                        {
                            // If the speed text does not parse, TryParse leaves speed at 0 and the
                            // line shows "0.0".
                            double.TryParse(Data.Text(stats, "download_speed"), CultureInfo.InvariantCulture, out var speed);
                            // The preload setting is in MiB, 32 by default: 32 × 1048576 =
                            // 33,554,432 bytes. A known 20 MiB file caps it at 20,971,520 bytes.
                            long preload = Data.Number(settings, "preload", 32) * 1048576;
                            long length = Data.Number(item.File, "length", 0);
                            var reserve = TorrentEngine.Reserve(cache, length > 0 ? Math.Min(preload, length) : preload);
                            // Speed is shown in MiB/s: 5,242,880 bytes/s shows as "5.0".
                            playerStats.Text = $"{reserve}   ·   {speed / 1048576:0.0} МБ/с  ·  {Data.Number(stats, "connected_seeders", 0)} сидов  ·  {Data.Number(stats, "active_peers", 0)} подключено";
                            inlinePeers = Data.Number(stats, "active_peers", 0);
                        }
                    }
                    catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException) { }
                }
            }
            // Account sync runs every 5 ticks while refreshFavorites is set, otherwise every 15.
            if (seconds % (refreshFavorites is not null ? 5 : 15) == 0) await SyncQuietly();
        }
        finally { updating = false; }
    }

    private void ShowAccount() => ShowAccountSection("Профиль");

    /// <summary>
    /// Rebuilds the whole account page for the named tab. The devices tab is disabled while signed
    /// out, and the signed-in devices view returns early without the profile content.
    /// </summary>
    private void ShowAccountSection(string selected)
    {
        var panel = Column();
        bool signedIn = library.UserId.Length > 0;
        var shell = new DockPanel { Margin = new Thickness(8, 12, 12, 0) };
        var tabs = Column();
        tabs.Width = 184;
        tabs.Margin = new Thickness(0, 0, 20, 0);
        DockPanel.SetDock(tabs, Dock.Left);
        shell.Children.Add(tabs);
        foreach (var tab in new[] { "Профиль", "Устройства" })
        {
            // Each button calls this method again with its own tab name; foreach gives each lambda
            // a fresh tab variable.
            var option = Button(tab, () => ShowAccountSection(tab), tab == "Профиль" ? "account" : "series");
            option.IsEnabled = tab == "Профиль" || signedIn;
            if (tab == selected) option.Background = Highlight;
            option.Margin = new Thickness(0, 0, 0, 8);
            tabs.Children.Add(option);
        }
        var detail = new System.Windows.Controls.Border { MaxWidth = 680, CornerRadius = new CornerRadius(16), BorderBrush = new SolidColorBrush(Color.FromRgb(47, 55, 65)), BorderThickness = new Thickness(1), Background = Surface, Padding = new Thickness(24), Margin = new Thickness(0, 0, 12, 12), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Child = panel };
        shell.Children.Add(Scroll(detail));
        // The page is shown first with ShowAccount as its back action, and the device list then
        // fills the empty panel through Run.
        if (signedIn && selected == "Устройства") { Page("Аккаунт", shell, ShowAccount); Run(() => LoadDevices(panel)); return; }
        var title = Label(signedIn ? "Профиль" : "Вход в аккаунт", 24, false);
        title.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(title);
        var subtitle = Label("История и избранное на всех устройствах", 14, true);
        subtitle.Margin = new Thickness(0, 6, 0, 15);
        panel.Children.Add(subtitle);

        if (signedIn)
        {
            panel.Children.Add(Label(library.Email, 22, false));
            var status = Label("История и избранное доступны на всех устройствах", 14, true);
            status.Margin = new Thickness(0, 6, 0, 14);
            panel.Children.Add(status);
            var actions = Row();
            actions.Children.Add(Button("Синхронизировать", () => SyncAccount(status), "refresh"));
            // The finally rebuilds the page even when Logout throws.
            var signOut = Button("Выйти", () => Run(async () => { try { await library.Logout(); } finally { ShowAccount(); } }));
            signOut.Margin = new Thickness(12, 0, 0, 0);
            actions.Children.Add(signOut);
            panel.Children.Add(actions);
        }
        else
        {
            var email = new TextBox { MinHeight = 42 };
            var password = new PasswordBox { MinHeight = 42 };
            var status = Label("", 14, true);
            var controls = Column();
            controls.Margin = new Thickness(0, 14, 0, 0);
            // These flags are captured by the button handlers below and hold the state of this one
            // form.
            bool busy = false, registerMode = false;
            Field(panel, "Электронная почта", email);
            Field(panel, "Пароль", password);
            // Declared as null first so the handler can refer to its own button.
            Button signIn = null!;
            signIn = Button("Войти", async () =>
            {
                // busy ignores repeated clicks while a request runs. On failure the message is
                // shown and the form unlocks; on success the page is replaced, so busy is not
                // reset.
                if (busy) return;
                busy = true; signIn.IsEnabled = false; status.Text = registerMode ? "Создаём аккаунт…" : "Входим…";
                try { await library.Login(email.Text, password.Password, registerMode); }
                catch (Exception exception) { status.Text = exception.Message; busy = false; signIn.IsEnabled = true; return; }
                ShowAccount();
                await LoadViewAsync();
            });
            var mode = Label("Создать аккаунт", 14, false);
            var modeButton = Button("Создать аккаунт", () =>
            {
                // Switches between sign-in and registration; registerMode is passed to Login and
                // picks the labels.
                registerMode = !registerMode; signIn.Content = registerMode ? "Создать аккаунт" : "Войти"; mode.Text = registerMode ? "Уже есть аккаунт? Войти" : "Создать аккаунт"; status.Text = "";
            });
            signIn.Background = Highlight;
            modeButton.Content = mode;
            modeButton.Background = modeButton.BorderBrush = Brushes.Transparent;
            controls.Children.Add(signIn);
            controls.Children.Add(modeButton);
            panel.Children.Add(controls);
            panel.Children.Add(status);
            // Enter in the password box raises the button's Click event, so keyboard and mouse
            // take the same path.
            password.KeyDown += (_, e) => { if (e.Key == Key.Enter) signIn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
        }
        // When signed in, the back action returns to the current section; the sign-in form has
        // none.
        Page("Аккаунт", shell, signedIn ? () => SelectSection(section) : null);
    }

    /// <summary>
    /// Disables the panel and shows a status line, then gets the device list from library.Devices
    /// with the optional remove id. Display names come from a second "manage"/"list" request. If
    /// that request fails, names stays empty, so rows show the plain name and no rename button. The
    /// finally re-enables the panel on every path.
    /// </summary>
    private async Task LoadDevices(StackPanel panel, string? remove = null)
    {
        panel.IsEnabled = false;
        panel.Children.Clear();
        panel.Children.Add(Label(remove is null ? "Загрузка устройств…" : "Удаление устройства…", 14, true));
        try
        {
            var result = await library.Devices(remove);
            var devices = Data.Rows(result, "devices").ToArray();
            var names = Array.Empty<JsonObject>();
            try
            {
                var listing = await library.RemoteRequest("manage", new JsonObject { ["action"] = "list" }, viewCancellation.Token);
                names = Data.Rows(listing, "devices").ToArray();
            }
            catch (Exception exception) when (exception is IOException or HttpRequestException or OperationCanceledException) { }
            // Management is allowed only when the device marked current is also the master; flags
            // are compared as the text "true".
            bool master = devices.Any(device => Data.Text(device, "current") == "true" && Data.Text(device, "master") == "true");
            panel.Children.Clear();
            panel.Children.Add(Label($"Устройства · {devices.Length}/{Data.Number(result, "limit", 0)}", 23, false));
            var hint = Label(master ? "Управляйте входом на других устройствах" : "Удалять устройства может только мастер", 14, true);
            hint.Margin = new Thickness(0, 7, 0, 12);
            panel.Children.Add(hint);
            foreach (var device in devices)
            {
                var id = Data.Text(device, "id");
                var named = names.FirstOrDefault(item => Data.Text(item, "id") == id);
                var fallback = Data.Text(device, "name");
                // Names are matched by id; a listing entry without a name falls back to the
                // device's own name.
                var name = named is null ? fallback : Data.Text(named, "name", fallback);
                bool current = Data.Text(device, "current") == "true", isMaster = Data.Text(device, "master") == "true";
                var row = new DockPanel { MinHeight = 44 };
                var card = new System.Windows.Controls.Border { Background = Highlight, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(12, 5, 8, 5), Child = row };
                // Only the master sees remove buttons, and never on the master row.
                if (master && !isMaster)
                {
                    // Removal reloads this view with the device id, so the list is fetched again
                    // after it.
                    var removeButton = Button("Удалить устройство", () => Run(() => LoadDevices(panel, Data.Text(device, "id"))), "trash", true);
                    removeButton.Width = removeButton.Height = 40;
                    removeButton.Padding = new Thickness(4);
                    removeButton.Background = Surface;
                    DockPanel.SetDock(removeButton, Dock.Right);
                    AutomationProperties.SetName(removeButton, "Удалить " + name);
                    row.Children.Add(removeButton);
                }
                // Renaming is offered only for devices found in the listing, since the rename
                // request uses that id.
                if (named is not null)
                {
                    var edit = Button("Переименовать " + name, () => RenameDevice(panel, id, name), "edit", true);
                    edit.Width = edit.Height = 44;
                    edit.Padding = new Thickness(8);
                    edit.Margin = new Thickness(8, 0, 0, 0);
                    DockPanel.SetDock(edit, Dock.Right);
                    row.Children.Add(edit);
                }
                var text = Column();
                var title = Label(name + (isMaster ? " · Мастер" : "") + (current ? " · Это устройство" : ""), 15, false);
                title.TextWrapping = TextWrapping.Wrap;
                text.Children.Add(title);
                // Online status appears only when the listing knows the device.
                text.Children.Add(Label(fallback + (named is null ? "" : Data.Text(named, "online") == "true" ? " · В сети" : " · Не в сети"), 12, true));
                row.Children.Add(text);
                panel.Children.Add(card);
            }
        }
        catch (AccountSessionExpired)
        {
            // IsLoaded keeps a late expiry from pulling the user back to the account page after
            // they have gone elsewhere.
            if (panel.IsLoaded) ShowAccount();
        }
        catch (Exception exception)
        {
            panel.Children.Clear();
            panel.Children.Add(Label(exception.Message, 14, true));
            // On any other error the panel shows the message and a button that runs the load
            // again.
            panel.Children.Add(Button("Повторить загрузку", () => LoadDevices(panel)));
        }
        finally { panel.IsEnabled = true; }
    }

    private void RenameDevice(StackPanel panel, string id, string current)
    {
        // Replaces the device list in the same panel with a rename form; save and cancel both
        // reload the list.
        panel.Children.Clear();
        panel.Children.Add(Label("Имя устройства", 23, false));
        var hint = Label("Назовите комнату: например, Гостиная или Спальня. Это имя увидит голосовой помощник.", 14, true);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(0, 10, 0, 14);
        panel.Children.Add(hint);
        var input = new TextBox { Text = current, MinHeight = 44, MaxLength = 80, Margin = new Thickness(0, 0, 0, 14) };
        AutomationProperties.SetName(input, "Название устройства для голосовых команд");
        panel.Children.Add(input);
        var actions = Row();
        panel.Children.Add(actions);
        // The button starts with an empty action, and the real handler goes on Click so it can
        // refer to save.
        var save = Button("Сохранить", () => { }, "check");
        save.Click += (_, _) => Run(async () =>
        {
            var name = input.Text.Trim();
            // Names that are empty after trimming are rejected and focus returns to the box.
            if (name.Length == 0)
            {
                hint.Text = "Введите имя устройства.";
                input.Focus();
                return;
            }
            // Save stays disabled during the request. On failure it is enabled again, with the
            // error text in the hint's tooltip.
            save.IsEnabled = false;
            try
            {
                await library.RemoteRequest("manage", new JsonObject { ["action"] = "rename", ["device_id"] = id, ["name"] = name }, viewCancellation.Token);
                await LoadDevices(panel);
            }
            catch (Exception exception)
            {
                hint.Text = "Не удалось сохранить имя. Проверьте связь и используйте уникальное название.";
                hint.ToolTip = exception.Message;
                save.IsEnabled = true;
            }
        });
        actions.Children.Add(save);
        var cancel = Button("Отмена", () => Run(() => LoadDevices(panel)));
        cancel.Margin = new Thickness(10, 0, 0, 0);
        actions.Children.Add(cancel);
        // Enter saves only while save is enabled, so it cannot start a second request, and it
        // marks the key as handled.
        input.KeyDown += (_, e) => { if (e.Key == Key.Enter && save.IsEnabled) { save.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); e.Handled = true; } };
        input.Focus();
        // Selecting all lets typing replace the current name at once.
        input.SelectAll();
    }
}
