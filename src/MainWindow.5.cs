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

        internal bool IsNotWanted(ValueTuple<JsonObject, Image> pair)
        {
            // The key is taken from the JSON half of the pair, and only pairs whose key is in the
            // wanted set are kept.
            return !this.wanted.Contains(Data.MovieKey(pair.Item1));
        }
    }

    private sealed class CatalogFilters
    {
        public TextBlock yearSummary;

        public HashSet<int> selected;

        public MainWindow owner;

        public ComboBox byCountry;

        public ComboBox byGenre;

        public ComboBox bySort;

        public bool fixedSort;

        public IEnumerable<Choice> sortChoices;

        public List<CheckBox> checks;

        public Func<Choice, bool> defaultSortFilter;

        public CatalogFilters()
        {
        }

        internal void UpdateYearSummary()
        {
            // Years are listed in ascending order. An empty set shows "Любые".
            this.yearSummary.Text = "Годы · " + ((this.selected.Count == 0) ? "Любые" : string.Join(", ", this.selected.Order()));
        }

        internal void Apply()
        {
            this.owner.country = MainWindow.Selected(this.byCountry);
            this.owner.genre = MainWindow.Selected(this.byGenre);
            this.owner.years = CatalogUi.Years(string.Join(",", this.selected));
            this.owner.sort = MainWindow.Selected(this.bySort);
            if (!this.fixedSort)
            {
                // The sort is remembered per section under sort_<section>. This is skipped when
                // the section uses a fixed sort.
                this.owner.settings[$"sort_{this.owner.section}"] = this.owner.sort;
            }

            this.owner.SaveCatalogFilters();
            // Applying filters by hand clears the flag, so search filters count again.
            this.owner.ignoreSearchFilters = false;
            this.owner.Run(this.owner.LoadCatalog);
        }

        internal void Reset()
        {
            this.byCountry.SelectedIndex = (this.byGenre.SelectedIndex = 0);
            // Reset selects the section's default sort and falls back to the first choice when
            // none matches. The predicate is cached on first use.
            this.bySort.SelectedItem = this.sortChoices.FirstOrDefault(this.defaultSortFilter ?? (this.defaultSortFilter = this.IsDefaultSort)) ?? this.sortChoices.First();
            foreach (CheckBox item in this.checks)
            {
                item.IsChecked = false;
            }
        }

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

        public YearToggle()
        {
        }

        internal void OnChecked(object b, RoutedEventArgs c)
        {
            this.filters.selected.Add(this.year);
            this.filters.UpdateYearSummary();
        }

        internal void OnUnchecked(object b, RoutedEventArgs c)
        {
            this.filters.selected.Remove(this.year);
            this.filters.UpdateYearSummary();
        }
    }

    private sealed class DetailsView
    {
        public MainWindow owner;

        public TextBlock facts;

        public JsonObject movie;

        public TextBlock director;

        public TextBlock cast;

        public TextBlock description;

        public StackPanel rows;

        public List<JsonObject> releases;

        public ComboBox quality;

        public ComboBox hdr;

        public ComboBox audio;

        public Grid screen;

        public CancellationToken ct;

        public TextBlock status;

        public Image backdrop;

        public Func<JsonObject, bool> qualityFilter;

        public Func<JsonObject, bool> hdrFilter;

        public Func<JsonObject, bool> audioFilter;

        public SelectionChangedEventHandler filterChanged;

        public Func<JsonObject, bool> sameMovieFilter;

        public Func<JsonObject, IEnumerable<JsonObject>> searchSelector;

        public DetailsView()
        {
        }

        internal void ReloadCatalog()
        {
            this.owner.Run(this.owner.LoadCatalog);
        }

        internal void FillFacts()
        {
            // Empty parts and a bare "0", such as a missing rating or runtime, are dropped before
            // joining with " · ".
            this.facts.Text = string.Join(" · ", new string[6]
            {
                ((Data.Text(this.movie, "type", "") == "tv") ? "Сериал" : "Фильм"),
                Data.Text(this.movie, "year", ""),
                Data.Text(this.movie, "rating", ""),
                Data.Text(this.movie, "runtime", ""),
                Data.Text(this.movie, "country", ""),
                Data.Text(this.movie, "genres", "")
            }.Where((string x) => x.Length > 0 && x != "0"));
            this.director.Text = ((Data.Text(this.movie, "director", "").Length > 0) ? ("Режиссёр: " + Data.Text(this.movie, "director", "")) : "");
            this.cast.Text = ((Data.Text(this.movie, "cast", "").Length > 0) ? ("В ролях: " + Data.Text(this.movie, "cast", "")) : "");
            // Empty director or cast lines are collapsed, so they leave no blank gap.
            this.director.Visibility = ((this.director.Text.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
            this.cast.Visibility = ((this.cast.Text.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
            this.description.Text = Data.Text(this.movie, "overview", "Описание пока недоступно.");
        }

        internal void ToggleFavorite()
        {
            this.owner.library.ToggleFavorite(this.movie);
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

        internal void RenderReleases()
        {
            this.rows.Children.Clear();
            IEnumerable<JsonObject> distinct = this.releases.Where(MainWindow.z.lc.pv).GroupBy(MainWindow.z.lc.pw, StringComparer.OrdinalIgnoreCase).Select(MainWindow.z.lc.px).Where(MainWindow.z.lc.qa);
            IEnumerator<JsonObject> enumerator = distinct
                .Where(this.qualityFilter ?? (this.qualityFilter = this.MatchesQuality))
                .Where(this.hdrFilter ?? (this.hdrFilter = this.MatchesHdr))
                .Where(this.audioFilter ?? (this.audioFilter = this.MatchesAudio))
                .OrderByDescending(MainWindow.z.lc.qb)
                .GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    ReleaseEntry entry = new ReleaseEntry();
                    entry.details = this;
                    entry.release = enumerator.Current;
                    string text = Data.ReleaseName(entry.release);
                    string text2 = Data.Quality(entry.release);
                    // The quality is appended only when the name lacks it. "4K" also counts as
                    // present when the name contains "2160p". For example, "Film 2160p" with
                    // quality 4K stays unchanged, while "Film" becomes "Film · 4K".
                    if (text2.Length > 0 && text2 != "—" && !text.Contains(text2, StringComparison.OrdinalIgnoreCase) && (!(text2 == "4K") || !text.Contains("2160p", StringComparison.OrdinalIgnoreCase)))
                    {
                        text = text + " · " + text2;
                    }

                    MainWindow.az cells = default;
                    cells.row = new Grid();
                    cells.row.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1.0, GridUnitType.Star)
                    });
                    // The first column is star-sized and takes the remaining width for the name.
                    // The three fixed widths hold the source, size and seed cells.
                    double[] array = new double[3] { 146.0, 88.0, 92.0 };
                    for (int i = 0; i < array.Length; i++)
                    {
                        double id = array[i];
                        cells.row.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(id)
                        });
                    }

                    JsonArray jsonArray = entry.release["sources"] as JsonArray;
                    // Several sources are joined with " + ". When there are none, the single
                    // "source" field is used, and "RuTor" when that is absent too.
                    string text3 = ((jsonArray != null) ? string.Join(" + ", jsonArray.OfType<JsonValue>()) : "");
                    if (text3.Length == 0)
                    {
                        text3 = Data.Text(entry.release, "source", "RuTor");
                    }

                    MainWindow.hn(1, text3, true, ref cells);
                    MainWindow.hn(2, Data.Text(entry.release, "size", "—"), false, ref cells);
                    MainWindow.hn(3, "Сиды: " + Data.Text(entry.release, "upload", "—"), true, ref cells);
                    TextBlock content = MainWindow.Label(text, 14.0, false);
                    content.TextWrapping = TextWrapping.NoWrap;
                    content.TextTrimming = TextTrimming.CharacterEllipsis;
                    cells.row.Children.Add(content);
                    Button button = this.owner.Button(text, entry.Open, null, false);
                    button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    button.Background = new SolidColorBrush(Color.FromArgb(158, 19, 22, 27));
                    button.BorderBrush = new SolidColorBrush(Color.FromArgb(130, 53, 59, 67));
                    button.Content = cells.row;
                    this.rows.Children.Add(button);
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }

            // If every release was filtered out, a placeholder row keeps the list from looking
            // broken.
            if (this.rows.Children.Count == 0)
            {
                this.rows.Children.Add(MainWindow.Label("Подходящих раздач пока нет", 14.0, secondary: true));
            }
        }

        internal bool MatchesQuality(JsonObject x)
        {
            return MainWindow.Selected(this.quality).Length == 0 || MainWindow.Selected(this.quality) == Data.Quality(x);
        }

        internal bool MatchesHdr(JsonObject x)
        {
            // A "hdr" choice keeps only names matching HDR, Dolby Vision or a standalone DV. Any
            // other non-empty choice keeps only names that do not match.
            return MainWindow.Selected(this.hdr).Length == 0 || (MainWindow.Selected(this.hdr) == "hdr") == Regex.IsMatch(Data.ReleaseName(x), "HDR|Dolby Vision|\\bDV\\b", RegexOptions.IgnoreCase);
        }

        internal bool MatchesAudio(JsonObject x)
        {
            // Any non-empty audio choice keeps only releases with Russian markers in the language
            // field or the name. The word boundaries stop "ru" from matching inside longer words.
            return MainWindow.Selected(this.audio).Length == 0 || Regex.IsMatch(Data.Text(x, "audio_language", "") + " " + Data.ReleaseName(x), "\\bru\\b|рус|дубляж|дублирован", RegexOptions.IgnoreCase);
        }

        internal void OnFilterChanged(object b, SelectionChangedEventArgs c)
        {
            this.RenderReleases();
        }

        internal async Task LoadReleases()
        {
            // The query uses the title up to the first " / ", with parenthesised parts removed.
            // For example, "Дюна (2021) / Dune" becomes "Дюна".
            string q = Regex.Replace(Data.Text(this.movie, "title", "").Split(" / ")[0], "\\([^)]*\\)", "").Trim();
            // Both sources are requested at once. Each one appends its results and re-renders as
            // soon as it arrives, so the list fills progressively.
            await Task.WhenAll(
                this.AddReleases("api/catalog/item?" + Data.Url(("id", Data.Text(this.movie, "catalog_id", ""))), MainWindow.z.lc.qc),
                this.AddReleases("api/releases?" + Data.Url(("q", q), ("original", Data.Text(this.movie, "original", Data.Text(this.movie, "original_title", ""))), ("year", Data.Text(this.movie, "year", "")), ("type", Data.Text(this.movie, "type", ""))), MainWindow.z.lc.qd));
            if (!this.ct.IsCancellationRequested)
            {
                if (this.releases.All(MainWindow.z.lc.qe))
                {
                    // The broader catalogue search runs only after both direct lookups, and only
                    // when the collected releases meet the condition. It takes at most 12 items
                    // and keeps torrents only from the item whose key matches this movie.
                    await this.AddReleases("api/catalog?" + Data.Url(("section", "search"), ("q", q), ("limit", "12"), ("revision", "26")), this.searchSelector ?? (this.searchSelector = this.SearchTorrents));
                }
            }

            if (!this.ct.IsCancellationRequested)
            {
                // The status is not touched after cancellation, because the view may already
                // belong to another title.
                this.status.Text = (this.releases.Any(MainWindow.z.lc.qf) ? "Сиды — данные источника" : "Источники пока не вернули раздачи");
            }
        }

        internal async Task AddReleases(string path, Func<JsonObject, IEnumerable<JsonObject>> select)
        {
            try
            {
                JsonObject property = await this.owner.api.Get(path, this.ct);
                if (!this.ct.IsCancellationRequested)
                {
                    this.releases.AddRange(select(property));
                    this.RenderReleases();
                }
            }
            catch (Exception ex2) when (ex2 is HttpRequestException || ex2 is OperationCanceledException || ex2 is IOException)
            {
            }
        }

        internal IEnumerable<JsonObject> SearchTorrents(JsonObject response)
        {
            return Data.Rows(Data.Rows(response, "items").FirstOrDefault(this.sameMovieFilter ?? (this.sameMovieFilter = this.IsSameMovie)), "torrents");
        }

        internal bool IsSameMovie(JsonObject x)
        {
            return Data.MovieKey(x) == Data.MovieKey(this.movie);
        }

        internal async Task LoadArtwork()
        {
            // The backdrop is loaded before and after Fill, which may change the movie's fields.
            // The second image replaces the first only when it is not null.
            BitmapImage backdrop = await this.owner.artwork.Image(Data.Text(this.movie, "background", ""), 1280, this.ct);
            if (!this.ct.IsCancellationRequested)
            {
                this.backdrop.Source = backdrop;
                await this.owner.artwork.Fill(this.movie, this.ct);
                if (!this.ct.IsCancellationRequested)
                {
                    // The facts are filled again because Fill may have added fields to the movie.
                    this.FillFacts();
                    BitmapImage bitmapImage = await this.owner.artwork.Image(Data.Text(this.movie, "background", ""), 1280, this.ct);
                    if (!this.ct.IsCancellationRequested && bitmapImage != null)
                    {
                        this.backdrop.Source = bitmapImage;
                    }
                }
            }
        }
    }

    private sealed class ReleaseEntry
    {
        public JsonObject release;

        public DetailsView details;

        public Func<Task> prepareTask;

        public ReleaseEntry()
        {
        }

        internal void Open()
        {
            this.details.owner.Run(Prepare);
        }

        internal Task Prepare()
        {
            return this.details.owner.Prepare(this.details.movie, this.release, null, choose: false, restart: false, this.details.screen);
        }
    }

    private sealed class PrepareView
    {
        public Grid shade;

        public Grid host;

        public MainWindow owner;

        public Action previous;

        public bool finished;

        public CancellationTokenSource operation;

        public bool inline;

        public JsonObject movie;

        public TextBlock status;

        public JsonObject progress;

        public JsonObject release;

        public bool choose;

        public bool restart;

        public Func<Task> retryTask;

        public PrepareView()
        {
        }

        internal void RemoveShade()
        {
            // Setting shade to null makes a second call do nothing, so Cancel followed by Retry,
            // or the reverse, never removes twice or restores back twice.
            if (this.shade != null)
            {
                this.host.Children.Remove(this.shade);
                this.shade = null;
                // Delegate equality compares target and method, so a new Action over Cancel equals
                // the one installed earlier. The back handler is restored only while this host is
                // still on screen and nothing else has replaced the handler.
                if (this.owner.ContentHost.Content == this.host && this.owner.back == new Action(this.Cancel))
                {
                    this.owner.back = this.previous;
                }
            }
        }

        internal void Cancel()
        {
            // Once the operation has finished, its token source is left alone. Leaving the view
            // then only changes the screen.
            if (!this.finished)
            {
                this.operation.Cancel();
            }

            // An inline prepare only lifts its shade over the current screen. A full-screen
            // prepare has to rebuild the details page.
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
            return Data.Text(x, "path", "") == Data.Text(this.progress, "file", "");
        }

        internal void Retry()
        {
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

        public Func<ValueTuple<JsonObject, int>, bool> isCurrentFilter;

        public PlaybackExit()
        {
        }

        internal bool IsCurrent(ValueTuple<JsonObject, int> x)
        {
            return x.Item2 == this.item.At;
        }

        internal void Close()
        {
            // The torrent is dropped in the background while the details page opens straight away.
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

        public Func<Task> beginTask;

        public NextEpisode()
        {
        }

        internal void Start()
        {
            this.exit.owner.Run(Begin);
        }

        internal Task Begin()
        {
            MainWindow obj = this.exit.owner;
            Playback next = this.next;
            // When the resume setting is "false", the next episode starts from 0 instead of the
            // carried position.
            long value = ((Data.Text(this.exit.owner.settings, "resume", "") == "false") ? 0 : this.position);
            return obj.BeginPlayback(next, value, default(CancellationToken));
        }
    }

    private sealed class PlaybackReturn
    {
        public MainWindow owner;

        public Playback item;

        public PlaybackReturn()
        {
        }

        internal void ShowDetails()
        {
            this.owner.ShowDetails(this.item.Movie);
        }
    }

    private sealed class PlayerView
    {
        public Grid overlay;

        public MainWindow owner;

        public bool hasFrame;

        public LibVLCSharp.Shared.MediaPlayer current;

        public Grid loading;

        public Border buffering;

        public ProgressBar loadingBar;

        public TextBlock loadingStatus;

        public Slider volume;

        public Button toggle;

        public Playback item;

        public Action playingAction;

        public Action pausedAction;

        public Action errorAction;

        public Action endedAction;

        public Func<Task> dropTask;

        public PlayerView()
        {
        }

        internal void OnOverlayLoaded(object b, RoutedEventArgs c)
        {
            this.overlay.Focus();
        }

        internal void OnMouseMove(object b, MouseEventArgs c)
        {
            this.owner.RevealControls();
        }

        internal void OnOverlayMouseDown(object b, MouseButtonEventArgs e)
        {
            // Only clicks on the bare overlay count, not clicks on controls inside it. Pause
            // happens only once a frame has shown, no inline episode is loading and this player is
            // still current.
            if (e.OriginalSource == this.overlay)
            {
                this.overlay.Focus();
                this.owner.RevealControls();
                if (this.hasFrame && !this.owner.inlineEpisodeLoading && this.owner.player == this.current)
                {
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
            // Buffering counts as active while an inline episode is loading, even when the cache
            // reports 100%. This keeps the indicator up until the next Playing event clears the
            // flag.
            this.owner.playerBuffering = percent < 100.0 || this.owner.inlineEpisodeLoading;
            // After the first frame, or during an inline episode load, only the small buffering
            // badge is shown. The full loading screen would hide the picture. For example, with
            // hasFrame false and 40%, loading is visible and the badge is collapsed.
            bool flag = this.hasFrame || this.owner.inlineEpisodeLoading;
            this.loading.Visibility = ((this.owner.playerBuffering && !flag) ? Visibility.Visible : Visibility.Collapsed);
            this.buffering.Visibility = ((this.owner.playerBuffering && flag) ? Visibility.Visible : Visibility.Collapsed);
            // The cache percentage is clamped before it is shown. A value of 120 displays as 100
            // and a negative value as 0.
            this.loadingBar.Value = Math.Clamp(percent, 0.0, 100.0);
            this.loadingStatus.Text = $"Буферизация… {this.loadingBar.Value:0}%";
            if (flag && this.owner.playerBuffering)
            {
                this.owner.SetInlineBuffer(percent);
            }

            // Controls are revealed again once buffering ends, so the viewer sees the player
            // state.
            if (!this.owner.playerBuffering)
            {
                this.owner.RevealControls();
            }
        }

        internal void OnSeekStart(object b, MouseButtonEventArgs c)
        {
            this.owner.changingSeek = true;
        }

        /// <summary>
        /// The seek is applied only when the mouse is released. While dragging, changingSeek tells
        /// other code not to move the slider under the pointer.
        /// </summary>
        internal void OnSeekEnd(object b, MouseButtonEventArgs c)
        {
            this.owner.changingSeek = false;
            if (this.current.IsSeekable)
            {
                this.current.Time = (long)this.owner.playerSeek.Value;
            }
        }

        internal void OnSeekKeyUp(object b, KeyEventArgs e)
        {
            // Arrow keys move the slider itself. The player follows only after the key is
            // released, and only for Left and Right.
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
                // Steps are in milliseconds, so 10000 is ten seconds. A Time of 4000 rewinds to 0,
                // not to -6000.
                this.current.Time = Math.Max(0L, this.current.Time - 10000);
            }
        }

        internal void Forward()
        {
            if (this.current.IsSeekable)
            {
                // Forward stops at the media Length instead of running past the end.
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

        internal void OnActivity(object b, EventArgs c)
        {
            if (this.owner.player == this.current)
            {
                this.owner.RevealControls();
            }
        }

        internal void OnAudioChanged(object b, SelectionChangedEventArgs c)
        {
            // updatingTracks is set while the track list is being filled from code. Without it,
            // filling the list would switch the audio track. Ids that do not parse as ints are
            // ignored.
            if (!this.owner.updatingTracks && this.owner.audioChoices.SelectedItem is Choice choice && int.TryParse(choice.Id, out var result))
            {
                this.current.SetAudioTrack(result);
            }
        }

        internal void OnVolumeChanged(object b, RoutedPropertyChangedEventArgs<double> c)
        {
            this.current.Volume = (int)this.volume.Value;
            // The volume is written to settings, so the next session starts at the same level.
            this.owner.settings["volume"] = this.current.Volume;
        }

        internal void OnPlaying(object b, EventArgs c)
        {
            // LibVLC raises its events off the UI thread, so every handler posts to the Dispatcher
            // before it touches WPF elements.
            this.owner.Dispatcher.BeginInvoke((Action)HandlePlaying);
        }

        internal void HandlePlaying()
        {
            // Events from a player that has already been replaced, or that arrive during an
            // episode switch, are ignored. Otherwise they would overwrite the new player's UI.
            if (this.owner.player != this.current || this.owner.episodeSwitch != null)
            {
                return;
            }

            this.hasFrame = true;
            this.owner.activePreroll?.Event("content_start");
            this.owner.inlineEpisodeLoading = false;
            this.toggle.Content = MainWindow.Glyph("pause", 20.0) ?? this.toggle.Content;
            this.SetBuffer(100.0);
            // The resume position is applied on the first Playing event where the media is
            // seekable. It is then zeroed, so a later Playing event, for example after a pause,
            // does not jump back.
            if (this.owner.resumeAt > 0 && this.current.IsSeekable)
            {
                this.current.Time = this.owner.resumeAt;
                this.owner.resumeAt = 0L;
            }

            this.owner.FillAudio(this.current);
        }

        internal void OnPaused(object b, EventArgs c)
        {
            this.owner.Dispatcher.BeginInvoke((Action)HandlePaused);
        }

        internal void HandlePaused()
        {
            if (this.owner.player == this.current)
            {
                this.toggle.Content = MainWindow.Glyph("play", 20.0) ?? this.toggle.Content;
                this.owner.RevealControls();
            }
        }

        internal void OnBuffering(object b, MediaPlayerBufferingEventArgs e)
        {
            this.owner.Dispatcher.BeginInvoke((Action)(() =>
            {
                // The same stale-player and episode-switch guard as in HandlePlaying applies to
                // buffering updates.
                if (this.owner.player == this.current && this.owner.episodeSwitch == null)
                {
                    this.SetBuffer(e.Cache);
                }
            }));
        }

        internal void OnError(object b, EventArgs c)
        {
            this.owner.Dispatcher.BeginInvoke(this.errorAction ?? (this.errorAction = HandleError));
        }

        internal void HandleError()
        {
            // Errors from a replaced player, or raised during a switch, must not show a failure on
            // the current screen.
            if (this.owner.player == this.current && this.owner.episodeSwitch == null)
            {
                this.owner.inlineEpisodeLoading = false;
                this.SetBuffer(100.0);
                this.owner.playerState.Text = "Ошибка воспроизведения. Открой другую раздачу.";
            }
        }

        internal void OnEnded(object b, EventArgs c)
        {
            this.owner.Dispatcher.BeginInvoke((Action)HandleEnded);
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
                this.owner.SavePlayback(completed: true);
                // Auto-advance happens only when the setting is exactly "true" and a later file
                // exists. With 5 files and At = 4, 4 + 1 < 5 fails, so the finished message is
                // shown instead.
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
            this.owner.SavePlayback(completed: false);
            this.owner.StopPlayer();
            this.owner.Run(this.dropTask ?? (this.dropTask = DropTorrent));
            // Torrents with several files return to the episode list. A single file goes back to
            // the details page.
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

    private sealed class BufferingUpdate
    {
        public MediaPlayerBufferingEventArgs e;

        public PlayerView view;

        public BufferingUpdate()
        {
        }

        internal void Apply()
        {
            if (this.view.owner.player == this.view.current && this.view.owner.episodeSwitch == null)
            {
                this.view.SetBuffer(this.e.Cache);
            }
        }
    }
}
