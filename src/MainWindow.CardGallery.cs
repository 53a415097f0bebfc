/*
 * Builds and maintains a scrolling gallery of movie cards inside MainWindow, lazily fetching their
 * posters. Append turns JSON movie records into card buttons keyed by movie key and queues each
 * card's image in pendingArt. Load fetches posters for queued images nearest the viewport center,
 * keeps at most artLimit fetches running, and schedules itself again after each one finishes.
 * Scroll, layout and timer events feed into LoadMore, which also starts the next page load near
 * the bottom. Remember records the scroll position and an anchor card and frees distant posters;
 * Show reinstalls the page and restores that position over two dispatcher passes.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DradeVel.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Card gallery for one category; posters and further pages load as the user scrolls.
    /// </summary>
    private sealed partial class CardGallery
    {
        /// <summary>
        /// Maps each movie key to its card button; Append uses it to skip duplicates, while
        /// Remember and Show use it to find the anchor and selected cards.
        /// </summary>
        public Dictionary<string, Button> cardByKey;
        public MainWindow owner;
        /// <summary>
        /// Every appended card's movie and image. Load treats an image as still needing a poster
        /// when its Source is null, or is the placeholder and Artwork allows a retry.
        /// </summary>
        public List<(JsonObject Movie, Image Image)> pendingArt;
        /// <summary>
        /// When true, Append adds a watch-progress line under each card that has saved progress.
        /// </summary>
        public bool history;
        public string selectedCard;
        public WrapPanel cards;
        public Dictionary<string, JsonObject> movieByKey;
        public CancellationToken ct;
        /// <summary>
        /// True while Show restores the scroll position; Load does nothing during that time.
        /// </summary>
        public bool restoring;
        public ScrollViewer scroll;
        /// <summary>
        /// Count of poster fetches now running, capped by artLimit.
        /// </summary>
        public int artInFlight;
        public int artLimit;
        /// <summary>
        /// Images with a fetch in flight, so repeated Load calls never request the same image
        /// twice.
        /// </summary>
        public HashSet<Image> requested;
        public Func<long, CancellationToken, Task<JsonObject>> fetchNext;
        public long next;
        public bool loadingPage;
        /// <summary>
        /// When set, LoadMore starts no page loads; RetryPage still starts one directly.
        /// </summary>
        public bool retryNeeded;
        public StackPanel pagination;
        public DispatcherTimer posterRetry;
        public double offset;
        /// <summary>
        /// Key of the card Remember anchored on, plus its Y offset in restoreTop, used by Show to
        /// undo layout drift.
        /// </summary>
        public string restoreAnchor;
        public double restoreTop;
        public HashSet<string> suspendedVisible;
        public Action previous;
        public bool isSearch;
        public string footer;
        public string? galleryKey;
        public bool applyingSnapshot;
        public string gallerySection;
        public TextBlock emptyMessage;

        internal void Append(IEnumerable<JsonObject> batch)
        {
            foreach (var movie in batch)
            {
                var key = Data.MovieKey(movie);
                // A key already present keeps its first card, so overlapping pages add no
                // duplicates.
                if (cardByKey.ContainsKey(key)) continue;
                var content = Column(0);
                // The placeholder brush sits behind the image, so it shows through while the image
                // has no Source.
                var art = new Grid { Width = 162, Height = 224, Background = new ImageBrush(owner.placeholderPoster) { Stretch = Stretch.UniformToFill } };
                var image = new Image { Stretch = Stretch.UniformToFill, Source = owner.artwork.CachedPoster(movie)! };
                art.Children.Add(image);
                // Queued even when a cached poster was found; Load skips images whose Source is
                // neither null nor the placeholder.
                pendingArt.Add((movie, image));
                var rating = Data.Text(movie, "rating", "");
                void Badge(string value, HorizontalAlignment edge)
                {
                    var badge = new Border { Background = new SolidColorBrush(Color.FromArgb(178, 7, 11, 20)), CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(8, 8, 8, 8), HorizontalAlignment = edge, VerticalAlignment = VerticalAlignment.Top, Child = Label(value, 12, false) };
                    art.Children.Add(badge);
                }
                Badge(Data.Text(movie, "year", ""), HorizontalAlignment.Left);
                Badge(Data.Text(movie, "type", "") == "tv" ? "Сериал" : "Фильм", HorizontalAlignment.Center);
                // The setting defaults to "true", so the rating badge shows unless it is
                // explicitly turned off.
                if (Data.Text(owner.settings, "ratings", "true") == "true") Badge(rating, HorizontalAlignment.Right);
                // The rounded clip also trims the badges, which lie inside the same grid.
                art.Clip = new RectangleGeometry(new Rect(0, 0, art.Width, art.Height), 8, 8);
                content.Children.Add(art);
                var title = Label(Data.Text(movie, "title", "Без названия"), 14, false);
                // A fixed height of 36 with a line height of 18 limits the title to exactly two
                // lines.
                title.Margin = new Thickness(2, 7, 2, 0); title.Height = 36; title.VerticalAlignment = VerticalAlignment.Top; title.LineHeight = 18; title.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                title.TextTrimming = TextTrimming.CharacterEllipsis; title.Width = 158;
                content.Children.Add(title);
                if (history) if (owner.library.Progress(movie) is { } state)
                {
                    var progress = Label(EpisodeName(Data.Text(state, "file", ""), Data.Number(state, "index", 0)) + "  ·  " + Data.Clock(Data.Number(state, "position", 0)), 11, true);
                    progress.Width = 158; progress.Height = 17; progress.TextWrapping = TextWrapping.NoWrap; progress.TextTrimming = TextTrimming.CharacterEllipsis;
                    content.Children.Add(progress);
                }
                // The button's caption is replaced by the content column; DataContext carries the
                // movie for later lookups.
                var button = owner.Button(Data.Text(movie, "title", ""), () => _ = owner.OpenFilmCard(movie), null, false); button.Padding = new Thickness(4); button.DataContext = movie; button.VerticalAlignment = VerticalAlignment.Top; button.Content = content; cards.Children.Add(button);
                cardByKey[key] = button; movieByKey[key] = movie;
            }
        }

        internal void ShowNew()
        {
            owner.SelectSection("new");
        }

        internal void Load()
        {
            // The visit token is captured so fetches that complete after navigating away do not
            // write into old images.
            var visit = ct;
            // Skips work while restoring, after navigation, before layout gives a viewport, or
            // when every fetch slot is busy.
            if (restoring || visit.IsCancellationRequested || scroll.ViewportHeight <= 0 || artInFlight >= artLimit) return;
            // Category warmup starts only outside search and smoke mode, when no on-screen image
            // still needs a poster.
            if (!SmokeMode && owner.section != "search" && !pendingArt.Any(x => (x.Image.Source is null || (ReferenceEquals(x.Image.Source, owner.placeholderPoster) && owner.artwork.CanRetry(x.Movie))) && x.Image.IsLoaded && x.Image.TranslatePoint(new(), scroll).Y < scroll.ViewportHeight && x.Image.TranslatePoint(new(), scroll).Y + x.Image.ActualHeight > 0)) owner.StartCategoryWarmup(owner.section);
            // The screen center is the user's current attention point. Rank pending
            // images by that distance.
            var visible = pendingArt.Where(x => (x.Image.Source is null || (ReferenceEquals(x.Image.Source, owner.placeholderPoster) && owner.artwork.CanRetry(x.Movie))) && x.Image.IsLoaded && !requested.Contains(x.Image))
                .Select(x => (x.Movie, x.Image, Y: x.Image.TranslatePoint(new(), scroll).Y))
                .Where(x => x.Y >= -224 && x.Y <= scroll.ViewportHeight * 3).OrderBy(x => Math.Abs(x.Y - scroll.ViewportHeight / 2))
                .Take(artLimit - artInFlight).ToArray();
            // With an 800 viewport the center is 400 and candidates lie between -224 and 2400; an
            // image at Y=350 (distance 50) comes before one at Y=0 (distance 400). With artLimit 6
            // and 2 in flight, at most 4 are taken.
            foreach (var item in visible)
            {
                // The image is marked before the async fetch, so a Load running in the meantime
                // skips it.
                requested.Add(item.Image); artInFlight++;
                _ = owner.Run(async () =>
                {
                    // The fetch uses the catalog lifetime, not the visit token, so it finishes
                    // after navigation and only the assignment is skipped.
                    var image = await owner.artwork.Poster(item.Movie, owner.catalogLifetime.Token);
                    // The image is assigned only if this visit is still live, but the slot is
                    // released either way and the next posters are queued. Math.Max keeps the
                    // counter from dropping below zero. A card left without a poster shows the
                    // placeholder until Artwork's retry pause ends; the image leaves the requested
                    // set, so a retry or a poster cleared by Remember is asked for again.
                    if (!visit.IsCancellationRequested) item.Image.Source = image ?? owner.placeholderPoster;
                    if (image is null) owner.artwork.MarkFailure(item.Movie);
                    requested.Remove(item.Image);
                    artInFlight = Math.Max(0, artInFlight - 1);
                    // Runs at Background priority so the next batch waits for pending input and
                    // layout.
                    owner.Dispatcher.BeginInvoke(new Action(Load), DispatcherPriority.Background);
                });
            }
        }

        internal void RetryPage()
        {
            _ = owner.Run(LoadPageAsync);
        }

        internal void LoadMore()
        {
            Load();
            // For example, with ScrollableHeight 5000, offset 2800 and viewport 800, 2200 remains,
            // which is within 2400, so a page load starts.
            if (!retryNeeded && scroll.ViewportHeight > 0 && scroll.ScrollableHeight - scroll.VerticalOffset <= scroll.ViewportHeight * 3) _ = owner.Run(LoadPageAsync);
        }

        // The poster retry timer is only a recovery aid for posters still missing on screen.
        internal void OnPosterRetryTick(object? sender, EventArgs e)
        {
            // Runs only while this gallery is the displayed content and the window is not shutting
            // down.
            if (!owner.stopping && owner.ContentHost.Content == scroll) Load();
        }

        internal void OnScrollUnloaded(object sender, RoutedEventArgs e)
        {
            // The retry timer follows the scroll viewer's Loaded and Unloaded events, so it only
            // ticks while the gallery is in the visual tree.
            posterRetry.Stop();
        }

        internal void OnScrollLoaded(object sender, RoutedEventArgs e)
        {
            posterRetry.Start();
        }

        internal void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            LoadMore();
        }

        internal void OnScrollLayout(object sender, RoutedEventArgs e)
        {
            LoadMore();
        }

        internal void Remember()
        {
            offset = scroll.VerticalOffset;
            if (scroll.ViewportHeight <= 0) return;
            // The selected card wins if it is on screen; otherwise the topmost visible card does.
            // The 280 allowance keeps a card whose top is just above the viewport.
            var anchor = cardByKey.Where(x => x.Value.IsLoaded)
                .Select(x => (x.Key, Y: x.Value.TranslatePoint(new(), scroll).Y))
                .Where(x => x.Y + 280 > 0 && x.Y < scroll.ViewportHeight).OrderBy(x => x.Key == selectedCard ? 0 : 1).ThenBy(x => x.Y).FirstOrDefault();
            // If no card is visible, the default tuple gives an empty key and Y 0, so Show applies
            // only the saved offset.
            restoreAnchor = anchor.Key ?? ""; restoreTop = anchor.Y;
            suspendedVisible = cardByKey.Where(x => x.Value.IsLoaded && x.Value.TranslatePoint(new(), scroll).Y is var y && y < scroll.ViewportHeight && y + x.Value.ActualHeight > 0).Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
            // The 48 or 96 posters nearest the center are kept; the rest are cleared to null, and
            // Load fetches them again later.
            var cap = owner.LightProfile ? 48 : 96;
            foreach (var art in pendingArt.Select(x => x.Image).Where(x => x.IsLoaded).OrderBy(x => Math.Abs(x.TranslatePoint(new(), scroll).Y - scroll.ViewportHeight / 2)).Skip(cap))
                art.Source = null;
        }

        internal void Show()
        {
            // A restore is needed only when the gallery was scrolled or a card was selected.
            restoring = offset > 0 || selectedCard.Length > 0;
            ct = owner.Page("", scroll, previous, false, false, isSearch);
            owner.remoteUiScreen = owner.section;
            owner.remoteUiLoading = false;
            owner.refreshVisibleArtwork = Load;
            owner.Footer.Text = footer;
            // Only galleries with a key register Remember, so only they keep their position when
            // suspended.
            if (galleryKey is not null) owner.suspendGallery = Remember;
            if (!restoring) return;
            var visit = ct;
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (visit.IsCancellationRequested) return;
                // Jump to the saved offset, force layout, then correct for drift: if the anchor
                // was at 120 and is now at 300, scroll 180 further.
                scroll.ScrollToVerticalOffset(offset); scroll.UpdateLayout();
                if (cardByKey.TryGetValue(restoreAnchor, out var anchor))
                    scroll.ScrollToVerticalOffset(scroll.VerticalOffset + anchor.TranslatePoint(new(), scroll).Y - restoreTop);
                // Focus and clearing restoring wait until a later Background pass, after the
                // corrected layout.
                _ = owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    if (visit.IsCancellationRequested) return;
                    if (cardByKey.TryGetValue(selectedCard, out var card)) card.Focus();
                    restoring = false; LoadMore();
                });
            });
        }

        /// <summary>Favorites and history reuse the same gallery path for every row count.</summary>
        internal Task ShowSavedAsync()
        {
            // History entries use their catalog_movie object when present; items are deep-cloned,
            // and nextOffset is set to -1.
            var snapshot = new JsonObject { ["items"] = new JsonArray([.. (gallerySection == "favorite" ? owner.library.Favorites : owner.library.History.Select(x => x["catalog_movie"] as JsonObject ?? x)).Select(x => x!.DeepClone())]), ["nextOffset"] = -1 };
            return ApplySnapshotAsync(snapshot);
        }
    }
}
