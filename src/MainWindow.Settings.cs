/*
 * Builds the settings pages, the update flow and the diagnostics pages of the main window.
 * ShowSettings rebuilds the whole page for one named tab: a left column of tab buttons, and a
 * scrolling panel filled by local helpers that read the shared settings object and write changes
 * back to settings.json at once. CheckWindowsUpdate fetches the newest release and compares
 * versions. It then asks for confirmation, downloads with a progress window and closes the main
 * window after handoff, and a flag stops two checks from overlapping. UpdateStatus turns a release
 * into the status text used by both the page and the checker. ShowAbout and ShowDiagnostics return
 * to the general tab, and ExportDiagnostics saves a snapshot of settings and engine state to a
 * chosen JSON file.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DradeVel.Windows;

public partial class MainWindow
{
    private void ShowSettings(string tab)
    {
        var root = new DockPanel();
        var tabs = Column(0); tabs.Width = 195; tabs.Margin = new Thickness(0, 0, 18, 0); DockPanel.SetDock(tabs, Dock.Left); root.Children.Add(tabs);
        // Each tab button calls ShowSettings again with its own name, and the button matching the
        // current tab is highlighted. A tab string that matches none of the first four branches
        // falls to the last one, so it shows the general page.
        foreach (var name in new[] { "Воспроизведение", "Сеть", "Интерфейс", "Анимации", "Общие" })
        {
            var button = Button(name, () => ShowSettings(name));
            if (tab == name) button.Background = Highlight;
            tabs.Children.Add(button);
        }
        var settingsPanel = Column(8);
        root.Children.Add(Scroll(settingsPanel));
        // A choice saves at once and rebuilds the tab, so options that depend on it (the preload
        // cap follows the cache) are offered anew; numbers stay numbers in settings.json.
        void Choice<T>(string label, string key, object fallback, T[] values) where T : notnull
        {
            // Values that are already Choice objects keep their own key and caption. Any other
            // value uses its ToString text for both, so 128 becomes key "128" with caption "128".
            var options = values.Select(x => x as MainWindow.Choice ?? new MainWindow.Choice(x.ToString()!, x.ToString()!)).ToArray();
            var combo = Choices(options, Data.Text(settings, key, fallback.ToString()!));
            combo.SelectionChanged += (_, _) =>
            {
                // The type of the fallback decides what is stored. An int fallback makes the
                // selected text parse back to an int, and any other fallback keeps the string.
                settings[key] = fallback is int ? int.Parse(Selected(combo)) : Selected(combo);
                Data.Save("settings.json", settings);
                ShowSettings(tab);
            };
            Field(settingsPanel, label, combo);
        }
        void Switch(string label, string key, bool fallback)
        {
            // The stored value is compared as text with "true", so any other stored value shows as
            // unchecked.
            var check = new CheckBox { Content = label, Foreground = Brushes.WhiteSmoke, Margin = new Thickness(4, 9, 0, 1), IsChecked = Data.Text(settings, key, fallback ? "true" : "false") == "true" };
            // Unlike Choice, a switch saves without rebuilding the page, because no option here
            // depends on a switch.
            check.Click += (_, _) => { settings[key] = check.IsChecked == true; Data.Save("settings.json", settings); };
            settingsPanel.Children.Add(check);
        }
        if (tab == "Воспроизведение")
        {
            // The budget is a quarter of available memory in megabytes, with a floor of 64. For
            // example, 8192 MB available gives 2048, so every cache size is offered, while 128 MB
            // gives 32, which is raised to 64.
            long memoryBudget = Math.Max(64, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576 / 4);
            Choice("RAM-кэш, МБ", "cache", 128, new[] { 32, 64, 96, 128, 192, 256, 384, 512, 768, 1024, 1536, 2048 }.Where(x => x <= memoryBudget).ToArray());
            var cache = Data.Number(settings, "cache", 128);
            // Preload sizes are kept only if they are at most a quarter of the budget and at most
            // an eighth of the current cache. With cache 128 and budget 2048, 8 and 16 pass (16 ×
            // 8 = 128) and 24 fails. The cache is read after its choice is built, so a new cache
            // value narrows this list on the rebuild.
            Choice("Предбуфер, МБ", "preload", 32, new[] { 8, 16, 24, 32, 48, 64, 96, 128, 192, 256, 384, 512, 768, 1024 }.Where(x => x <= memoryBudget / 4 && x * 8 <= cache).ToArray());
            Choice("Минимальное качество", "minimum_quality", 720, [720, 1080, 2160]);
            Switch("Автовоспроизведение следующей серии", "autonext", false);
            Switch("Продолжать с места остановки", "resume", true);
            Switch("Совместимый звук (PCM стерео)", "audio_compat", false);
            Choice("Язык звука", "audio_language", "ru", [new Choice("ru", "Русский"), new Choice("original", "Оригинал")]);
        }
        else if (tab == "Сеть")
        {
            Choice("Предел подключений", "peers", 35, [10, 20, 30, 35, 40, 50, 60, 75, 80, 100]);
            Switch("Резервный доступ к источникам", "network_compat", false);
            settingsPanel.Children.Add(Label("Постеры и метаданные через сервер DradeVel. Торрент-трафик идёт напрямую.", 13, true));
            var result = Label("", 14, true);
            settingsPanel.Children.Add(Button("Проверить доступность источников", async () =>
            {
                result.Text = "Проверяем источники…";
                // Two probes run one after the other with different arguments. The first count is
                // shown against the mirror total, and the second decides the wording by whether it
                // equals that total. The artwork availability text comes last.
                result.Text = $"Дополнительные каталоги: {await CatalogMirrors.Probe(1)}/{CatalogMirrors.Mirrors.Length}, {(await CatalogMirrors.Probe(180) == CatalogMirrors.Mirrors.Length ? "работают" : "временно недоступны")}\nПостеры и метаданные: {await artwork.Availability()}";
            }, "network"));
            settingsPanel.Children.Add(result);
            settingsPanel.Children.Add(Button("Диагностика сети и движка", ShowDiagnostics, "info"));
            settingsPanel.Children.Add(Button("Экспорт диагностики", ExportDiagnostics));
        }
        else if (tab == "Интерфейс")
        {
            Choice("Профиль устройства", "device_profile", "auto", [new Choice("auto", "Авто"), new Choice("light", "Лёгкий"), new Choice("normal", "Обычный")]);
            Choice("Стартовый экран", "start_screen", "new", [new Choice("last", "Последний открытый"), .. Categories.Select(x => new Choice(x.Id, x.Title)), new Choice("favorite", "Избранное"), new Choice("history", "История")]);
            Switch("Показывать оценки на постерах", "ratings", true);
            settingsPanel.Children.Add(Button("Анимации интерфейса", () => ShowSettings("Анимации")));
        }
        else if (tab == "Анимации")
        {
            Choice("Анимации интерфейса", "motion_mode", "smooth", [new Choice("smooth", "Плавные"), new Choice("standard", "Стандартные"), new Choice("none", "Без анимации")]);
        }
        else
        {
            settingsPanel.Children.Add(Button("О приложении", ShowAbout, "info"));
            // The label starts with the result of an earlier check, if any, so reopening the tab
            // keeps the last known status.
            var updateStatus = Label(checkedRelease is null ? "" : UpdateStatus(checkedRelease), 13, true);
            settingsPanel.Children.Add(Button("Проверить обновления", async () => await CheckWindowsUpdate(true, updateStatus), "refresh"));
            settingsPanel.Children.Add(updateStatus);
            settingsPanel.Children.Add(Button("Диагностика", ShowDiagnostics, "network"));
            settingsPanel.Children.Add(Button("Экспорт диагностики", ExportDiagnostics));
            settingsPanel.Children.Add(Button("Остановить движок", engine.Stop, "power"));
            // This button appears only for the catalogue's admin account, the one LibraryState
            // lets rebuild, compared without regard to case.
            if (library.Email.Equals("catalog.admin@mail.example", StringComparison.OrdinalIgnoreCase)) settingsPanel.Children.Add(Button("Пересобрать каталог на сервере", () => Run(async () =>
            {
                if (await library.RebuildCatalog()) Status("Очередь каталога запущена"); else Status("Не удалось запустить обновление");
            }), "refresh"));
        }
        // The back action of the page calls ReturnFromSettings, whichever tab is open.
        Page("Настройки · " + tab, root, () => ReturnFromSettings());
    }

    private async Task CheckWindowsUpdate(bool manual, TextBlock? status = null)
    {
        // An early return while a check runs or the window is stopping keeps checks from
        // overlapping. The flag set below is cleared in finally.
        if (checkingRelease || stopping) return;
        checkingRelease = true;
        UpdateWindow? progressWindow = null;
        using var cancel = new CancellationTokenSource();
        try
        {
            if (status is not null) status.Text = "Проверяем обновления…";
            // The release is stored in checkedRelease before any early return, so the settings tab
            // can show its status later.
            var release = checkedRelease = await WindowsUpdate.Check();
            if (stopping) return;
            if (status is not null) status.Text = UpdateStatus(release);
            // A release that is not newer ends the check here. An automatic check also stops while
            // a player is open or the window is minimised.
            if (Version.Parse(release.Version) <= WindowsUpdate.CurrentVersion || !manual && (player is not null || WindowState == WindowState.Minimized)) return;
            if (!UpdateWindow.Confirm(this, release)) return;
            if (status is not null) status.Text = "Скачиваем обновление…";
            // Cancel on the progress window cancels the token, which ends the download through the
            // OperationCanceledException handler below.
            progressWindow = UpdateWindow.ShowProgress(this, "Подключаемся к серверу", cancel.Cancel);
            IsEnabled = false;
            var progress = new Progress<WindowsUpdate.Stage>(stage =>
            {
                progressWindow?.SetProgress(stage.Text, stage.Percent);
            });
            await WindowsUpdate.DownloadAndHandOff(release, progress, cancel.Token);
            progressWindow.SetProgress("Устанавливаем обновление");
            Close();
            // Clearing the reference stops finally from calling Finish, so the progress window
            // keeps showing the install stage after the main window closes.
            progressWindow = null;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            if (status is not null) status.Text = "Обновление отменено";
        }
        catch
        {
            // The error dialog appears only if a download had begun, or if a manual check has no
            // status label to report to.
            bool showError = progressWindow is not null || (manual && status is null);
            progressWindow?.Finish();
            progressWindow = null;
            IsEnabled = true;
            if (status is not null) status.Text = "Обновление не удалось. Повторите проверку.";
            if (showError) UpdateWindow.ShowError(this, "Проверьте подключение и повторите проверку обновлений.");
        }
        finally
        {
            progressWindow?.Finish();
            // While the window is stopping it stays disabled, since it is closing anyway.
            if (!stopping) IsEnabled = true;
            checkingRelease = false;
        }
    }

    private static string UpdateStatus(WindowsUpdate.Release release)
    {
        var newest = Version.Parse(release.Version);
        // Example with current version 1.2.0: a release of 1.3.0 reports it is available. A
        // release of 1.2.0 reports up to date with the release label, and a release of 1.1.0
        // reports up to date with the current version text.
        return newest > WindowsUpdate.CurrentVersion
            ? "Доступна версия " + release.VersionLabel
            : "Установлена актуальная версия " + (newest == WindowsUpdate.CurrentVersion ? release.VersionLabel : WindowsUpdate.CurrentVersion.ToString());
    }

    private void ShowAbout()
    {
        var panel = Column(12);
        panel.Children.Add(Label("DradeVel для Windows", 24, false));
        panel.Children.Add(Label(WindowsUpdate.CurrentVersion + " · Windows x64", 15, true));
        panel.Children.Add(Label("TorrServer MatriX.147.1 · LibVLC", 14, true));
        Page("О приложении", panel, () => ShowSettings("Общие"));
    }

    private void ShowDiagnostics()
    {
        var panel = Column(12);
        panel.Children.Add(Label("Движок: " + (engine.Running ? "работает" : "остановлен"), 14, false));
        panel.Children.Add(Label("Система: " + Environment.OSVersion, 14, false));
        panel.Children.Add(Button("Экспорт диагностики", ExportDiagnostics));
        Page("Диагностика", panel, () => ShowSettings("Общие"));
    }

    private void ExportDiagnostics()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "DradeVel-diagnostics.json", Filter = "JSON (*.json)|*.json" };
        // The file is written only when the dialog is confirmed. Numbers use the same fallbacks as
        // the settings page, so unset values export as their defaults.
        if (dialog.ShowDialog(this) == true) File.WriteAllText(dialog.FileName, new JsonObject
        {
            ["version"] = WindowsUpdate.CurrentVersion?.ToString(),
            ["platform"] = "Windows",
            ["engineRunning"] = engine.Running,
            ["cache"] = Data.Number(settings, "cache", 128),
            ["preload"] = Data.Number(settings, "preload", 32),
            ["peers"] = Data.Number(settings, "peers", 35),
            ["reserveAccess"] = artwork.PreferRelay
        }.ToJsonString());
    }
}
