/*
 * Runs the browsing side of the main window: switching pages, the section rail, loading catalogue
 * pages, the card gallery with endless paging, the search toolbar and the catalogue filter form.
 * Page swaps the visible content and replaces the per-view cancellation token, so work started for
 * an earlier view can see that it is stale. LoadCatalog builds a request path from the section,
 * query and saved filters, shows a cached copy first when there is one, and refreshes that copy in
 * the background through a fetch that shares one request per path. ShowCards keeps its paging and
 * poster state in locals captured by closures and a CardGallery object, and can be resumed later
 * through retainedGalleries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DradeVel.Networking;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;

namespace DradeVel.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each page switch cancels and disposes the previous view token and returns a new one, so
    /// anything awaiting data for the old page sees cancellation. wide and clean both hide the rail
    /// and drop the frame margin. clean also hides the header and skips the fade.
    /// </summary>
    CancellationToken Page(string title, UIElement content, Action? previous = null, bool wide = false, bool clean = false, bool showSearch = false)
    {
        remoteUiScreen = "other"; remoteUiContent = "";
        Tools.IsEnabled = SmokeMode || library.SignedIn;
        // The previous gallery's hooks are cleared here, so its callbacks cannot act on the new
        // page. A gallery that needs them must set them again after calling Page, as ShowCards
        // does for refreshFavorites.
        suspendGallery?.Invoke(); suspendGallery = null; refreshFavorites = null; refreshVisibleArtwork = null;
        Header.Visibility = clean ? Visibility.Collapsed : Visibility.Visible;
        Rail.Visibility = wide || clean || (!SmokeMode && !library.SignedIn) ? Visibility.Collapsed : Visibility.Visible;
        PageFrame.Margin = wide || clean ? new Thickness(0) : new Thickness(14, 10, 18, 12);
        // The token is cancelled before it is disposed, so awaiters see cancellation rather than a
        // disposed source.
        viewCancellation.Cancel(); viewCancellation.Dispose(); viewCancellation = new(); back = previous; closeDeadline = 0;
        BackButton.Visibility = previous is null ? Visibility.Collapsed : Visibility.Visible;
        TitleText.Text = title; TitleText.Visibility = title.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The search text is cleared only when leaving a page that had the search toolbar showing.
        if (!showSearch && SearchToolbar.Visibility == Visibility.Visible) searchField.Clear();
        SearchToolbar.Visibility = showSearch ? Visibility.Visible : Visibility.Collapsed;
        if (showSearch) UpdateSearchFilters();
        ContentHost.Content = content;
        // Clearing the running animation first stops an earlier fade from holding the opacity
        // below 1.
        ContentHost.BeginAnimation(OpacityProperty, null);
        var motion = Data.Text(settings, "motion_mode", "smooth");
        // The fade runs from 0.78 to full opacity, for 110 ms under the "standard" motion mode and
        // 180 ms otherwise. It is skipped for "none", for the light profile and when Windows turns
        // off client-area animation.
        if (!clean && motion != "none" && !LightProfile && SystemParameters.ClientAreaAnimation)
            ContentHost.BeginAnimation(OpacityProperty, new DoubleAnimation(.78, 1, TimeSpan.FromMilliseconds(motion == "standard" ? 110 : 180)));
        return viewCancellation.Token;
    }

    /// <summary>
    /// Rebuilds the rail from scratch each time, so the highlight always follows the current
    /// section value.
    /// </summary>
    void SetNavigation()
    {
        Navigation.Children.Clear();
        foreach (var (id, label, icon) in Categories)
        {
            var button = Button(label, () => SelectSection(id), icon, false);
            button.Tag = id;
            button.Background = section == id ? Highlight : Brushes.Transparent;
            if (section != id) button.BorderBrush = Brushes.Transparent;
            Navigation.Children.Add(button);
        }
        Tools.Children.Clear();
        Tools.Children.Add(Button("Избранное", () => SelectSection("favorite"), "star", true));
        Tools.Children.Add(Button("История", () => SelectSection("history"), "history", true));
        Tools.Children.Add(Button("Поиск", ShowSearch, "search", true));
        Tools.Children.Add(Button("Фильтры каталога", ShowFilters, "filters", true));
        Tools.Children.Add(Button("Аккаунт", ShowAccount, "account", true));
        Tools.Children.Add(Button("Настройки", () => ShowSettings("Воспроизведение"), "settings", true));
        // These tags rely on Favourites and History being the first two tool buttons added above;
        // reordering the additions would tag the wrong buttons.
        Tools.Children.OfType<Button>().ElementAt(0).Tag = "favorite";
        Tools.Children.OfType<Button>().ElementAt(1).Tag = "history";
    }

    /// <summary>
    /// Signed-out users are sent to the account page instead, unless the app runs in smoke mode.
    /// </summary>
    void SelectSection(string id)
    {
        if (!SmokeMode && !library.SignedIn) { ShowAccount(); return; }
        // Playback position is saved before the player is stopped, so leaving a section mid-film
        // keeps the position.
        if (playback != null) { SavePlayback(false); StopPlayer(); }
        section = id;
        // The search section is never remembered as the last section, and settings.json is written
        // only when the value actually changes.
        if (id != "search" && Data.Text(settings, "last_section", "") != id)
        {
            settings["last_section"] = id; Data.Save("settings.json", settings);
        }
        SetNavigation(); Run(LoadCatalog);
    }

    /// <summary>
    /// Maps a category to its default sort; for example "best" gives "rating", and any category not
    /// listed gives "popular".
    /// </summary>
    static string DefaultSort(string category) =>
        category == "new" ? "available" : category == "hot" ? "trending" : category == "ru" ? "date" :
        category is "movies" or "series" or "animation" or "animationtv" or "shows" ? "daily" :
        category == "best" ? "rating" : "popular";

    /// <summary>
    /// "new" and "hot" always use their fixed sort. Other categories read a per-category
    /// "sort_&lt;category&gt;" setting and fall back to the default.
    /// </summary>
    string SortFor(string category) =>
        category is "new" or "hot" ? DefaultSort(category) : Data.Text(settings, "sort_" + category, DefaultSort(category));

    void SaveCatalogFilters()
    {
        settings["catalog_country"] = country; settings["catalog_genre"] = genre;
        settings["catalog_years"] = years;
        Data.Save("settings.json", settings);
    }

    /// <summary>
    /// With ignoreSearchFilters on, a search drops country, genre, years and quality back to their
    /// neutral values and uses the default sort. The rotation field is today's date in CatalogZone,
    /// so the path, and with it the cache file name, changes once a day.
    /// </summary>
    string CatalogPath(string category, string term, long offset)
    {
        var blank = category == "search" && ignoreSearchFilters;
        return "api/catalog?" + Data.Url(("section", category), ("q", term),
            ("country", blank ? "" : country), ("genre", blank ? "0" : genre),
            ("minimum", blank ? "720" : Data.Number(settings, "minimum_quality", 720).ToString()),
            ("limit", "60"), ("sort", blank ? DefaultSort(category) : SortFor(category)),
            ("years", blank ? "" : years),
            ("rotation", TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, CatalogZone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("revision", "29"), ("offset", offset.ToString()));
    }

    /// <summary>
    /// Each distinct path gets its own file, named from the first 20 hex characters of the path's
    /// SHA-256 hash.
    /// </summary>
    static string CatalogCache(string path) =>
        "catalog-v2-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..20] + ".json";

    /// <summary>
    /// Shares one in-flight request per path between callers. The request runs under
    /// catalogLifetime, not under the caller's token. A cancelled caller only stops waiting through
    /// WaitAsync and leaves the request running for the others.
    /// </summary>
    async Task<JsonObject> FetchCatalog(string path, CancellationToken token)
    {
        // An entry that has already completed is dropped, so this call starts a fresh request
        // rather than reusing an old result.
        if (catalogRequests.TryGetValue(path, out var completed) && completed.IsCompleted)
            catalogRequests.Remove(path);
        if (!catalogRequests.TryGetValue(path, out var request))
        {
            request = Task.Run(() => api.Get(path, catalogLifetime.Token));
            catalogRequests[path] = request;
        }
        try { return await request.WaitAsync(token); }
        finally
        {
            // The entry is removed only once it is finished and still the one stored, so a newer
            // request for the same path is not evicted.
            if (request.IsCompleted && catalogRequests.GetValueOrDefault(path) == request)
                catalogRequests.Remove(path);
        }
    }

    /// <summary>
    /// Prefetches the first page of every other category, one at a time, into disk cache and
    /// warmCatalog. Later visits to those categories can then draw at once from cache.
    /// </summary>
    void StartCategoryWarmup(string active)
    {
        // A path with an empty section and query stands for the current filter state, including
        // the rotation day, so changing filters or crossing midnight starts a new warm-up.
        var filterKey = CatalogPath("", "", 0);
        // Within five minutes of a warm-up under the same filters, no new one is started.
        if (warmedFilters == filterKey && DateTime.UtcNow - categoryWarmupAt < TimeSpan.FromMinutes(5)) return;
        categoryWarmupAt = DateTime.UtcNow; warmedFilters = filterKey; warmCatalog.Clear();
        categoryWarmup?.Cancel(); categoryWarmup?.Dispose(); categoryWarmup = new();
        var token = categoryWarmup.Token;
        // The active category is placed first only so that it is dequeued and skipped straight
        // away.
        var queue = new Queue<string>(Categories.OrderBy(x => x.Id == active ? 0 : 1).Select(x => x.Id));
        Run(async () =>
        {
            while (queue.Count > 0 && !token.IsCancellationRequested)
            {
                var id = queue.Dequeue(); if (id == active) continue;
                var path = CatalogPath(id, "", 0); var name = CatalogCache(path);
                try
                {
                    var data = await api.Get(path, token); Data.Save(name, data);
                    warmCatalog[name] = data;
                }
                catch (OperationCanceledException) { return; }
                catch { }
            }
        });
    }

    /// <summary>
    /// The token is read at entry. Every early return after an await checks it, so a reply for a
    /// page the user has already left is dropped.
    /// </summary>
    async Task LoadCatalog()
    {
        var token = viewCancellation.Token;
        try
        {
            SetNavigation();
            // Smoke mode shows 80 demo cards. The BEAVER_SMOKE variable can then open the filter
            // form or the first card's details.
            if (SmokeMode)
            {
                ShowCards(CatalogUi.Demo(80), 80, "", false, 80);
                switch (Environment.GetEnvironmentVariable("BEAVER_SMOKE"))
                {
                    case "filters": ShowFilters(); break;
                    case "details" when CardsPanel() is Panel cards && cards.Children.Count > 0 && cards.Children[0] is Button first:
                        await OpenFilmCard((JsonObject)first.DataContext);
                        break;
                }
                return;
            }
            if (section is "favorite" or "history")
            {
                // The library's own lists, not the catalogue server's: the gallery fills itself from
                // the library and is refreshed in place after each sync.
                ShowCards([], 0, "", section == "history");
                // ShowCards has just set refreshFavorites for these two sections, so it is not
                // null here.
                await refreshFavorites!();
                return;
            }
            var path = CatalogPath(section, query, 0);
            if (section != "search")
                StartCategoryWarmup(section);
            var name = CatalogCache(path);
            // Warmed data in memory is preferred over reading the disk copy.
            if (!warmCatalog.TryGetValue(name, out var result)) result = Data.Read(name);
            // Data.Read gives an empty object for a page never cached.
            if (result.Count > 0)
            {
                // A cached page is shown at once. The fresh copy fetched after it only updates the
                // file, and it appears on the next load.
                ShowCatalogResponse(result, FetchPage, GalleryKey());
                // ShowCatalogResponse calls Page, which cancelled the token read earlier, so the
                // current one is read again.
                token = viewCancellation.Token;
                try
                {
                    var fresh = await FetchCatalog(path, token);
                    // Serialised JSON is compared, so the file is rewritten only when the server's
                    // reply differs from the cached one.
                    if (!token.IsCancellationRequested && fresh.ToJsonString() != result.ToJsonString())
                        Data.Save(name, fresh);
                }
                catch { }
                return;
            }
            ShowLoading("Загружаю…");
            result = await FetchCatalog(path, token);
            if (token.IsCancellationRequested) return;
            Data.Save(name, result);
            ShowCatalogResponse(result, FetchPage, GalleryKey());
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            var content = new StackPanel { Width = 520, Margin = new Thickness(0, 70, 0, 0) };
            Field(content, "Серверы", new TextBlock { Text = api.ServerAddress, TextWrapping = TextWrapping.Wrap });
            Field(content, "Сетевое имя", new TextBlock { Text = ServerFinder.CurrentName(), TextWrapping = TextWrapping.Wrap });
            Field(content, "Доступность", new TextBlock { Text = api.NetworkAvailability, TextWrapping = TextWrapping.Wrap });
            content.Children.Add(SecondaryButton("Закрыть", Close));
            Page("Не удалось загрузить ленту", content, null, false, false);
            Status(error.Message);
            ExceptionReporter.Report("load_catalog", error);
        }
    }

    /// <summary>Further pages of the current section and query, from the given offset.</summary>
    Task<JsonObject> FetchPage(long offset, CancellationToken token) => FetchCatalog(CatalogPath(section, query, offset), token);

    /// <summary>
    /// A retained gallery is known by its first page's path, whose last field is the offset, and
    /// the ratings setting that its cards were drawn with.
    /// </summary>
    string GalleryKey() => CatalogPath(section, query, 0) + "|ratings=" + Data.Text(settings, "ratings", "true");

    /// <summary>
    /// Updates the country list that the filter form offers whenever a response includes it. A
    /// missing nextOffset becomes -1, which means there are no further pages.
    /// </summary>
    void ShowCatalogResponse(JsonObject result, Func<long, CancellationToken, Task<JsonObject>> fetchNext = null, string galleryKey = null)
    {
        if (result["countries"] is JsonArray countryList) countries = countryList.OfType<JsonValue>().Select(x => x.ToString()).ToArray();
        ShowCards(Data.Rows(result, "items"), Data.Number(result, "total", 0), Data.Text(result, "date", ""), false,
            Data.Number(result, "nextOffset", -1), fetchNext, galleryKey);
    }

    /// <summary>
    /// Builds one gallery page. Its local functions and the scroll handler share the locals
    /// declared here, such as next, ct, loadingPage and the key maps. ct stays the default token
    /// until ResumeGallery shows the page, so paging cannot start before that.
    /// </summary>
    void ShowCards(IEnumerable<JsonObject> items, long total, string date, bool history, long next = -1,
        Func<long, CancellationToken, Task<JsonObject>> fetchNext = null, string galleryKey = null)
    {
        var body = Column();
        var cards = new WrapPanel();
        body.Children.Add(cards);
        var pendingArt = new List<(JsonObject Movie, Image Image)>();
        var cardByKey = new Dictionary<string, Button>(StringComparer.Ordinal);
        var movieByKey = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var selectedCard = "";
        // The gallery object holds the poster loading near the viewport and the refresh in place for
        // this page; it works on the same panels, cards and queues.
        var gallery = new CardGallery
        {
            owner = this, cards = cards, cardByKey = cardByKey, movieByKey = movieByKey, pendingArt = pendingArt,
            history = history, selectedCard = selectedCard, fetchNext = fetchNext, galleryKey = galleryKey, next = next
        };
        // Posters are requested only after the gallery has been given its scroll viewer, further
        // down.
        void RequestVisibleArtwork() { if (gallery.scroll is not null) gallery.Load(); }
        // Copies next into the gallery before the snapshot is applied and back afterwards, so the
        // paging code and the gallery agree on the offset.
        async Task RefreshKeepingView(JsonObject snapshot)
        {
            gallery.next = next;
            await gallery.ApplySnapshotAsync(snapshot);
            next = gallery.next;
        }
        async Task RefreshFavorites()
        {
            await gallery.ShowSavedAsync();
            next = gallery.next;
        }
        // Returns true only when the poster address changed. The card then takes the new movie
        // object and its cached poster image.
        bool RefreshCardArtwork(string key, JsonObject movie)
        {
            // A card whose poster address did not change keeps its image.
            var card = cardByKey[key];
            if (Data.Text(card.DataContext as JsonObject, "poster") == Data.Text(movie, "poster")) return false;
            card.DataContext = movie;
            FilmCardImage(card).Source = artwork.CachedPoster(movie);
            return true;
        }
        void AddCards(IEnumerable<JsonObject> values)
        {
            foreach (var value in values)
            {
                // In the history view, the library's own record replaces the server row when the
                // library knows the film.
                var movie = history && KnownMovie(value) is { } known ? known : value;
                var card = FilmCard(movie, OpenFilmCard, history,
                    () => { Run(() => RemoveHistory(movie)); },
                    new JsonObject { ["highlight_query"] = query },
                    image => { pendingArt.Add((movie, image)); RequestVisibleArtwork(); });
                cards.Children.Add(card);
                var key = Data.MovieKey(movie);
                cardByKey[key] = card;
                movieByKey[key] = movie;
                // The dictionaries are keyed by movie key, so a duplicate key points to the card
                // added last.
                if (key == selectedCard) { card.BorderBrush = Highlight; card.BorderThickness = new Thickness(4); }
            }
        }
        AddCards(items);
        var empty = Label(section == "search" ? "Ничего не найдено" : "Пока пусто", 18, true);
        empty.Visibility = cards.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        body.Children.Add(empty);
        var pagination = Column();
        body.Children.Add(pagination);
        // With a server date the footer shows that date and the server's total; otherwise it shows
        // the number of cards on screen.
        var footer = date.Length > 0 ? $"Обновлено {date}\nФильмов: {total}" : $"Позиций: {cards.Children.Count}";
        var isSearch = section == "search";
        string gallerySection = section;
        // Search goes back to the section it came from, and favourites and history go back to
        // search. Other sections have no back target.
        Action previous = isSearch ? SearchBack : section is "history" or "favorite" ? () => SelectSection("search") : null;
        var scroll = Scroll(body);
        CancellationToken ct = default;
        string restoreAnchor = "";
        var suspendedVisible = new HashSet<string>(StringComparer.Ordinal);
        bool restoring = false;
        var requested = new HashSet<Image>();
        int artInFlight = 0;
        // At most 2 posters load at once in the light profile, and 5 otherwise.
        int artLimit = LightProfile ? 2 : 5;
        bool loadingPage = false;
        bool retryNeeded = false;
        bool applyingSnapshot = false;
        // While the view is loaded, this timer asks for visible posters every two seconds. It
        // stops itself on any tick where retryNeeded is false.
        var posterRetry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        posterRetry.Tick += (_, _) =>
        {
            RequestVisibleArtwork();
            if (!retryNeeded) posterRetry.Stop();
        };
        // Unloading forgets pending poster requests and the in-flight count, so a resumed gallery
        // starts counting from zero.
        scroll.Unloaded += (_, _) => { requested.Clear(); artInFlight = 0; posterRetry.Stop(); };
        scroll.Loaded += (_, _) => posterRetry.Start();
        scroll.ScrollChanged += (_, _) =>
        {
            // Scroll events caused by applying a snapshot or restoring a position neither load
            // posters nor load pages.
            if (applyingSnapshot || restoring) return;
            var done = requested.Where(x => x.Source is BitmapSource { IsDownloading: false }).ToArray();
            foreach (var image in done) requested.Remove(image);
            // Finished downloads lower the in-flight count, which never drops below zero; with 3
            // in flight and 5 finished, it becomes 0.
            if (artInFlight > 0) artInFlight = Math.Max(0, artInFlight - done.Length);
            RequestVisibleArtwork();
            // Paging needs a real view token that is not cancelled, and no page load already
            // running.
            if (!loadingPage && ct.CanBeCanceled && ct.IsCancellationRequested is false)
                scroll.Dispatcher.InvokeAsync(async () =>
                {
                    // The pixel rule triggers within 520 px of the bottom of the scrollable area.
                    var byPixels = !restoring && scroll.ScrollableHeight > 0 &&
                        scroll.VerticalOffset > scroll.ScrollableHeight - 520;
                    // Rows are estimated from a 280 px card width. At 1150 px wide there are 4
                    // cards per row, so 60 cards make 15 rows. With 4500 px of height each row is
                    // 300 px, and a view ending at 1200 px has passed 4 rows. That leaves 11 rows,
                    // which is 12 or fewer, so the next page loads.
                    var cardsPerRow = Math.Max(1, (int)Math.Floor(scroll.ViewportWidth / 280));
                    var rows = Math.Ceiling(cards.Children.Count / (double)cardsPerRow);
                    var rowHeight = cards.Children.Count == 0 ? 0 : cards.ActualHeight / rows;
                    var remainingRows = Math.Max(0, rows - Math.Floor((scroll.VerticalOffset + scroll.ViewportHeight) / rowHeight));
                    // A next value of zero or more means the server offered another page.
                    if ((byPixels || remainingRows <= 12) && next >= 0 && fetchNext is not null && !loadingPage)
                    {
                        loadingPage = true;
                        try
                        {
                            var snapshot = await fetchNext(next, ct);
                            // The result is dropped if the view was cancelled or the page now
                            // shows a different card panel.
                            if (ct.IsCancellationRequested || !ReferenceEquals(cards, CardsPanel())) return;
                            // Films already on screen are updated in place rather than shown
                            // twice. Their search highlight is refreshed, and their poster is
                            // queued again if its address changed.
                            var knownBefore = movieByKey.Keys.ToHashSet(StringComparer.Ordinal);
                            var appended = false;
                            foreach (var value in Data.Rows(snapshot, "items"))
                            {
                                var movie = history && KnownMovie(value) is { } known ? known : value;
                                var key = Data.MovieKey(movie);
                                var existing = cardByKey.GetValueOrDefault(key);
                                if (existing != null)
                                {
                                    movieByKey[key] = movie;
                                    UpdateSearchHighlight(existing.Content as StackPanel, movie,
                                        new JsonObject { ["highlight_query"] = query });
                                    if (knownBefore.Contains(key) && RefreshCardArtwork(key, movie))
                                        pendingArt.Add((movie, FilmCardImage(existing)));
                                    continue;
                                }
                                AddCards([movie]); appended = true;
                            }
                            // next moves only when the reply carries a non-negative nextOffset;
                            // otherwise it keeps its current value.
                            if (IntOrNull(snapshot["nextOffset"]) is { } moreOffset && moreOffset >= 0)
                                next = moreOffset;
                            if (appended)
                            {
                                RegisterGallery();
                                empty.Visibility = cards.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                                RefreshSearchSummary();
                                // After a page adds cards, the pagination area receives a manual
                                // loader. It merges the next page the same way, but it does not
                                // refresh search highlights.
                                RenderPagination(pagination, next, loadingPage, scroll, posterRetry,
                                    async () =>
                                    {
                                        var snapshot = await fetchNext(next, ct);
                                        if (ct.IsCancellationRequested) return;
                                        var appended = false;
                                        foreach (var value in Data.Rows(snapshot, "items"))
                                        {
                                            var movie = history && KnownMovie(value) is { } known ? known : value;
                                            var key = Data.MovieKey(movie);
                                            if (cardByKey.ContainsKey(key))
                                            {
                                                movieByKey[key] = movie;
                                                if (RefreshCardArtwork(key, movie)) RequestVisibleArtwork();
                                                continue;
                                            }
                                            AddCards([movie]); appended = true;
                                        }
                                        if (IntOrNull(snapshot["nextOffset"]) is { } newer && newer >= 0)
                                            next = newer;
                                        if (!appended) return;
                                        RegisterGallery(); RequestVisibleArtwork();
                                        empty.Visibility = cards.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                                        RefreshSearchSummary();
                                    });
                            }
                            else loadingPage = false;
                            RequestVisibleArtwork();
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception error) { ExceptionReporter.Report("catalog_page", error); }
                        finally { loadingPage = false; }
                    }
                }, DispatcherPriority.Background);
        };
        (gallery.scroll, gallery.requested, gallery.pagination, gallery.emptyMessage, gallery.posterRetry, gallery.artLimit) = (scroll, requested, pagination, empty, posterRetry, artLimit);
        (gallery.gallerySection, gallery.previous, gallery.isSearch, gallery.footer, gallery.suspendedVisible, gallery.restoreAnchor) = (gallerySection, previous, isSearch, footer, suspendedVisible, restoreAnchor);
        // Marks this section as the remote UI's current screen and lets the window ask this
        // gallery for visible posters.
        void RegisterGallery()
        {
            remoteUiScreen = gallerySection; remoteUiLoading = false;
            refreshVisibleArtwork = RequestVisibleArtwork;
        }
        // When the server gave no date, the footer's count is recomputed from the cards now on
        // screen.
        void RefreshSearchSummary()
        {
            if (date.Length == 0) gallery.footer = $"Позиций: {cards.Children.Count}";
            Footer.Text = gallery.footer;
            if (isSearch) UpdateSearchFilters();
        }
        // Shows the same scroll viewer again through Page and stores the new view token in both ct
        // and the gallery. This runs on first display and again whenever a retained gallery is
        // resumed.
        void ResumeGallery()
        {
            ct = gallery.ct = Page("", scroll, previous, false, false, isSearch);
            RegisterGallery(); RefreshSearchSummary();
        }
        // Galleries with a key can be resumed or updated in place later. Once there are more than
        // 12, the key enumerated first is dropped, along with its update handler.
        if (galleryKey != null)
        {
            retainedGalleries[galleryKey] = ResumeGallery;
            galleryUpdates[galleryKey] = snapshot =>
            {
                // The refresh starts here without being awaited, and the handler returns at once.
                RefreshKeepingView(snapshot);
                return Task.CompletedTask;
            };
            if (retainedGalleries.Count > 12)
            {
                var stale = retainedGalleries.Keys.First();
                retainedGalleries.Remove(stale);
                galleryUpdates.Remove(stale);
            }
        }
        ResumeGallery();
        // This is set after ResumeGallery because Page, which it calls, clears refreshFavorites.
        if (gallerySection is "favorite" or "history") refreshFavorites = RefreshFavorites;
    }

    /// <summary>
    /// The box follows the toolbar's width up to 480 px. The search button is docked right and
    /// added first, so the field fills the rest.
    /// </summary>
    void InitializeSearchToolbar()
    {
        var centered = new DockPanel { MaxWidth = 480 };
        centered.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = SearchToolbar });
        centered.HorizontalAlignment = HorizontalAlignment.Left;
        searchField = new() { MaxLength = 160 }; searchField.Margin = new(3); searchField.MinHeight = 36;
        AutomationProperties.SetName(searchField, "Название фильма или сериала");
        // Enter starts a search and is marked handled, so it goes no further.
        searchField.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Search(); } };
        var searchButton = Button("Найти", Search, "search", true);
        searchButton.Width = 42; searchButton.Padding = new(4); DockPanel.SetDock(searchButton, Dock.Right);
        centered.Children.Add(searchButton); centered.Children.Add(searchField);
        SearchToolbar.Children.Add(centered);
        var notices = Row();
        searchFilters = Label("", 12, true); notices.Children.Add(searchFilters);
        // This button only sets ignoreSearchFilters and reloads. CatalogPath then sends the search
        // with neutral filters, and the saved filters are left unchanged.
        clearSearchFilters = Button("Сбросить для поиска", () =>
        {
            ignoreSearchFilters = true; Run(LoadCatalog);
        }, null, false);
        notices.Children.Add(clearSearchFilters);
        SearchToolbar.Children.Add(notices);
    }

    /// <summary>
    /// Shown for the search section while the query is empty, with the search toolbar visible and
    /// Back returning to the previous section.
    /// </summary>
    void ShowSearchHint()
    {
        var prompt = Label("Введите название фильма или сериала", 16, true);
        prompt.VerticalAlignment = VerticalAlignment.Top; prompt.Margin = new(3, 4, 0, 0);
        Page("", prompt, SearchBack, false, false, true);
    }

    /// <summary>
    /// Filters count as active when they are not ignored and a country, genre or year is chosen or
    /// the minimum quality is above 720. The quality part always appears in the summary while
    /// filters are active. The summary label is shown and hidden together with the reset button.
    /// </summary>
    void UpdateSearchFilters()
    {
        var active = !ignoreSearchFilters && (country.Length > 0 || genre != "0" || years.Length > 0 ||
            Data.Number(settings, "minimum_quality", 720) > 720);
        searchFilters.Text = active ? string.Join(" · ", new[] { country.Length > 0 ? "Страна: " + country : "",
            genre != "0" ? "Выбран жанр" : "", years.Length > 0 ? "Годы: " + years.Replace(",", ", ") : "",
            $"От {Data.Number(settings, "minimum_quality", 720)}p" }.Where(x => x.Length > 0)) : "";
        clearSearchFilters.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        searchFilters.Visibility = clearSearchFilters.Visibility;
    }

    /// <summary>
    /// Returns to the section saved when search was opened.
    /// </summary>
    void SearchBack() => SelectSection(searchReturnSection);

    /// <summary>
    /// On first entry to search, the current section is remembered and the field is cleared before
    /// the reload. If search is already the section but another page covers it, results are
    /// reloaded for the current query, or the hint is shown when the query is empty.
    /// </summary>
    void ShowSearch()
    {
        if (section != "search")
        {
            searchReturnSection = section; section = "search"; searchField.Text = "";
            SetNavigation(); Run(LoadCatalog);
        }
        else if (SearchToolbar.Visibility != Visibility.Visible)
        {
            if (query.Length > 0) Run(LoadCatalog); else ShowSearchHint();
        }
        searchField.Focus();
    }

    /// <summary>
    /// The item whose Id matches is selected, and the first item is used when nothing matches.
    /// </summary>
    static ComboBox Choices(IEnumerable<Choice> choices, string selected)
    {
        var values = choices.ToArray();
        return new(){ ItemsSource=values, SelectedItem=values.FirstOrDefault(x=>x.Id==selected)??values.FirstOrDefault(), Margin=new(4), MinHeight=32,MinWidth=130 };
    }

    /// <summary>
    /// Gives an empty Id when nothing is selected.
    /// </summary>
    static string Selected(ComboBox combo) => (combo.SelectedItem as Choice)?.Id ?? "";
    static void Field(Panel panel, string label, UIElement editor) { var caption=Label(label,13,true); caption.Margin=new(4,9,0,1); panel.Children.Add(caption); panel.Children.Add(editor); }

    /// <summary>
    /// The form edits the saved catalogue filters. Countries come from the last catalogue response
    /// that listed them. The sort box is locked to the fixed sort for "new" and "hot".
    /// </summary>
    void ShowFilters()
    {
        var content=Column(8);
        var byCountry=Choices([new Choice("","Любая страна"),..countries.Select(x=>new Choice(x,CatalogUi.Country(x)))],country);
        var byGenre=Choices(CatalogUi.Rows("genres").Select(x=>new Choice(x["id"].ToString(),x["name"].ToString())),genre);
        var fixedSort=section is "new" or "hot";
        var sortChoices=fixedSort?[new Choice(SortFor(section),section=="new"?"По дате доступности":"По мировому тренду")]:CatalogUi.Sorts(section).Select(x=>new Choice(x["id"].ToString(),x["name"].ToString())).ToArray();
        var bySort=Choices(sortChoices,SortFor(section)); bySort.IsEnabled=!fixedSort;
        Field(content,"Страна",byCountry); Field(content,"Жанр",byGenre); Field(content,"Сортировка",bySort);
        var yearSummary=Label("",14,true); content.Children.Add(yearSummary);
        // Years come from CatalogUi.YearArray over the saved years string and are parsed to
        // integers for the check boxes.
        var yearPanel=Column(); var selected=new HashSet<int>(CatalogUi.YearArray(years).Select(x=>int.Parse(x.ToString())));
        // Offers 1880 through next year, newest first, plus any saved year outside that range.
        // Distinct removes duplicates.
        var allYears=Enumerable.Range(1880,DateTime.Now.Year+2-1880).Concat(selected).Distinct().OrderDescending();
        foreach(var year in allYears)
        {
            var check=new CheckBox{Content=year.ToString(),IsChecked=selected.Contains(year),MinHeight=32,Margin=new(5,3,5,3)};
            AutomationProperties.SetName(check,"Год "+year);
            check.Checked+=(_,_)=>{selected.Add(year);Update();}; check.Unchecked+=(_,_)=>{selected.Remove(year);Update();}; yearPanel.Children.Add(check);
        }
        // The summary shows "any year" when nothing is ticked, and otherwise the number of ticked
        // years.
        void Update()=>yearSummary.Text=selected.Count==0?"Любой год":"Выбрано "+selected.Count+" год(а/лет)";
        Update();
        var yearScroll=Scroll(yearPanel); yearScroll.MaxHeight=150; Field(content,"Годы",yearScroll);
        var actions=Row(); actions.Margin=new(0,14,0,0);
        // Apply stores the sort under the current section's key, normalises the years with
        // CatalogUi.Years and resets the minimum quality to 720 before saving and reloading.
        var apply=Button("Применить",()=>{country=Selected(byCountry);genre=Selected(byGenre);sort=Selected(bySort);settings["sort_"+section]=sort;years=CatalogUi.Years(string.Join(",",selected));settings["minimum_quality"]=720;SaveCatalogFilters();Run(LoadCatalog);},null,false);
        var reset=Button("Сбросить",()=>{country="";genre="0";sort=DefaultSort(section);settings["sort_"+section]=sort;years="";settings["minimum_quality"]=720;SaveCatalogFilters();Run(LoadCatalog);},null,false);
        // Closing the form and the back action both switch to the "new" section and reload its
        // catalogue.
        var close=Button("Закрыть",()=>{section="new";SetNavigation();LoadCatalog();},null,false);
        foreach(var button in new[]{apply,reset,close}){button.Width=122;button.HorizontalContentAlignment=HorizontalAlignment.Center;button.Margin=new(4,0,8,0);actions.Children.Add(button);}
        content.Children.Add(actions);
        Page("Фильтры каталога",Scroll(content),()=>{section="new";SetNavigation();LoadCatalog();},false);
    }
}
