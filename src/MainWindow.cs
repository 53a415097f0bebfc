/*
 * Builds the movie details page, the resume page, the torrent preparation screens and the episode
 * picker, and reads season and episode numbers out of file paths. ShowDetails draws the movie's
 * facts and a filterable release list, then refreshes both in the background. Choosing a release,
 * or a button on the resume page, calls Prepare. Prepare waits on the shared preparationGate, asks
 * the engine to prepare the magnet, keeps the video files ordered by Episode, and then opens
 * ShowEpisodes or starts BeginPlayback. The screens share the library, viewCancellation, the back
 * action and the remoteUi fields.
 */
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DradeVel.Windows;

public partial class MainWindow : Window
{
    void ShowDetails(JsonObject movie)
    {
        // Outside smoke mode, a visitor who is not signed in gets the account page instead of any
        // details.
        if (!SmokeMode && !library.SignedIn)
        {
            ShowAccount();
            return;
        }
        artwork.ApplyCache(movie);
        StackPanel panel = Column(22);
        // The order of children sets the stacking: the backdrop image, then two gradient layers,
        // then the scroll panel added near the end, which sits on top. The gradients take no mouse
        // input.
        Grid screen = new() { Background = new SolidColorBrush(Color.FromRgb(15, 18, 22)), ClipToBounds = true };
        Image backdrop = new() { Stretch = Stretch.UniformToFill, Opacity = .55 };
        screen.Children.Add(backdrop);
        // At angle 0 this gradient runs left to right, from nearly opaque dark behind the text
        // column to mostly transparent, so the backdrop shows on the right.
        screen.Children.Add(new Border { IsHitTestVisible = false, Background = new LinearGradientBrush(Color.FromArgb(244, 14, 17, 21), Color.FromArgb(55, 14, 17, 21), 0) });
        // At angle 90 this gradient runs top to bottom and darkens the lower part of the page,
        // where the release list sits.
        screen.Children.Add(new Border { IsHitTestVisible = false, Background = new LinearGradientBrush(Color.FromArgb(8, 14, 17, 21), Color.FromArgb(236, 14, 17, 21), 90) });
        StackPanel info = Column(0);

        StackPanel header = Row();
        // Going back returns to the results with this movie's catalog id highlighted and focused.
        // The page-level back action at the end highlights the same id without asking for focus.
        header.Children.Add(Button("Назад", () => ShowResults(
            highlightedCatalogId: Data.Text(movie, "catalog_id", ""), focus: true), "back", true));
        TextBlock heading = Label(Data.Text(movie, "title"), 29);
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(8, 0, 0, 0);
        header.Children.Add(heading);
        header.Margin = new Thickness(0, 0, 0, 12);
        info.Children.Add(header);
        TextBlock facts = Label("", 14, true);
        TextBlock director = Label("", 14, true);
        TextBlock cast = Label("", 14, true);
        TextBlock description = Label("", 16);
        // A fixed line height of 21 with a MaxHeight of 105 caps the description at five lines,
        // and the rest is cut with an ellipsis.
        description.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        description.LineHeight = 21;
        description.MaxHeight = 105;
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        description.Margin = new Thickness(0, 14, 0, 14);
        info.Children.Add(facts);
        info.Children.Add(director);
        info.Children.Add(cast);
        info.Children.Add(description);
        // SyncMeta re-reads the movie object each time, so it can run again after a favorite
        // toggle or after the background refresh changes the fields. Empty parts are dropped
        // before joining, so no doubled separators appear. For example, a duration of 5400 gives
        // "90 мин" by integer division, and a seasons count of 0 adds nothing.
        void SyncMeta()
        {
            facts.Text = string.Join(" · ", new[] {
                Data.Text(movie, "year"),
                Localized.MovieType(Data.Text(movie, "type")),
                Data.Number(movie, "duration") > 0 ? $"{Data.Number(movie, "duration") / 60} мин" : "",
                Data.Number(movie, "seasons") > 0 ? $"{Data.Number(movie, "seasons")} сезонов" : "",
                Data.Text(movie, "rating") is { Length: > 0 } r ? $"★ {r}" : "",
                Data.Text(movie, "age_rating"),
                Data.Text(movie, "country")
            }.Where(v => v.Length > 0));
            // Each credit line stays blank when its field is empty, rather than showing the prefix
            // alone.
            director.Text = Data.Text(movie, "director") is { Length: > 0 } v ? "Режиссёр · " + v : "";
            cast.Text = Data.Text(movie, "actors") is { Length: > 0 } c ? "В ролях · " + c : "";
            description.Text = Data.Text(movie, "description");
        }

        SyncMeta();
        StackPanel actions = Row();
        // The caption is recomputed on each call because the favorite state changes while the page
        // is open.
        string FavoriteCaption() => library.IsFavorite(movie) ? "Убрать из избранного" : "В избранное";
        // The button is declared before it is assigned so its own click handler can reach it. A
        // click can only happen after the assignment.
        Button favorite = null!;
        favorite = Button(FavoriteCaption(), () =>
        {
            library.ToggleFavorite(movie);
            // The caption is the button's text block, alone or beside its icon.
            (favorite.Content as TextBlock ?? ((Panel)favorite.Content).Children.OfType<TextBlock>().First()).Text = FavoriteCaption();
            SyncMeta();
            // The library state is synced in the background after the toggle, and the page does
            // not wait for it.
            Run(SyncQuietly);
        }, "star");
        actions.Children.Add(favorite);
        // "Продолжить" is offered only when the library holds saved progress for this movie.
        if (library.Progress(movie) is not null)
            actions.Children.Add(Button("Продолжить", () => ShowResume(movie), "play"));
        info.Children.Add(actions);
        panel.Children.Add(info);

        TextBlock title = Label("Раздачи · название / размер / сиды", 19);
        title.Margin = new Thickness(0, 20, 0, 10);
        panel.Children.Add(title);
        StackPanel filters = Row();
        ComboBox quality = Choices(new[] { new Choice("", "Любое качество"), new Choice("4K", "4K"), new Choice("1080p", "1080p"), new Choice("720p", "720p") }, "");
        ComboBox hdr = Choices(new[] { new Choice("", "Любой HDR"), new Choice("hdr", "HDR"), new Choice("sdr", "Без HDR") }, "");
        ComboBox audio = Choices(new[] { new Choice("", "Любая озвучка"), new Choice("ru", "Русская") }, "");
        filters.Children.Add(quality); filters.Children.Add(hdr); filters.Children.Add(audio);
        filters.Margin = new Thickness(0, 0, 0, 10);
        panel.Children.Add(filters);
        StackPanel rows = Column(0);
        panel.Children.Add(rows);
        TextBlock status = Label("Поиск дополнительных раздач…", 12, true);
        status.Margin = new Thickness(0, 7, 0, 0);
        panel.Children.Add(status);
        // This list is shared by reference with RenderReleases and with the DetailsView created in
        // RefreshTorrents, so every redraw reads whatever the list holds at that moment.
        List<JsonObject> releases = Data.Rows(movie, "torrents").ToList();
        // RenderReleases clears and rebuilds every row. It runs on the first draw, on each filter
        // change and after the background refresh.
        void RenderReleases()
        {
            rows.Children.Clear();
            // The highlighted release is the one whose catalog id matches the movie's
            // selected_torrent. A missing or empty id highlights nothing.
            string? selected = Data.Text(movie["selected_torrent"] as JsonObject, "catalog_id") is { Length: >0 } v ? v : null;
            // An empty filter choice means no restriction. The "hdr" choice keeps releases whose
            // tags contain HDR in any case, and "sdr" keeps those whose tags do not. Audio
            // compares the language code exactly. The query is lazy and runs in the foreach below,
            // after the rows are cleared.
            IEnumerable<JsonObject> visible = releases.Where(r => Localized.IsRelease(r, movie) &&
                (Selected(quality) is not { Length: >0 } q || Data.Quality(r) == q) &&
                (Selected(hdr) is not { Length: >0 } h || (h == "hdr" ? Data.Text(r, "tags").Contains("HDR", StringComparison.OrdinalIgnoreCase) : !Data.Text(r, "tags").Contains("HDR", StringComparison.OrdinalIgnoreCase))) &&
                (Selected(audio) is not { Length: >0 } a || Data.Text(r, "language") == a));
            // Each row is a two-column grid. Column 0 stretches and holds the facts panel, and
            // column 1 sizes to the menu button added later. The one-pixel bottom border separates
            // rows.
            Border ReleaseRow(JsonObject item)
            {
                Grid grid = new();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel data = Row();
                data.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(data);
                return new Border
                {
                    Child = grid,
                    Background = Data.Text(item, "catalog_id") == selected ? new SolidColorBrush(Color.FromRgb(30, 70, 94)) : Brushes.Transparent,
                    Padding = new Thickness(12),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(100, 83, 99, 112)), BorderThickness = new Thickness(0, 0, 0, 1)
                };
            }
            foreach (JsonObject item in visible)
            {
                Border row = ReleaseRow(item);
                // These casts rely on ReleaseRow's layout, where the grid is the border's child
                // and the facts panel is its first child.
                Grid grid = (Grid)row.Child;
                StackPanel data = (StackPanel)grid.Children[0];
                // Fact adds a small gray label. A hex color string, parsed by ColorConverter,
                // replaces the gray.
                void Fact(string text, string? color = null)
                {
                    var label = new TextBlock { Text = text, FontSize = 12, Margin = new Thickness(0, 0, 12, 0), TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(Color.FromRgb(155, 164, 174)) };
                    if (color is not null) label.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
                    data.Children.Add(label);
                }
                TextBlock name = Label(Data.Text(item, "name"), 14);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                name.Margin = new Thickness(0, 0, 12, 0);
                data.Children.Add(name);
                // The seeder text is formatted by Data.Format and is parsed below to judge how
                // many peers there are.
                string seeds = Data.Format(item, "seeders");
                (string Text, string Color) rank = item.ContainsKey("similarity") || !string.IsNullOrWhiteSpace(Data.Text(item, "relevance"))
                    ? Data.Text(item, "similarity") == "elevated" || Data.Text(item, "relevance") == "elevated" ? ("Необычно похож", "#F7D358")
                    : Data.Text(item, "similarity") == "very_high" || Data.Text(item, "relevance") == "high" ? ("Очень похож", "#5CDB76")
                    : Data.Text(item, "similarity") == "high" || Data.Text(item, "relevance") == "medium" ? ("Похож", "#5CDB76")
                    : ("Возможно", "#60A5FA") : ("", "");
                // Thousands separators are removed before parsing, and unparsable text counts as
                // zero. For example, "1,204" becomes 1204 and gives "Много пиров", 3 gives "Есть
                // пиры", and an empty or odd value gives "Мало пиров".
                int seederCount = int.TryParse(seeds.Replace(",", ""), out int count) ? count : 0;
                (string text, string color) swarm = seederCount >= 5 ? ("Много пиров", "#3DDB72") : seederCount >= 2 ? ("Есть пиры", "#F8B12E") : ("Мало пиров", "#FF5A5F");
                // Size is shown only when the field is not blank.
                if (!string.IsNullOrWhiteSpace(Data.Text(item, "size"))) Fact(Data.Text(item, "size"));
                string language = Localized.Audio(Data.Text(item, "language"));
                // The localized language is shown only if, after compatibility normalization, it
                // contains a Cyrillic letter in U+0400–U+052F.
                if (language.Normalize(NormalizationForm.FormKD).Any(c => c is >= '\u0400' and <= '\u052F') && language.Length > 0) Fact(language);
                // The similarity fact is added only when the rank chain above produced text. It is
                // checked from strongest to weakest, so "medium" relevance gives "Похож" in green,
                // and an unlisted value gives "Возможно" in blue.
                if (rank.Text.Length > 0) Fact(rank.Text, rank.Color);
                // The seeder count is shown as given, with a dash when the field is empty.
                Fact(Data.Text(item, "seeders").Length == 0 ? "сиды: —" : "сиды: " + Data.Text(item, "seeders"));
                Fact(swarm.text, swarm.color);
                // Playing passes the saved progress so playback can resume. "Файлы" passes no
                // progress and asks Prepare for the file chooser.
                void OpenCurrent() => Run(() => Prepare(movie, item, library.Progress(movie), false));
                Action openFiles = () => Run(() => Prepare(movie, item, null, true));
                ContextMenu menu = new();
                // Menu entries are disabled without sign-in. The click handler checks sign-in
                // again, because the state may change after the menu is built.
                void Command(string label, Action run)
                {
                    MenuItem entry = new() { Header = label, IsEnabled = library.SignedIn };
                    entry.Click += (_, _) => { if (library.SignedIn) run(); };
                    menu.Items.Add(entry);
                }
                Command("Проиграть", OpenCurrent);
                Command("Файлы", openFiles);
                Command("Копировать magnet", () => Clipboard.SetText(Data.Text(item, "magnet")));
                Command("Отметить как просмотренное", () =>
                {
                    // The saved position is kept only when progress has a position and its catalog
                    // id matches this movie's after normalization; otherwise it is 0. The file
                    // falls back to the title plus ".mp4", and the index falls back to 0.
                    library.MarkProgress(movie, item, library.Progress(movie)?["position"] is JsonNode &&
                                                     LibraryState.Normalize(Data.Text(movie, "catalog_id")) ==
                                                     LibraryState.Normalize(library.Progress(movie)?["catalog_id"]?.ToString() ?? "") ? Data.Number(library.Progress(movie)!, "position") : 0,
                                     library.Progress(movie)?["file"]?.ToString() ?? Data.Text(movie, "title") + ".mp4",
                                     library.Progress(movie)?["index"] is JsonNode index ? Convert.ToInt64(index.ToJsonString()) : 0, true);
                    Run(SyncQuietly);
                });
                Command("Убрать из истории релиза", () =>
                {
                    // Progress is removed only when the saved entry belongs to this movie's
                    // catalog id, compared after normalization.
                    if (LibraryState.Normalize(Data.Text(movie, "catalog_id")) == LibraryState.Normalize(library.Progress(movie)?["catalog_id"]?.ToString() ?? ""))
                        library.RemoveProgress(movie);
                    Run(SyncQuietly);
                });
                Command("Обновить информацию", () => Run(LoadCatalog));
                // The "•••" button opens the row's context menu at itself. The dots ignore hit
                // testing, so clicks land on the button.
                Button more = Button("", () => menu.IsOpen = true);
                menu.PlacementTarget = more;
                more.Width = 70; more.Height = 36;
                more.Margin = new Thickness(8, 8, 0, 8);
                more.Padding = new Thickness(4); more.Cursor = Cursors.Hand;
                AddHoverEffect(more, Color.FromRgb(0x1F, 0x74, 0x94), Color.FromRgb(0x60, 0x8F, 0xA6), Color.FromRgb(0xB3, 0xCF, 0xE0));
                TextBlock dots = new() { Text = "•••", FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
                dots.IsHitTestVisible = false; more.Content = dots;
                Grid.SetColumn(more, 1);
                grid.Children.Add(more);
                // A left click anywhere on the row plays the release.
                row.MouseLeftButtonUp += (_, _) => OpenCurrent();
                rows.Children.Add(row);
            }
            // The last row's bottom border is removed so the list does not end on a separator.
            if (rows.Children.Count > 0)
                ((Border)rows.Children[rows.Children.Count - 1]).BorderThickness = new Thickness(0);
        }
        screen.Children.Add(Scroll(panel));
        Page(Data.Text(movie, "title"), screen, () => ShowResults(
            highlightedCatalogId: Data.Text(movie, "catalog_id")), true, true);
        // The remoteUi fields record that the details screen for this catalog id is showing and
        // has finished loading.
        remoteUiScreen = "details";
        remoteUiContent = Data.Text(movie, "catalog_id");
        remoteUiLoading = false;
        // Each filter change redraws the list from the shared releases.
        quality.SelectionChanged += (_, _) => RenderReleases();
        hdr.SelectionChanged += (_, _) => RenderReleases();
        audio.SelectionChanged += (_, _) => RenderReleases();
        RenderReleases();
        // The release search and artwork load start without being awaited, so the page shows the
        // releases it already has first.
        Run(() => RefreshTorrents(movie, rows));

        // DetailsView searches for more releases and loads the backdrop; it draws into detached
        // copies, and this page redraws its own rows and facts once it is done. A release found by
        // several sources is listed once.
        async Task RefreshTorrents(JsonObject movie, StackPanel rows)
        {
            // DetailsView shares the releases list, the filters, the status line, the backdrop and
            // the screen. Its rows and text blocks are new and never attached. Its token is the
            // current view's, so leaving the page cancels it.
            var details = new DetailsView
            {
                owner = this, movie = movie, releases = releases, rows = new StackPanel(), quality = quality, hdr = hdr, audio = audio,
                status = status, backdrop = backdrop, screen = screen, ct = viewCancellation.Token,
                facts = new TextBlock(), director = new TextBlock(), cast = new TextBlock(), description = new TextBlock()
            };
            // The release search and the artwork load run at the same time.
            await Task.WhenAll(details.LoadReleases(), details.LoadArtwork());
            // A cancelled view means the page was left, so its controls are not touched.
            if (details.ct.IsCancellationRequested) return;
            // The first release for each magnet is kept. The list is rewritten in place because
            // RenderReleases holds this same instance.
            List<JsonObject> unique = releases.DistinctBy(release => Data.Text(release, "magnet")).ToList();
            releases.Clear();
            releases.AddRange(unique);
            SyncMeta();
            RenderReleases();
        }
    }

    void ShowResume(JsonObject movie)
    {
        // Without saved progress, the details page is shown instead.
        JsonObject? progress = library.Progress(movie);
        if (progress is null) { ShowDetails(movie); return; }
        // A clone of the selected release is used so later changes do not alter the movie. Without
        // one, a minimal release is built from the progress title and magnet.
        JsonObject release = (movie["selected_torrent"] as JsonObject)?.DeepClone().AsObject()
            ?? new JsonObject { ["name"] = Data.Text(progress, "title"), ["magnet"] = Data.Text(progress, "magnet") };
        // A selected release with no magnet takes the one stored in the progress.
        if (Data.Text(release, "magnet").Length == 0) release["magnet"] = Data.Text(progress, "magnet");
        StackPanel panel = Column(10);
        Grid host = new();
        host.Children.Add(panel);
        panel.Children.Add(Label(EpisodeName(Data.Text(progress, "file"), Data.Number(progress, "index")), 17, true));
        panel.Children.Add(Button("Продолжить с " + Data.Clock(Data.Number(progress, "position")), () => Run(() => Prepare(movie, release, progress, false)), "play"));
        panel.Children.Add(Button("Начать заново", () => Run(() => Prepare(movie, release, progress, false, true)), "retry"));
        // Choosing another episode is offered for TV titles or when progress lists more than one
        // file. It passes host so Prepare can draw its overlay over this page instead of replacing
        // it.
        if (Data.Text(movie, "type") == "tv" || Data.Rows(progress, "files").Skip(1).Any())
            panel.Children.Add(Button("Выбрать другую серию", () => Run(() => Prepare(movie, release, progress, true, false, host)), "list"));
        panel.Children.Add(Button("Перейти в карточку фильма", () => ShowDetails(movie), "film"));
        // Removing the entry syncs in the background and switches to the history section.
        panel.Children.Add(Button("Удалить из истории", () => { library.RemoveProgress(movie); Run(SyncQuietly); SelectSection("history"); }));
        Page(Data.Text(movie, "title"), host, () => Run(LoadCatalog), false, false);
    }

    /// <summary>
    /// Episode returns (season, episode), with 0 meaning no season was found. "Show.S02E05.mkv" or
    /// "2x05" gives (2, 5) at once. Otherwise the episode comes from a leading number or an
    /// "episode/серия/ep/e" tag in the file name, and the season from the last "season/сезон/s"
    /// number in the whole path, so the deepest folder wins. Without an episode number, the
    /// fallback is used.
    /// </summary>
    static (int Season, int Episode) Episode(string file, long fallback)
    {
        Match single = Regex.Match(file, @"(?i)(?:S(?<season>\d{1,2})[ ._-]*E(?<episode>\d{1,3})|\b(?<season>\d{1,2})x(?<episode>\d{1,3})\b)");
        if (single.Success) return (int.Parse(single.Groups["season"].Value), int.Parse(single.Groups["episode"].Value));
        string name = Path.GetFileNameWithoutExtension(file.Replace('\\', '/'));
        Match number = Regex.Match(name, @"(?i)(?:^(?<episode>\d{1,3})(?=$|[ ._-])|(?:серия|episode|ep|e)[ ._-]*(?<episode>\d{1,3})(?=$|[ ._-]))");
        Match season = Regex.Matches(file, @"(?i)(?:season|сезон|(?:^|[/\\_. -])s)[ ._-]*(?<season>\d{1,3})(?=$|[/\\_. -])").Cast<Match>().LastOrDefault();
        int seasonNumber = season is null ? 0 : int.Parse(season.Groups["season"].Value);
        int episodeNumber = number.Success ? int.Parse(number.Groups["episode"].Value) : (int)fallback;
        // Catches combined numbering. For "Season 3/305.mkv" the season is 3 and the episode is
        // 305; 305 / 100 = 3 matches the season and 305 % 100 = 5, so the episode becomes 5.
        if (seasonNumber > 0 && episodeNumber >= 100 && episodeNumber / 100 == seasonNumber && episodeNumber % 100 > 0)
            episodeNumber %= 100;
        return (seasonNumber, episodeNumber);
    }

    static string EpisodeName(string file, long fallback)
    {
        (int season, int episode) = Episode(file, fallback);
        // With a season it gives "Сезон N · Серия M". Without one it gives the file name with
        // extension, or an empty string when there is no file.
        return season > 0 ? $"Сезон {season} · Серия {episode}" : file.Length > 0 ? Path.GetFileName(file) : "";
    }

    (Grid Host, StackPanel Panel, TextBlock Status, ProgressBar Indicator) Preparation(string message, Action cancel, bool determinate)
    {
        // Builds the full-page wait screen. The caller gets the status text, the progress bar and
        // the panel so it can report progress and add a retry button. When determinate is false,
        // the bar is indeterminate.
        Grid host = new() { Background = Brushes.Black, ClipToBounds = true };
        host.Children.Add(new Image { Source = filmstrip, Stretch = Stretch.UniformToFill });
        StackPanel panel = Column(24);
        panel.Width = 440;
        panel.VerticalAlignment = VerticalAlignment.Center;
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(new Image { Source = beaver, Width = 136, Height = 136, Margin = new Thickness(0, 0, 0, 14) });
        TextBlock heading = Label("Подготовка к просмотру…", 26);
        heading.FontWeight = FontWeights.SemiBold;
        heading.TextAlignment = TextAlignment.Center;
        panel.Children.Add(heading);
        TextBlock status = Label(message, 15, true);
        status.TextAlignment = TextAlignment.Center;
        status.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(status);
        ProgressBar indicator = new() { IsIndeterminate = !determinate, Height = 7, Margin = new Thickness(0, 19, 0, 15) };
        panel.Children.Add(indicator);
        Button cancelButton = Button("Отмена", cancel);
        cancelButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        cancelButton.HorizontalAlignment = HorizontalAlignment.Center; cancelButton.MinWidth = 140;
        panel.Children.Add(cancelButton);
        host.Children.Add(panel);
        return (host, panel, status, indicator);
    }

    async Task Prepare(JsonObject movie, JsonObject release, JsonObject? progress, bool choose, bool restart = false, Grid? host = null)
    {
        // An episode list is needed when requested, or for a TV title started without progress.
        bool chooseEpisode = choose || (progress is null && Data.Text(movie, "type") == "tv");
        // The overlay form is used only when a host was given and that host is the page showing
        // now. Otherwise a full wait page replaces the content.
        bool inline = chooseEpisode && host is not null && ContentHost.Content == host;
        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(viewCancellation!.Token);
        // The back action in effect before this call is kept so Dismiss can restore it and Cancel
        // can fall back to it.
        Action? previous = back;
        Grid? shade = null;
        bool finished = false;
        StackPanel panel;
        TextBlock status;
        ProgressBar? indicator;
        CancellationToken ct;
        // Dismiss works at most once per overlay: it removes the shade and restores the earlier
        // back action.
        void Dismiss()
        {
            if (shade is null) return;
            host!.Children.Remove(shade);
            shade = null;
            back = previous;
        }
        void Cancel()
        {
            // The operation is cancelled only while it is still running. After that, Cancel only
            // closes the overlay or invokes the previous back action.
            if (!finished) operation.Cancel();
            if (inline) Dismiss();
            else previous?.Invoke();
        }
        if (inline)
        {
            // A semi-transparent shade covers the host. Tab cycles within the dialog, the back
            // action maps to Cancel, and focus starts on the cancel button.
            shade = new Grid { Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)) };
            panel = Column(20);
            panel.Width = 350;
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            TextBlock title = Label("Поиск серий", 22);
            title.FontWeight = FontWeights.SemiBold;
            panel.Children.Add(title);
            status = Label("Подключение к пирам…", 14, true);
            status.Margin = new Thickness(0, 8, 0, 12);
            panel.Children.Add(status);
            indicator = new() { IsIndeterminate = true, Height = 5, Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(indicator);
            Button cancel = Button("Отмена", Cancel, null, false);
            cancel.HorizontalAlignment = HorizontalAlignment.Right;
            panel.Children.Add(cancel);
            shade.Children.Add(new Border { Background = Surface, BorderThickness = new Thickness(1), BorderBrush = Highlight, CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = panel });
            host!.Children.Add(shade);
            back = Cancel;
            cancel.Focus();
            // In overlay mode the linked operation token is used, so Cancel stops the work
            // directly.
            ct = operation.Token;
        }
        else
        {
            var preparation = Preparation("Подключение к пирам…", Cancel, false);
            panel = preparation.Panel;
            status = preparation.Status;
            indicator = preparation.Indicator;
            // On the full page, the token comes from Page, and Cancel is the page's back action.
            ct = Page(Data.Text(movie, "title"), preparation.Host, Cancel, false, true);
        }
        try
        {
            // preparationGate admits one engine preparation at a time, and the finally releases it
            // even on failure or cancellation. Engine messages are localized and shown on the UI
            // thread through the Dispatcher. A cancellation that arrives after the engine returns
            // drops the torrent by its hash.
            await preparationGate.WaitAsync(ct);
            JsonObject state;
            try { state = await engine.Prepare(Data.Text(release, "magnet"), settings, message => Dispatcher.Invoke(() => status.Text = Localized.Notice(message)), ct); if (ct.IsCancellationRequested) { await engine.Drop(Data.Text(state, "hash")); return; } } finally { preparationGate.Release(); }
            // Only video files are kept. They are sorted by the (season, episode) tuple and then
            // by path, so S01E02 comes before S01E10 by number, not by text.
            JsonObject[] files = Data.Rows(state, "file_stats")
                .Where(f => Data.Video(Data.Text(f, "path")))
                .OrderBy(f => Episode(Data.Text(f, "path"), Data.Number(f, "id")))
                .ThenBy(f => Data.Text(f, "path"))
                .ToArray();
            // A release with no video files is dropped, and the exception lands in the general
            // catch, which shows the message with a retry.
            if (files.Length == 0) { await engine.Drop(Data.Text(state, "hash")); throw new IOException("В раздаче нет видеофайлов."); }
            // This gives the index of the saved file in the sorted list, or -1 if there is none.
            // Playback gets it clamped to 0.
            int selected = Array.FindIndex(files, f => progress is not null && LibraryState.Normalize(Data.Text(progress, "file")) == LibraryState.Normalize(Data.Text(f, "path")));
            Playback item = new(movie, release, state, files, Math.Max(0, selected));
            Dismiss();
            // The list opens when it was requested or when a release without progress holds
            // several files. Playback starts at 0 on restart, when the resume setting is "false",
            // or when the saved file was not found; otherwise it starts at the saved position.
            if (chooseEpisode || (progress is null && files.Length > 1)) ShowEpisodes(item);
            else await BeginPlayback(item, restart || Data.Text(settings, "resume") == "false" || selected < 0 ? 0 : Data.Number(progress, "position"), default);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation through the active token only removes any overlay, with no error
            // shown.
            Dismiss();
        }
        catch (Exception error)
        {
            // Errors after a cancellation are ignored, because the screen may already be gone.
            if (ct.IsCancellationRequested) return;
            status.Text = error.Message;
            if (indicator is not null) indicator.Visibility = Visibility.Collapsed;
            // Retry repeats the call with the same arguments, including the inline host.
            // The failed overlay is dismissed first, so the retry's overlay does not stack on it.
            panel.Children.Add(Button("Повторить", () => { Dismiss(); Run(() => Prepare(movie, release, progress, choose, restart, host)); }, "retry"));
        }
        finally { finished = true; }
    }

    void ShowEpisodes(Playback item)
    {
        StackPanel panel = Column(4);
        // Files keep Prepare's sorted order and are grouped by the season that Episode finds, with
        // season 0 collecting files that have no season.
        foreach (IGrouping<int, (JsonObject File, int At)> season in item.Files.Select((f, i) => (File: f, At: i)).GroupBy(x => Episode(Data.Text(x.File, "path"), Data.Number(x.File, "id")).Season))
        {
            StackPanel bodyPanel = Column(0);
            bodyPanel.Margin = new Thickness(20, 10, 2, 8);
            foreach ((_, int at) in season)
            {
                // Each button plays a copy of the playback that points at its own file index.
                Playback next = item with { At = at };
                JsonObject? saved = library.Progress(item.Movie);
                JsonObject? episodeProgress = saved?["episode_progress"]?[next.Index.ToString()] as JsonObject;
                // An episode's saved position is used only when the saved progress refers to this
                // torrent's hash; otherwise it starts at 0. Positions are keyed by the file's
                // index.
                long position = Data.Text(saved, "hash") == item.Hash ? Data.Number(episodeProgress, "position") : 0;
                // The fallback episode number is the file's 1-based place in the whole list.
                string episodeLabel = EpisodeName(next.Path, at + 1);
                string fileName = Path.GetFileNameWithoutExtension(next.Path);
                DockPanel content = new();
                // Inside a season only "Серия N" is shown. Files without a season show the full
                // label, which is their file name.
                TextBlock episode = Label(season.Key == 0 ? episodeLabel : $"Серия {Episode(next.Path, at + 1).Episode}", 14, true);
                episode.Width = 96;
                episode.TextWrapping = TextWrapping.NoWrap;
                DockPanel.SetDock(episode, Dock.Left);
                content.Children.Add(episode);
                TextBlock size = Label(Data.Bytes(Data.Number(next.File, "length")), 13, true);
                size.Width = 90; size.TextAlignment = TextAlignment.Right;
                DockPanel.SetDock(size, Dock.Right);
                content.Children.Add(size);
                TextBlock name = Label(fileName, 14);
                name.TextWrapping = TextWrapping.NoWrap;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                content.Children.Add(name);
                Button row = Button($"{episodeLabel} {fileName}", () => Run(() => BeginPlayback(next, position, default)), null, false);
                row.Content = content;
                row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                bodyPanel.Children.Add(row);
            }
            // Only the season containing the current file starts expanded.
            panel.Children.Add(new Expander { Header = Label(season.Key == 0 ? "Серии и файлы" : $"Сезон {season.Key} · {season.Count()} серий", 17), Foreground = Brushes.WhiteSmoke, Content = bodyPanel, IsExpanded = season.Any(x => x.At == item.At), Margin = new Thickness(3, 14, 3, 5) });
        }
        StackPanel header = Row();
        header.Children.Add(Button("Назад", () => Run(LoadCatalog), "back", true));
        TextBlock movieName = Label(Data.Text(item.Movie, "title") + " · Сезоны и серии", 23);
        movieName.Margin = new Thickness(8, 0, 0, 0);
        header.Children.Add(movieName);
        // The header is inserted at the top after the season loop has filled the panel.
        panel.Children.Insert(0, header);
        // Both the header's back button and the page's back action reload the catalog.
        Page("", Scroll(panel), () => Run(LoadCatalog), false, false);
    }
}
