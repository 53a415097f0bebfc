/*
 * Runs an end-to-end smoke scenario against the library and the window's own UI, then writes every
 * check to smoke.json and closes the window. SmokeAccount signs in, syncs, changes progress and
 * then drives the favorites grid, device renaming, remote playback and navigation commands, and a
 * RemoteCommandTiming calculation. Each step records a boolean or value in one JsonObject. The
 * helpers Verify and Descendants let it poll for UI changes and find controls in the visual tree.
 * The rest of the file holds the category table, shared brushes and small UI helpers.
 */
using System.IO;
using System.Collections;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using WinMessageBox = System.Windows.MessageBox;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Markup;
using static DradeVel.Windows.Data;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace DradeVel.Windows;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window {
    async Task SmokeAccount() {
        var result = new JsonObject();
        // Any exception from a step ends the scenario early, but the results gathered so far are
        // still saved together with the exception message.
        try {
            await library.Login("windows-smoke@example.invalid", "synthetic-test-password-0123", false);
            await library.Sync();
            var movie = new JsonObject { ["catalog_id"] = "tv-smoke", ["title"] = "Тестовый сериал" };
            var original = library.Progress(movie) ?? throw new IOException("История не получена.");
            result["initialPosition"] = Data.Number(original, "position");
            result["initialEpisode"] = Data.Number(original, "index");
            result["favoriteReceived"] = library.IsFavorite(movie);
            // The stored progress is deep-cloned so that changing the position does not alter the
            // node returned by Progress before SaveProgress is called.
            var updated = original.DeepClone().AsObject();
            updated["position"] = 29000;
            library.SaveProgress(movie, updated);
            await library.Sync();
            result["savedPosition"] = Data.Number(library.Progress(movie), "position");
            section = "favorite";
            await LoadCatalog();
            // These casts assume LoadCatalog has placed a ScrollViewer holding a StackPanel whose
            // first child is the card WrapPanel. A different layout throws InvalidCastException,
            // which ends up in result["error"].
            var favoritesView = (ScrollViewer)ContentHost.Content;
            var favoritesCards = (WrapPanel)((StackPanel)favoritesView.Content).Children[0];
            var originalCard = favoritesCards.Children.OfType<Button>().First();
            // The tick timer runs only while the favorites checks are waiting for live changes. It
            // is stopped again before the device steps.
            tick.Start();
            // A phase marker is written at each favorites checkpoint. The Verify call that follows
            // waits for the grid to reflect the next change.
            Save("smoke-phase.json", new JsonObject { ["phase"] = "favorites-visible" });
            // The check passes once the first card in the existing grid carries the catalog_id
            // remote-newest, meaning a newly arrived favorite was placed in front.
            await Verify(() => {
                var item = favoritesCards.Children.OfType<Button>().FirstOrDefault()?.DataContext as JsonObject;
                return item != null && Data.Text(item, "catalog_id") == "remote-newest";
            });
            result["newestFavoriteFirst"] = Data.Text(library.Favorites.First(), "catalog_id") == "remote-newest";
            await Verify(() => {
                var content = favoritesCards.Children.OfType<Button>().First().Content as StackPanel;
                // A loaded poster is recognised only when the card's first image holds a
                // BitmapImage that is not the placeholder in placeholderPoster.
                if (content is not null && ((Grid)content.Children[0]).Children[0] is Image image && image.Source is BitmapImage) return image.Source != placeholderPoster;
                return false;
            });
            result["favoritePosterLoadedLive"] = true;
            // Reference checks confirm that the live update changed the existing view and cards in
            // place rather than rebuilding the page.
            result["favoritesViewRetained"] = ReferenceEquals(ContentHost.Content, favoritesView);
            result["existingCardRetained"] = favoritesCards.Children.Contains(originalCard);
            Save("smoke-phase.json", new JsonObject { ["phase"] = "favorite-arrived" });
            await Verify(() => !favoritesCards.Children.OfType<Button>().Any(card => Data.Text(card.DataContext as JsonObject, "catalog_id") == "remote-newest"));
            result["favoriteRemovedLive"] = !library.Favorites.Any(x => Data.Text(x, "catalog_id") == "remote-newest");
            tick.Stop();
            var devices = await library.RemoteRequest("manage", new JsonObject { ["action"] = "list" });
            // Single throws unless exactly one listed device has current equal to the text "true".
            var current = Data.Rows(devices, "devices").Single(x => Data.Text(x, "current") == "true");
            await library.RemoteRequest("manage", new JsonObject { ["action"] = "rename", ["device_id"] = Data.Text(current, "device_id"), ["name"] = "Гостиная" });
            var accountPanel = Column();
            Page("Аккаунт", Scroll(accountPanel));
            await LoadDevices(accountPanel, null);
            result["deviceNameShown"] = Descendants<TextBlock>(accountPanel).Any(x => x.Text.StartsWith("Гостиная"));
            RenameDevice(accountPanel, Data.Text(current, "device_id"), "Гостиная");
            Descendants<TextBox>(accountPanel).Single().Text = "Спальня";
            // The Save button is found by its automation name, and a Click event is raised on it
            // directly without any mouse input.
            Descendants<Button>(accountPanel).Single(x => AutomationProperties.GetName(x) == "Сохранить").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Verify(() => Descendants<TextBlock>(accountPanel).Any(x => x.Text.StartsWith("Спальня")));
            result["deviceRenamedFromAccount"] = true;
            var playback = new JsonObject {
                ["command_id"] = Guid.NewGuid().ToString(), ["action"] = "play",
                ["payload"] = new JsonObject {
                    ["movie"] = movie.DeepClone(), ["release"] = new JsonObject { ["magnet"] = "invalid-fixture" }
                }
            };
            await ExecuteRemote(playback, library.UserId);
            result["preparationErrorShown"] = Descendants<TextBlock>((DependencyObject)ContentHost.Content).Any(x => x.Text == "Не удалось подготовить просмотр");
            // If back is null, nothing is invoked, and the following Verify times out and throws.
            var failedPage = ContentHost.Content; back?.Invoke();
            await Verify(() => !ReferenceEquals(ContentHost.Content, failedPage));
            result["preparationErrorBackWorks"] = true;
            var uiNavigation = new JsonObject {
                ["command_id"] = Guid.NewGuid().ToString(), ["action"] = "navigate",
                ["payload"] = new JsonObject {
                    ["screen"] = "movies",
                    ["filters"] = new JsonObject {
                        ["reset"] = true, ["country"] = "US", ["genre_id"] = 35,
                        ["years"] = new JsonArray(2020, 2024), ["sort"] = "rating"
                    }
                }
            };
            await ExecuteRemote(uiNavigation, library.UserId);
            // genre is compared with the string "35" even though the command sends the number 35,
            // and the two years are expected joined as "2020,2024".
            result["uiFiltersApplied"] = remoteUiScreen == "movies" && !remoteUiLoading && country == "US" && genre == "35" && years == "2020,2024" && SortFor(section) == "rating";
            // Worked numbers: ui_queue_ms = 100 - 80 = 20, and execution_ms = 2100 - 100 = 2000.
            // The wall clock jumps back from 900000 to 500000, below _received_at of 999999. After
            // the tick advances to 9100, the second snapshot must still report execution_ms 2000
            // and finished_at_ms 500000.
            long clockWall = 900_000, clockTick = 100;
            var timing = new RemoteCommandTiming(new JsonObject { ["_received_at"] = 999_999, ["_received_tick"] = 80 },
                () => clockWall, () => clockTick);
            clockWall = 500_000; clockTick = 2_100;
            var before = timing.Snapshot(true);
            clockTick = 9_100;
            var after = timing.Snapshot(true);
            result["remoteTimingMonotonic"] = Data.Number(before, "execution_ms") == 2_000 && Data.Number(before, "ui_queue_ms") == 20
                && Data.Number(after, "execution_ms") == 2_000 && Data.Number(after, "finished_at_ms") == 500_000;
            result["uiNavigationFocusMoved"] = Navigation.Children.OfType<Button>().Any(x => x.Tag as string == "movies" && x.IsKeyboardFocusWithin);
            var cards = Descendants<Button>((DependencyObject)ContentHost.Content).Select(x => x.DataContext as JsonObject).OfType<JsonObject>().ToArray();
            // Exactly two filtered cards are expected, with the ui-2024 card first.
            result["uiFilteredCardsVisible"] = cards.Length == 2 && Data.Text(cards[0], "catalog_id") == "ui-2024";
            ShowFilters();
            // Waiting at Loaded priority lets the filter view lay out, so its controls can be
            // reached through VisualTreeHelper.
            await Dispatcher.InvokeAsync(UpdateLayout, System.Windows.Threading.DispatcherPriority.Loaded);
            var filterView = (DependencyObject)ContentHost.Content;
            // The combo boxes are identified by position: the third must hold 6 sorts, and the
            // second must list as many items as CatalogUi has genres.
            result["uiSortsAndGenresParity"] = Descendants<ComboBox>(filterView).ElementAt(2).Items.Count == 6
                && Descendants<ComboBox>(filterView).ElementAt(1).Items.Count == CatalogUi.Rows("genres").Count();
            result["uiMultiYearChecked"] = Descendants<CheckBox>(filterView).Count(x => x.IsChecked == true) == 2;
            await ExecuteRemote(new JsonObject {
                ["command_id"] = Guid.NewGuid().ToString(), ["action"] = "navigate",
                ["payload"] = new JsonObject { ["screen"] = "details", ["movie"] = new JsonObject {
                    ["catalog_id"] = "ui-2024", ["title"] = "UI 2024", ["type"] = "movie" } }
            }, library.UserId);
            // player being null shows that opening details by remote command did not start
            // playback.
            result["uiCardOpenedWithoutPlayback"] = remoteUiScreen == "details" && remoteUiContent == "ui-2024" && player is null;
            foreach (var target in new[] { "favorite", "history" }) {
                await ExecuteRemote(new JsonObject {
                    ["command_id"] = Guid.NewGuid().ToString(), ["action"] = "navigate",
                    ["payload"] = new JsonObject { ["screen"] = target }
                }, library.UserId);
                result["uiSection_" + target] = remoteUiScreen == target && !remoteUiLoading;
            }
        } catch (Exception ex) { result["error"] = ex.Message; }
        // Save and Close always run, because the catch above swallows every exception.
        Save("smoke.json", result); Close();
    }
    /// <summary>
    /// Checks the condition up to 150 times, 100 ms apart, for about 15 seconds in total. It
    /// returns as soon as the condition holds, and throws IOException if it never does.
    /// </summary>
    internal static async Task Verify(Func<bool> condition) {
        for (var n = 0; n < 150; n++) { if (condition()) return; await Task.Delay(100); }
        throw new IOException("Фоновая сетка избранного не обновилась.");
    }
    /// <summary>
    /// Each entry is a section id, its display title and an icon key.
    /// </summary>
    private static readonly (string Id, string Title, string Icon)[] Categories = [
        ("new", "Новинки", "new"), ("hot", "Горячие", "popular"), ("movies", "Фильмы", "movies"), ("series", "Сериалы", "series"),
        ("ru", "RU", "flag"), ("animation", "Мультфильмы", "animation"), ("animationtv", "Мультсериалы", "animationtv"),
        ("shows", "Док/шоу", "list"), ("best", "Лучшие фильмы", "popular"), ("uhd", "Фильмы в 4K", "film_4k")
    ];
    private static readonly Brush Surface = new SolidColorBrush(MediaColor.FromRgb(27, 34, 43));
    private static readonly Brush Muted = new SolidColorBrush(MediaColor.FromRgb(167, 177, 192));
    private static readonly Brush Highlight = new SolidColorBrush(MediaColor.FromRgb(54, 67, 84));
    /// <summary>
    /// Because the field is static, every MainWindow instance shares these entries.
    /// </summary>
    private static readonly Dictionary<string, DrawingImage> Glyphs = [];
    /// <summary>
    /// Resolved once when the type is initialised. If the zone id is not found, the exception
    /// surfaces as a TypeInitializationException on first use of MainWindow.
    /// </summary>
    private static readonly TimeZoneInfo CatalogZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Qyzylorda");
    /// <summary>
    /// When the startup video fails, the still image is shown in its place.
    /// </summary>
    void StartupVideoFailed(object sender, ExceptionRoutedEventArgs args) {
        StartupVideo.Visibility = Visibility.Collapsed;
        StartupStill.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Empty or whitespace-only input is ignored. query is set before SelectSection so the search
    /// section can read it.
    /// </summary>
    void Search() {
        var text = searchField.Text.Trim();
        if (text.Length == 0) return;
        query = text; SelectSection("search");
    }
    /// <summary>
    /// Adds a right-aligned, single-line label that truncates with an ellipsis. Grid.SetColumn only
    /// affects placement when row is a Grid.
    /// </summary>
    private static void AddWithNumber<T>(int column, string value, bool muted, ref T row) where T : Panel {
        var label = Label(value, 13, muted);
        label.TextAlignment = TextAlignment.Right;
        label.TextWrapping = TextWrapping.NoWrap;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.Margin = new Thickness(8, 0, 2, 0);
        Grid.SetColumn(label, column);
        row.Children.Add(label);
    }
    /// <summary>
    /// Simulates a left-button release on the overlay, stamped with the current
    /// Environment.TickCount.
    /// </summary>
    private static void ClickOverlay(UIElement videoOverlay) =>
        videoOverlay.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
    /// <summary>
    /// Builds the same command shape that SmokeAccount writes by hand. A null payload becomes an
    /// empty object.
    /// </summary>
    internal static JsonObject RemoteCommand(string action, JsonObject? payload = null) => new() {
        ["command_id"] = Guid.NewGuid().ToString(), ["action"] = action, ["payload"] = payload ?? new JsonObject()
    };
    /// <summary>
    /// Walks the visual tree depth-first, returning the root itself first if it matches. It only
    /// finds elements that are already in the visual tree.
    /// </summary>
    internal static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject {
        if (root is T value) yield return value;
        for (var n = 0; n < VisualTreeHelper.GetChildrenCount(root); n++)
            foreach (var child in Descendants<T>(VisualTreeHelper.GetChild(root, n))) yield return child;
    }
    private sealed partial record Playback(JsonObject Movie, JsonObject Release, JsonObject Torrent, JsonObject[] Files, int At) {
        public string Hash => Data.Text(Torrent, "hash");
        /// <summary>
        /// Throws if At is outside the bounds of Files.
        /// </summary>
        public JsonObject File => Files[At];
        /// <summary>
        /// Uses At + 1 as the fallback when the file has no id, so At 0 gives index 1.
        /// </summary>
        public int Index => (int)Data.Number(File, "id", At + 1);
        public string Path => Data.Text(File, "path");
    }
}
