/*
 * Helper objects for the main window's catalogue filters, movie details page, release list,
 * preparation overlay and video player. Each one holds the controls and data for one view and
 * exposes the handlers that WPF events and buttons call. Most keep a reference to the owning
 * MainWindow and hand work back through its Run, ShowDetails, Prepare and player members. The
 * details view gathers releases from up to three API requests into one shared list and redraws
 * after each answer. It checks its cancellation token after every await, so a page that has been
 * replaced stops writing. The player view gets LibVLC events off the UI thread, posts them to the
 * dispatcher, and acts only while its player is still the window's current one and no episode
 * switch is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Xaml;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Core;
namespace DradeVel.Windows;

public partial class MainWindow : Window, IComponentConnector
{
    private sealed class WantedFilter
    {
        public HashSet<string> wanted;

        /// <summary>
        /// Returns true for pairs that should be dropped, so callers can use it directly as a
        /// removal predicate.
        /// </summary>
        internal bool IsNotWanted((JsonObject Movie, Image Image) pair)
        {
            // The key is taken from the movie half of the pair, and only pairs whose key is in the
            // wanted set are kept.
            return !this.wanted.Contains(Data.MovieKey(pair.Movie));
        }
    }

    /// <summary>
    /// Holds the catalogue filter controls and the chosen years. Nothing reaches the owner window
    /// until Apply is called.
    /// </summary>
    private sealed class CatalogFilters
    {
        public TextBlock yearSummary;

        /// <summary>
        /// Years ticked by the YearToggle handlers. A set, so ticking the same year twice keeps one
        /// entry.
        /// </summary>
        public HashSet<int> selected;

        public MainWindow owner;

        public ComboBox byCountry;

        public ComboBox byGenre;

        public ComboBox bySort;

        /// <summary>
        /// When true, the chosen sort is applied but not saved as the section's remembered sort.
        /// </summary>
        public bool fixedSort;

        public IEnumerable<Choice> sortChoices;

        public List<CheckBox> checks;


        internal void UpdateYearSummary()
        {
            // Years are listed in ascending order, whatever order they were ticked in. For
            // example, ticking 2021 and then 2019 shows "Годы · 2019, 2021", and an empty set
            // shows "Любые".
            this.yearSummary.Text = "Годы · " + ((this.selected.Count == 0) ? "Любые" : string.Join(", ", this.selected.Order()));
        }

        internal void Apply()
        {
            this.owner.country = MainWindow.Selected(this.byCountry);
            this.owner.genre = MainWindow.Selected(this.byGenre);
            // The years set is joined into a comma list and parsed back by CatalogUi.Years, so the
            // owner gets the same form it would get from a stored string. With no years ticked,
            // the string passed is empty.
            this.owner.years = CatalogUi.Years(string.Join(",", this.selected));
            this.owner.sort = MainWindow.Selected(this.bySort);
            if (!this.fixedSort)
            {
                // The sort is remembered per section under a key such as sort_{section}, so each
                // section restores its own order.
                this.owner.settings[$"sort_{this.owner.section}"] = this.owner.sort;
            }

            this.owner.SaveCatalogFilters();
            // Clearing this flag before the reload means the catalogue is loaded with the filters
            // just chosen.
            this.owner.ignoreSearchFilters = false;
            this.owner.Run(this.owner.LoadCatalog);
        }

        internal void Reset()
        {
            // Reset only moves the controls back to their first entries and default sort. The
            // owner's fields stay unchanged until Apply runs.
            this.byCountry.SelectedIndex = (this.byGenre.SelectedIndex = 0);
            // Reset selects the section's default sort and falls back to the first choice when
            // none matches.
            this.bySort.SelectedItem = this.sortChoices.FirstOrDefault(this.IsDefaultSort) ?? this.sortChoices.First();
            // Setting IsChecked to false raises Unchecked on each box that was ticked. Boxes that
            // were already clear raise nothing.
            foreach (CheckBox item in this.checks)
            {
                item.IsChecked = false;
            }
        }

        /// <summary>
        /// Compares against the current section's default each time it is called, so a section
        /// change is picked up without rebuilding the choices.
        /// </summary>
        internal bool IsDefaultSort(Choice x)
        {
            return x.Id == MainWindow.DefaultSort(this.owner.section);
        }

        internal void ReloadCatalog()
        {
            this.owner.Run(this.owner.LoadCatalog);
        }

        internal void ReloadCatalogOnChange()
        {
            this.owner.Run(this.owner.LoadCatalog);
        }
    }

    private sealed class YearToggle
    {
        public int year;

        public CatalogFilters filters;


        internal void OnChecked(object sender, RoutedEventArgs e)
        {
            this.filters.selected.Add(this.year);
            this.filters.UpdateYearSummary();
        }

        internal void OnUnchecked(object sender, RoutedEventArgs e)
        {
            this.filters.selected.Remove(this.year);
            this.filters.UpdateYearSummary();
        }
    }

    /// <summary>
    /// State for one open movie details page. The release list, the filters and the artwork loads
    /// share the movie, the releases list and the token ct.
    /// </summary>
    private sealed class DetailsView
    {
        public MainWindow owner;

        public TextBlock facts;

        public JsonObject movie;

        public TextBlock director;

        public TextBlock cast;

        public TextBlock description;

        public StackPanel rows;

        /// <summary>
        /// Collects releases from every request. It may hold duplicates and unplayable entries,
        /// which are only filtered out when the list is drawn.
        /// </summary>
        public List<JsonObject> releases;

        public ComboBox quality;

        public ComboBox hdr;

        public ComboBox audio;

        public Grid screen;

        /// <summary>
        /// Cancelled when the page goes away. Every async step checks it before touching controls.
        /// </summary>
        public CancellationToken ct;

        public TextBlock status;

        public Image backdrop;


        internal void ReloadCatalog()
        {
            this.owner.Run(this.owner.LoadCatalog);
        }

        internal void FillFacts()
        {
            // Empty parts and the value "0" are dropped before joining. For example, a film with
            // year "2010", rating "0" and nothing else shows "Фильм · 2010".
            this.facts.Text = string.Join(" · ", new string[]
            {
                ((Data.Text(this.movie, "type", "") == "tv") ? "Сериал" : "Фильм"),
                Data.Text(this.movie, "year", ""),
                Data.Text(this.movie, "rating", ""),
                Data.Text(this.movie, "runtime", ""),
                Data.Text(this.movie, "country", ""),
                Data.Text(this.movie, "genres", "")
            }.Where(x => x.Length > 0 && x != "0"));
            this.director.Text = ((Data.Text(this.movie, "director", "").Length > 0) ? ("Режиссёр: " + Data.Text(this.movie, "director", "")) : "");
            this.cast.Text = ((Data.Text(this.movie, "cast", "").Length > 0) ? ("В ролях: " + Data.Text(this.movie, "cast", "")) : "");
            // Director and cast lines collapse when empty, so they leave no blank gap.
            this.director.Visibility = ((this.director.Text.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
            this.cast.Visibility = ((this.cast.Text.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
            this.description.Text = Data.Text(this.movie, "overview", "Описание пока недоступно.");
        }

        internal void ToggleFavorite()
        {
            this.owner.library.ToggleFavorite(this.movie);
            // Sync runs in the background through Run, and the page is rebuilt right away so the
            // favourite state shows without waiting for it.
            this.owner.Run(this.owner.SyncQuietly);
            this.owner.ShowDetails(this.movie);
        }

        internal void ShowResume()
        {
            this.owner.ShowResume(this.movie);
        }

        internal void ReloadCatalogAgain()
        {
            this.owner.Run(this.owner.LoadCatalog);
        }

        /// <summary>Only a release with a usable info hash can be played.</summary>
        static bool IsPlayable(JsonObject release) => Hash(release).Length > 0;

        /// <summary>The same torrent from several sources is one row.</summary>
        static string Hash(JsonObject release) => Data.TorrentHash(Data.Text(release, "magnet"));

        /// <summary>
        /// Groups from GroupBy are never empty, so MaxBy always finds a release here.
        /// </summary>
        static JsonObject MostSeeded(IGrouping<string, JsonObject> same) => same.MaxBy(Seeders)!;

        static bool IsNotCam(JsonObject release) => !Data.IsCamOrTs(release);

        static long Seeders(JsonObject release) => Data.Number(release, "seeders");

        /// <summary>Both the catalogue's item and the release search answer with "torrents".</summary>
        static IEnumerable<JsonObject> Torrents(JsonObject answer) => Data.Rows(answer, "torrents");

        /// <summary>The wider search runs when no collected release is one that is shown.</summary>
        static bool CannotBeShown(JsonObject release) => !IsPlayable(release) || !IsNotCam(release);

        internal void RenderReleases()
        {
            this.rows.Children.Clear();
            // Unplayable releases are dropped first. The rest are grouped by info hash ignoring
            // case, and only the copy with the most seeders is kept from each group. The cam
            // filter runs after the grouping, so a group whose most-seeded copy is a cam
            // disappears entirely. For example, hashes ab and AB with 10 and 40 seeders become one
            // row using the 40-seeder copy.
            IEnumerable<JsonObject> distinct = this.releases.Where(IsPlayable).GroupBy(Hash, StringComparer.OrdinalIgnoreCase).Select(MostSeeded).Where(IsNotCam);
            foreach (JsonObject release in distinct
                .Where(this.MatchesQuality)
                .Where(this.MatchesHdr)
                .Where(this.MatchesAudio)
                .OrderByDescending(Seeders))
            {
                ReleaseEntry entry = new ReleaseEntry();
                entry.details = this;
                entry.release = release;
                string name = Data.ReleaseName(entry.release);
                string quality = Data.Quality(entry.release);
                // The quality tag is appended unless the name already shows it, or the tag is 4K
                // and the name says 2160p. For example, "Movie WEB" with 720p becomes "Movie WEB ·
                // 720p", while "Movie 2160p" with 4K stays as it is.
                if (quality.Length > 0 && quality != "—" && !name.Contains(quality, StringComparison.OrdinalIgnoreCase) && (quality != "4K" || !name.Contains("2160p", StringComparison.OrdinalIgnoreCase)))
                {
                    name = name + " · " + quality;
                }

                Grid row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                // The row has a star-width first column for the name, followed by three fixed
                // columns. The name label is added without a column, so it stays in column 0.
                foreach (double width in new[] { 146.0, 88.0, 92.0 })
                {
                    row.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(width)
                    });
                }

                JsonArray sourceList = entry.release["sources"] as JsonArray;
                // Non-value entries in "sources" are skipped. When the array is missing or yields
                // nothing, the single "source" field is used, or a fixed default name.
                string sources = ((sourceList != null) ? string.Join(" + ", sourceList.OfType<JsonValue>()) : "");
                if (sources.Length == 0)
                {
                    sources = Data.Text(entry.release, "source", "RuTor");
                }

                MainWindow.AddWithNumber(1, sources, true, ref row);
                MainWindow.AddWithNumber(2, Data.Text(entry.release, "size", "—"), false, ref row);
                MainWindow.AddWithNumber(3, "Сиды: " + Data.Text(entry.release, "upload", "—"), true, ref row);
                TextBlock content = MainWindow.Label(name, 14.0, false);
                content.TextWrapping = TextWrapping.NoWrap;
                content.TextTrimming = TextTrimming.CharacterEllipsis;
                row.Children.Add(content);
                // The button's text content is replaced by the row grid just below, so the grid is
                // what shows. Clicking opens the release through entry.Open.
                Button button = this.owner.Button(name, entry.Open, null, false);
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                button.Background = new SolidColorBrush(Color.FromArgb(158, 19, 22, 27));
                button.BorderBrush = new SolidColorBrush(Color.FromArgb(130, 53, 59, 67));
                button.Content = row;
                this.rows.Children.Add(button);
            }

            // This runs after filtering, so the placeholder also appears when releases exist but
            // none passes the chosen filters.
            if (this.rows.Children.Count == 0)
            {
                this.rows.Children.Add(MainWindow.Label("Подходящих раздач пока нет", 14.0, secondary: true));
            }
        }

        internal bool MatchesQuality(JsonObject x)
        {
            // An empty selection means no filter. Otherwise the release's quality must equal the
            // selected id exactly.
            return MainWindow.Selected(this.quality).Length == 0 || MainWindow.Selected(this.quality) == Data.Quality(x);
        }

        internal bool MatchesHdr(JsonObject x)
        {
            // With "hdr" selected, only names mentioning HDR, Dolby Vision or a standalone DV are
            // kept. Any other non-empty selection keeps only names with none of these.
            return MainWindow.Selected(this.hdr).Length == 0 || (MainWindow.Selected(this.hdr) == "hdr") == Regex.IsMatch(Data.ReleaseName(x), "HDR|Dolby Vision|\\bDV\\b", RegexOptions.IgnoreCase);
        }

        internal bool MatchesAudio(JsonObject x)
        {
            // Any non-empty selection keeps only releases whose audio language or name matches the
            // Russian-audio patterns. The selected id itself is not compared.
            return MainWindow.Selected(this.audio).Length == 0 || Regex.IsMatch(Data.Text(x, "audio_language", "") + " " + Data.ReleaseName(x), "\\bru\\b|рус|дубляж|дублирован", RegexOptions.IgnoreCase);
        }

        internal void OnFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            this.RenderReleases();
        }

        internal async Task LoadReleases()
        {
            // The query uses the title before the first " / " with parenthesised parts removed.
            // For example, "Title (2010) / Original" becomes "Title".
            string q = Regex.Replace(Data.Text(this.movie, "title", "").Split(" / ")[0], "\\([^)]*\\)", "").Trim();
            // The catalogue item and the release search run at the same time. Each appends to
            // releases and redraws as soon as its own answer arrives.
            await Task.WhenAll(
                this.AddReleases("api/catalog/item?" + Data.Url(("id", Data.Text(this.movie, "catalog_id", ""))), Torrents),
                this.AddReleases("api/releases?" + Data.Url(("q", q), ("original", Data.Text(this.movie, "original", Data.Text(this.movie, "original_title", ""))), ("year", Data.Text(this.movie, "year", "")), ("type", Data.Text(this.movie, "type", ""))), Torrents));
            if (!this.ct.IsCancellationRequested)
            {
                // All returns true on an empty list, so the wider search also runs when the first
                // two requests returned nothing.
                if (this.releases.All(CannotBeShown))
                {
                    // The search answer can hold several titles. SearchTorrents takes torrents
                    // only from the first item whose movie key matches this movie.
                    await this.AddReleases("api/catalog?" + Data.Url(("section", "search"), ("q", q), ("limit", "12"), ("revision", "26")), this.SearchTorrents);
                }
            }

            if (!this.ct.IsCancellationRequested)
            {
                // The status only tells whether any playable release arrived. It does not depend
                // on whether the current filters hide them.
                this.status.Text = (this.releases.Any(IsPlayable) ? "Сиды — данные источника" : "Источники пока не вернули раздачи");
            }
        }

        /// <summary>
        /// Appends what select picks from one API answer and redraws the list.
        /// </summary>
        internal async Task AddReleases(string path, Func<JsonObject, IEnumerable<JsonObject>> select)
        {
            try
            {
                JsonObject answer = await this.owner.api.Get(path, this.ct);
                if (!this.ct.IsCancellationRequested)
                {
                    this.releases.AddRange(select(answer));
                    this.RenderReleases();
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is IOException)
            {
            }
        }

        internal IEnumerable<JsonObject> SearchTorrents(JsonObject response)
        {
            return Data.Rows(Data.Rows(response, "items").FirstOrDefault(this.IsSameMovie), "torrents");
        }

        internal bool IsSameMovie(JsonObject x)
        {
            return Data.MovieKey(x) == Data.MovieKey(this.movie);
        }

        /// <summary>
        /// Loads the backdrop, then calls artwork.Fill on the movie and reads the facts and the
        /// background from the movie again, so values present only after Fill are shown.
        /// </summary>
        internal async Task LoadArtwork()
        {
            BitmapImage backdrop = await this.owner.artwork.Image(Data.Text(this.movie, "background", ""), 1280, this.ct);
            if (!this.ct.IsCancellationRequested)
            {
                // The first image is assigned even when it is null. The second load below only
                // replaces the image when it got one.
                this.backdrop.Source = backdrop;
                await this.owner.artwork.Fill(this.movie, this.ct);
                if (!this.ct.IsCancellationRequested)
                {
                    this.FillFacts();
                    BitmapImage refreshed = await this.owner.artwork.Image(Data.Text(this.movie, "background", ""), 1280, this.ct);
                    if (!this.ct.IsCancellationRequested && refreshed != null)
                    {
                        this.backdrop.Source = refreshed;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ties one drawn release row to its details page so a click can start preparation.
    /// </summary>
    private sealed class ReleaseEntry
    {
        public JsonObject release;

        public DetailsView details;


        internal void Open()
        {
            this.details.owner.Run(Prepare);
        }

        internal Task Prepare()
        {
            // Starts preparation with no saved progress, no file choice and no restart, shown over
            // the details page's screen grid.
            return this.details.owner.Prepare(this.details.movie, this.release, null, choose: false, restart: false, this.details.screen);
        }
    }

    /// <summary>
    /// State for one preparation overlay. The shade is laid over host, and back is redirected to
    /// Cancel while the overlay is shown.
    /// </summary>
    private sealed class PrepareView
    {
        public Grid shade;

        public Grid host;

        public MainWindow owner;

        /// <summary>
        /// The back action that was in place before this overlay took over. RemoveShade puts it
        /// back.
        /// </summary>
        public Action previous;

        /// <summary>
        /// Once set, Cancel no longer cancels the operation and only closes the view.
        /// </summary>
        public bool finished;

        public CancellationTokenSource operation;

        public bool inline;

        public JsonObject movie;

        public TextBlock status;

        public JsonObject progress;

        public JsonObject release;

        public bool choose;

        public bool restart;


        internal void RemoveShade()
        {
            if (this.shade != null)
            {
                this.host.Children.Remove(this.shade);
                // Clearing shade makes RemoveShade safe to call more than once.
                this.shade = null;
                // Delegate equality compares target and method, so back is restored only if it
                // still points at this overlay's Cancel and the host is still on screen. A back
                // action installed later is left alone.
                if (this.owner.ContentHost.Content == this.host && this.owner.back == new Action(this.Cancel))
                {
                    this.owner.back = this.previous;
                }
            }
        }

        internal void Cancel()
        {
            if (!this.finished)
            {
                this.operation.Cancel();
            }

            // An inline overlay just removes its shade and leaves the page under it. Otherwise the
            // details page is shown again.
            if (this.inline)
            {
                this.RemoveShade();
            }
            else
            {
                this.owner.ShowDetails(this.movie);
            }
        }

        internal void Report(string message)
        {
            this.status.Text = message;
        }

        internal bool IsProgressFile(JsonObject x)
        {
            // Matches a file entry to the saved progress by comparing its path with the progress
            // "file" field.
            return Data.Text(x, "path", "") == Data.Text(this.progress, "file", "");
        }

        internal void Retry()
        {
            // The old shade is removed first so the new Prepare call can lay its own shade over
            // the same host.
            this.RemoveShade();
            this.owner.Run(PrepareAgain);
        }

        internal Task PrepareAgain()
        {
            return this.owner.Prepare(this.movie, this.release, this.progress, this.choose, this.restart, this.host);
        }
    }

    private sealed class PlaybackExit
    {
        public MainWindow owner;

        public Playback item;


        /// <summary>
        /// Matches a file entry by its index against the playback's current index At.
        /// </summary>
        internal bool IsCurrent((JsonObject File, int At) x)
        {
            return x.At == this.item.At;
        }

        internal void Close()
        {
            // The torrent is dropped in the background through Run while the details page is shown
            // straight away.
            this.owner.Run(() => this.owner.engine.Drop(this.item.Hash));
            this.owner.ShowDetails(this.item.Movie);
        }

        internal Task DropTorrent()
        {
            return this.owner.engine.Drop(this.item.Hash);
        }
    }

    private sealed class NextEpisode
    {
        public Playback next;

        public long position;

        public PlaybackExit exit;


        internal void Start()
        {
            this.exit.owner.Run(Begin);
        }

        internal Task Begin()
        {
            // Only the exact setting "false" disables resuming. A missing or other value resumes
            // at position. For example, position 90000 with no setting gives 90000.
            long resume = ((Data.Text(this.exit.owner.settings, "resume", "") == "false") ? 0 : this.position);
            // A default token is passed, so this start cannot be cancelled from here.
            return this.exit.owner.BeginPlayback(this.next, resume, default(CancellationToken));
        }
    }

    private sealed class PlaybackReturn
    {
        public MainWindow owner;

        public Playback item;


        internal void ShowDetails()
        {
            this.owner.ShowDetails(this.item.Movie);
        }
    }

    /// <summary>
    /// Handlers for one player screen. Each handler compares current with the owner's player, so
    /// events from a player that has been replaced are ignored.
    /// </summary>
    private sealed class PlayerView
    {
        public Grid overlay;

        public MainWindow owner;

        /// <summary>
        /// Becomes true on the first Playing event. It decides between the full loading panel and
        /// the small buffering badge, and whether clicks pause.
        /// </summary>
        public bool hasFrame;

        public LibVLCSharp.Shared.MediaPlayer current;

        public Grid loading;

        public Border buffering;

        public ProgressBar loadingBar;

        public TextBlock loadingStatus;

        public Slider volume;

        public Button toggle;

        public Playback item;


        internal void OnOverlayLoaded(object sender, RoutedEventArgs e)
        {
            this.overlay.Focus();
        }

        internal void OnMouseMove(object sender, MouseEventArgs e)
        {
            this.owner.RevealControls();
        }

        internal void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks on the overlay itself count. Clicks on controls inside it have a
            // different OriginalSource and do not toggle pause.
            if (e.OriginalSource == this.overlay)
            {
                this.overlay.Focus();
                this.owner.RevealControls();
                if (this.hasFrame && !this.owner.inlineEpisodeLoading && this.owner.player == this.current)
                {
                    // In LibVLCSharp, Pause toggles, so the same click pauses or resumes.
                    this.current.Pause();
                }
            }
        }

        internal void GoBack()
        {
            this.owner.back?.Invoke();
        }

        internal void SetBuffer(double percent)
        {
            // Buffering counts as active below 100 percent and during inline episode loading, even
            // when 100 is passed.
            this.owner.playerBuffering = percent < 100.0 || this.owner.inlineEpisodeLoading;
            bool started = this.hasFrame || this.owner.inlineEpisodeLoading;
            // Before the first frame the full loading panel shows. After it only the smaller
            // buffering border shows. For example, 42 before any frame shows the panel with
            // "Буферизация… 42%".
            this.loading.Visibility = ((this.owner.playerBuffering && !started) ? Visibility.Visible : Visibility.Collapsed);
            this.buffering.Visibility = ((this.owner.playerBuffering && started) ? Visibility.Visible : Visibility.Collapsed);
            this.loadingBar.Value = Math.Clamp(percent, 0.0, 100.0);
            // The value is clamped to 0–100 and printed with no decimals, so 42.6 reads as 43%.
            this.loadingStatus.Text = $"Буферизация… {this.loadingBar.Value:0}%";
            if (started && this.owner.playerBuffering)
            {
                this.owner.SetInlineBuffer(percent);
            }

            // Controls are revealed once buffering ends.
            if (!this.owner.playerBuffering)
            {
                this.owner.RevealControls();
            }
        }

        internal void OnSeekStart(object sender, MouseButtonEventArgs e)
        {
            // Set while the slider is pressed. The time is applied to the player only when the
            // button is released.
            this.owner.changingSeek = true;
        }

        internal void OnSeekEnd(object sender, MouseButtonEventArgs e)
        {
            this.owner.changingSeek = false;
            if (this.current.IsSeekable)
            {
                this.current.Time = (long)this.owner.playerSeek.Value;
            }
        }

        internal void OnSeekKeyUp(object sender, KeyEventArgs e)
        {
            // Arrow keys move the slider, and the new value is applied when the key is released.
            if (this.current.IsSeekable && (e.Key == Key.Left || e.Key == Key.Right))
            {
                this.current.Time = (long)this.owner.playerSeek.Value;
            }
        }

        internal void GoBackFromControls()
        {
            this.owner.back?.Invoke();
        }

        internal void PreviousEpisode()
        {
            this.owner.SwitchEpisode(-1);
        }

        internal void Rewind()
        {
            if (this.current.IsSeekable)
            {
                // LibVLC times are in milliseconds, so this steps back 10 seconds and never below
                // 0.
                this.current.Time = Math.Max(0L, this.current.Time - 10000);
            }
        }

        internal void Forward()
        {
            if (this.current.IsSeekable)
            {
                // Steps 10 seconds forward, capped at the media length.
                this.current.Time = Math.Min(this.current.Length, this.current.Time + 10000);
            }
        }

        internal void NextEpisode()
        {
            this.owner.SwitchEpisode(1);
        }

        internal void OpenEpisodes()
        {
            this.owner.OpenPlayerEpisodes();
        }

        internal void OnActivity(object sender, EventArgs e)
        {
            if (this.owner.player == this.current)
            {
                this.owner.RevealControls();
            }
        }

        internal void OnAudioChanged(object sender, SelectionChangedEventArgs e)
        {
            // updatingTracks guards against changes made while the track list is being filled. The
            // choice id must parse as the LibVLC track id.
            if (!this.owner.updatingTracks && this.owner.audioChoices.SelectedItem is Choice choice && int.TryParse(choice.Id, out var result))
            {
                this.current.SetAudioTrack(result);
            }
        }

        internal void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.current.Volume = (int)this.volume.Value;
            // The volume is stored in settings so later players can reuse it.
            this.owner.settings["volume"] = this.current.Volume;
        }

        internal void OnPlaying(object sender, EventArgs e)
        {
            // LibVLC raises events off the UI thread, so each handler posts its work to the
            // dispatcher before touching controls.
            this.owner.Dispatcher.BeginInvoke(HandlePlaying);
        }

        internal void HandlePlaying()
        {
            // Ignored when another player has taken over or an episode switch is in progress.
            if (this.owner.player != this.current || this.owner.episodeSwitch != null)
            {
                return;
            }

            this.hasFrame = true;
            this.owner.activePreroll?.Event("content_start");
            this.owner.inlineEpisodeLoading = false;
            // Glyph may return null, and in that case the current content is kept.
            this.toggle.Content = MainWindow.Glyph("pause", 20.0) ?? this.toggle.Content;
            this.SetBuffer(100.0);
            if (this.owner.resumeAt > 0 && this.current.IsSeekable)
            {
                // The saved resume position is applied once, on the first Playing event where
                // seeking works, and is then cleared so later Playing events do not jump back.
                this.current.Time = this.owner.resumeAt;
                this.owner.resumeAt = 0L;
            }

            // Audio tracks are filled only after playback starts, since the track list is read
            // from the playing media.
            this.owner.FillAudio(this.current);
        }

        internal void OnPaused(object sender, EventArgs e)
        {
            this.owner.Dispatcher.BeginInvoke(HandlePaused);
        }

        internal void HandlePaused()
        {
            if (this.owner.player == this.current)
            {
                this.toggle.Content = MainWindow.Glyph("play", 20.0) ?? this.toggle.Content;
                this.owner.RevealControls();
            }
        }

        internal void OnBuffering(object sender, MediaPlayerBufferingEventArgs e)
        {
            this.owner.Dispatcher.BeginInvoke(() =>
            {
                if (this.owner.player == this.current && this.owner.episodeSwitch == null)
                {
                    this.SetBuffer(e.Cache);
                }
            });
        }

        internal void OnError(object sender, EventArgs e)
        {
            this.owner.Dispatcher.BeginInvoke(HandleError);
        }

        internal void HandleError()
        {
            if (this.owner.player == this.current && this.owner.episodeSwitch == null)
            {
                this.owner.inlineEpisodeLoading = false;
                this.SetBuffer(100.0);
                // Buffering is cleared first so the loading panel does not cover the error text.
                this.owner.playerState.Text = "Ошибка воспроизведения. Открой другую раздачу.";
            }
        }

        internal void OnEnded(object sender, EventArgs e)
        {
            this.owner.Dispatcher.BeginInvoke(HandleEnded);
        }

        internal void HandleEnded()
        {
            if (this.owner.player != this.current || this.owner.episodeSwitch != null)
            {
                return;
            }

            Playback playback = this.owner.playback;
            if (playback != null)
            {
                this.owner.activePreroll?.Event("content_complete");
                // Progress is saved as completed before any switch, so the finished episode is
                // recorded first.
                this.owner.SavePlayback(completed: true);
                // Auto-next needs the setting to be exactly "true" and a following file. For
                // example, At 2 with 3 files gives 3 < 3, which is false, so the finished message
                // is shown.
                if (Data.Text(this.owner.settings, "autonext", "") == "true" && playback.At + 1 < playback.Files.Length)
                {
                    this.owner.SwitchEpisode(1);
                }
                else
                {
                    this.owner.playerState.Text = "Просмотр завершён";
                }
            }
        }

        internal void Close()
        {
            // Progress is saved before the player stops, while its position can still be read.
            this.owner.SavePlayback(completed: false);
            this.owner.StopPlayer();
            this.owner.Run(DropTorrent);
            // Multi-file torrents return to the resume list and single files to the details page.
            if (this.item.Files.Length > 1)
            {
                this.owner.ShowResume(this.item.Movie);
            }
            else
            {
                this.owner.ShowDetails(this.item.Movie);
            }
        }

        internal Task DropTorrent()
        {
            return this.owner.engine.Drop(this.item.Hash);
        }
    }

    /// <summary>
    /// Carries one buffering event's arguments with a view. Apply runs the same check-then-update
    /// as the OnBuffering handler.
    /// </summary>
    private sealed class BufferingUpdate
    {
        public MediaPlayerBufferingEventArgs e;

        public PlayerView view;


        internal void Apply()
        {
            if (this.view.owner.player == this.view.current && this.view.owner.episodeSwitch == null)
            {
                this.view.SetBuffer(this.e.Cache);
            }
        }
    }
}
