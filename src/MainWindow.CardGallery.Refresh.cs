/*
 * Refreshes an already built card gallery in place from a catalog snapshot, keeping the reader's
 * position instead of rebuilding the list. ApplySnapshotAsync tops up the snapshot with extra
 * pages and keeps cards the user can see. It then preloads priority posters, drops stale cards,
 * updates changed ones in place, lets Append create the rest and reorders the panel.
 * cards.Children, cardByKey and movieByKey must stay in step throughout. The poster and
 * scroll-restore helpers release their slots and finish their work through deferred Load calls on
 * the dispatcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using WpfVolumeSlider = System.Windows.Controls.Slider;

namespace DradeVel.Windows;

public partial class MainWindow : Window
{
    private sealed partial class CardGallery
    {
        internal async Task ApplySnapshotAsync(JsonObject snapshot)
        {
            // Only one snapshot is applied at a time, and none while a page load is running or the
            // window is stopping. A second snapshot arriving during the awaits below is dropped, not
            // queued.
            if (applyingSnapshot || loadingPage || owner.stopping) return;
            applyingSnapshot = true;
            try
            {
                var items = Data.Rows(snapshot, "items").ToList();
                var nextOffset = Data.Number(snapshot, "nextOffset", -1);
                var saved = gallerySection == "favorite" || gallerySection == "history";
                // The base key is the gallery key with everything from "|ratings=" onward cut off,
                // so extra pages reuse the same query.
                var baseKey = galleryKey == null ? "" : galleryKey.Substring(0, galleryKey.IndexOf("|ratings=", StringComparison.Ordinal));
                // Pages are fetched until the snapshot covers at least as many items as there are
                // cards now, so a refresh does not shrink the list; a nextOffset of -1 means there
                // are no more pages.
                while (items.Count < cards.Children.Count && nextOffset >= 0)
                {
                    // The text after the last '=' is replaced with the next offset: a base key
                    // ending in =40 with nextOffset 60 requests the same key ending in =60.
                    var page = await owner.FetchCatalog(baseKey.Substring(0, baseKey.LastIndexOf('=') + 1) + nextOffset, owner.catalogLifetime.Token);
                    items.AddRange(Data.Rows(page, "items"));
                    nextOffset = Data.Number(page, "nextOffset", -1);
                }
                // DistinctBy keeps the first occurrence of each key, so snapshot order wins over
                // later pages.
                items = items.DistinctBy(Data.MovieKey).ToList();
                var onScreen = owner.ContentHost.Content == scroll;
                // On screen, a card counts as visible when its top is above the viewport bottom
                // and its bottom is below the viewport top. Off screen, the set saved at
                // suspension is used only if the window still shows this gallery's section.
                var visibleKeys = onScreen
                    ? cardByKey.Where(pair => pair.Value.IsLoaded
                            && pair.Value.TranslatePoint(new Point(), scroll).Y < scroll.ViewportHeight
                            && pair.Value.TranslatePoint(new Point(), scroll).Y + pair.Value.ActualHeight > 0)
                        .Select(pair => pair.Key).ToHashSet(StringComparer.Ordinal)
                    : owner.section == gallerySection ? suspendedVisible : new HashSet<string>(StringComparer.Ordinal);
                var visibleMovies = cards.Children.OfType<Button>().Select(card => (JsonObject)card.DataContext).Where(movie => visibleKeys.Contains(Data.MovieKey(movie))).ToArray();
                var keys = items.Select(Data.MovieKey).ToHashSet(StringComparer.Ordinal);
                // In favorite and history lists, missing items are really gone. Elsewhere, cards
                // the user is looking at are kept as copies at the end, so they do not vanish.
                foreach (var movie in saved ? Array.Empty<JsonObject>() : visibleMovies)
                    if (keys.Add(Data.MovieKey(movie))) items.Add(movie.DeepClone().AsObject());
                // The selected card and the restore anchor are kept the same way, so focus and
                // scroll restoration still find their cards.
                if (!saved && selectedCard.Length > 0 && movieByKey.TryGetValue(selectedCard, out var selected) && !items.Any(movie => Data.MovieKey(movie) == selectedCard))
                    items.Add(selected.DeepClone().AsObject());
                if (!saved && restoreAnchor.Length > 0 && movieByKey.TryGetValue(restoreAnchor, out var anchored) && !items.Any(movie => Data.MovieKey(movie) == restoreAnchor))
                    items.Add(anchored.DeepClone().AsObject());
                // Posters are preloaded for the first 8 items (light profile) or 15. When a card
                // is selected, up to 15 items starting 5 before it are put first: selected at
                // index 20 adds items 15 to 29.
                var priority = items.Take(owner.LightProfile ? 8 : 15).ToList();
                if (selectedCard.Length > 0)
                {
                    var index = items.FindIndex(item => Data.MovieKey(item) == selectedCard);
                    if (index >= 0) priority.InsertRange(0, items.Skip(Math.Max(0, index - 5)).Take(15));
                }
                if (!saved)
                    await Task.WhenAll(priority.DistinctBy(Data.MovieKey).Select(movie => owner.artwork.Poster(movie, owner.catalogLifetime.Token)));
                // Checked again because the awaits above may have overlapped a page load or
                // shutdown.
                if (loadingPage || owner.stopping) return;
                var visible = owner.ContentHost.Content == scroll;
                var focused = visible ? cardByKey.FirstOrDefault(pair => pair.Value.IsKeyboardFocusWithin || pair.Value.IsFocused).Key ?? "" : "";
                // The anchor is a loaded card whose top lies within the viewport, allowing up to
                // 280 above it. The focused card is preferred, then the topmost; with none,
                // anchor.key stays null.
                var anchor = visible
                    ? cardByKey.Where(pair => pair.Value.IsLoaded)
                        .Select(pair => (key: pair.Key, top: pair.Value.TranslatePoint(new Point(), scroll).Y))
                        .Where(pair => pair.top + 280 > 0 && pair.top < scroll.ViewportHeight)
                        .OrderBy(pair => pair.key == focused ? 0 : 1)
                        .ThenBy(pair => pair.top)
                        .FirstOrDefault()
                    : default;
                // When the gallery is not shown, the stored offset is carried instead of the live
                // one.
                var scrollTop = visible ? scroll.VerticalOffset : offset;
                var wantedKeys = items.Select(Data.MovieKey).ToHashSet(StringComparer.Ordinal);
                // Keys are copied first because the loop removes entries from the dictionary it
                // reads.
                foreach(var key in cardByKey.Keys.Where(k=>!wantedKeys.Contains(k)).ToArray())
                {
                    cards.Children.Remove(cardByKey[key]);cardByKey.Remove(key);movieByKey.Remove(key);
                }
                foreach(var movie in items)
                {
                    var key=Data.MovieKey(movie);
                    // Only existing cards are updated here; new items get cards in Append.
                    if(!movieByKey.TryGetValue(key,out var existing))continue;
                    var merged=movie.DeepClone().AsObject();
                    // Detail fields missing from the new data keep their old values, so a lighter
                    // snapshot does not erase artwork or details loaded earlier.
                    foreach(var field in new[]{"poster","background","overview","director","cast","runtime"})
                        if (Data.Text(merged,field).Length==0&&existing[field]is {} value) merged[field]=value.DeepClone();
                    if (!JsonNode.DeepEquals(existing,merged))
                    {
                        // The existing object is cleared and refilled, not replaced, so anything
                        // holding that instance sees the update.
                        existing.Clear();
                        foreach(var field in merged)existing[field.Key]=field.Value?.DeepClone();
                        // Relies on the card layout: a StackPanel with the art Grid first and the
                        // title second, and an Image first in the Grid.
                        var content=(StackPanel)cardByKey[key].Content;((TextBlock)content.Children[1]).Text=Data.Text(movie,"title");
                        var grid=(Grid)content.Children[0];
                        var art=(Image)grid.Children[0];
                        art.Source = owner.artwork.CachedPoster(movie) ?? art.Source;
                        // A placeholder is cleared when the movie now has a poster, so the image
                        // no longer shows the placeholder.
                        if (ReferenceEquals(art.Source,owner.placeholderPoster)&&Data.Text(movie,"poster").Length>0) art.Source=null;
                        var tags=grid.Children.OfType<TextBlock>().ToArray();
                        // Label order must match the order of the tag TextBlocks: year, type,
                        // rating.
                        string[] labels={Data.Text(movie,"year"),Data.Text(movie,"type")=="tv"?"Сериал":"Фильм",Data.Text(movie,"rating")};
                        // As in AddTag, an empty value or "0" hides the tag.
                        for(int i=0;i<tags.Length;i++){tags[i].Text=labels[i];tags[i].Visibility=labels[i].Length==0||labels[i]=="0"?Visibility.Collapsed:Visibility.Visible;}
                    }
                }
                // The reorder loop below indexes cardByKey directly, so every item must have a
                // card by then.
                Append(items);
                // Only cards out of position are moved, making the panel order match items.
                for(int i=0;i<items.Count;i++)
                {
                    var button=cardByKey[Data.MovieKey(items[i])];var current=cards.Children.IndexOf(button);
                    if(current!=i){cards.Children.RemoveAt(current);cards.Children.Insert(i,button);}
                }
                // Pending art requests for removed movies are dropped.
                pendingArt.RemoveAll(request => !wantedKeys.Contains(Data.MovieKey(request.Movie)));
                next = nextOffset;
                retryNeeded = false;
                pagination.Children.Clear();
                emptyMessage.Visibility = cards.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                footer = saved ? $"Позиций: {cards.Children.Count}" : $"Обновлено {Data.Text(snapshot, "date")}\nФильмов: {Data.Number(snapshot, "total", 0)}";
                if (visible)
                {
                    // Layout is forced so positions reflect the new order before scrolling.
                    scroll.UpdateLayout();
                    scroll.ScrollToVerticalOffset(scrollTop);
                    // The view is shifted by how far the anchor moved: a card that was at 120 and
                    // is now at 400 scrolls the view 280 further. Saved lists scrolled to the very
                    // top stay at the top.
                    if ((!saved || scrollTop > 1) && anchor.key != null && cardByKey.TryGetValue(anchor.key, out var anchorCard))
                        scroll.ScrollToVerticalOffset(scroll.VerticalOffset + anchorCard.TranslatePoint(new Point(), scroll).Y - anchor.top);
                    if (cardByKey.TryGetValue(focused, out var focusCard)) focusCard.Focus();
                    owner.Footer.Text = footer;
                    // Load runs now and again once layout has settled at Loaded priority.
                    Load();
                    owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(Load));
                }
            }
            finally
            {
                applyingSnapshot=false;
            }
        }

        /// <summary>
        /// Adds a shadowed tag label over the poster art; an empty value or "0" is collapsed.
        /// </summary>
        internal void AddTag(Grid art, string value, HorizontalAlignment align)
        {
            var label = MainWindow.Label(value, 12, false);
            label.Visibility = value.Length == 0 || value == "0" ? Visibility.Collapsed : Visibility.Visible;
            label.FontWeight = FontWeights.SemiBold;
            label.HorizontalAlignment = align;
            label.VerticalAlignment = VerticalAlignment.Top;
            label.Margin = new Thickness(6, 3, 6, 0);
            label.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 5, ShadowDepth = 1, Opacity = 1, RenderingBias = RenderingBias.Performance };
            art.Children.Add(label);
        }

        internal void OpenCard(JsonObject movie, string key)
        {
            // Remembering the key lets later refreshes and scroll restores keep and refocus this
            // card.
            selectedCard = key;
            if (history)
            {
                owner.ShowResume(movie);
                return;
            }
            owner.ShowDetails(movie);
        }

        /// <summary>
        /// Loads one poster into its image, ignoring the result if the visit was cancelled. IO,
        /// HTTP and cancellation errors mark the movie as failed and show the placeholder.
        /// </summary>
        internal async Task LoadPosterAsync(JsonObject movie, Image image, CancellationToken visit)
        {
            try
            {
                var poster = await owner.artwork.Poster(movie, visit);
                if (!visit.IsCancellationRequested) image.Source = poster ?? owner.placeholderPoster;
            }
            catch (Exception exception) when (exception is IOException || exception is HttpRequestException || exception is OperationCanceledException)
            {
                if (!visit.IsCancellationRequested)
                {
                    owner.artwork.MarkFailure(movie);
                    image.Source = owner.placeholderPoster;
                }
            }
            finally
            {
                // Whatever the outcome, the image slot and the in-flight count are released, and a
                // background Load is queued to start further requests.
                requested.Remove(image);
                artInFlight--;
                owner.Dispatcher.BeginInvoke(new Action(Load), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Restores the saved offset, then corrects it by how far the anchor card moved from its
        /// saved top.
        /// </summary>
        internal void RestoreScroll(CancellationToken visit)
        {
            if (visit.IsCancellationRequested) return;
            scroll.ScrollToVerticalOffset(offset);
            scroll.UpdateLayout();
            if (cardByKey.TryGetValue(restoreAnchor, out var anchorCard))
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset + anchorCard.TranslatePoint(new Point(), scroll).Y - restoreTop);
            // Focus, clearing the restoring flag and Load are deferred to background priority,
            // after the scroll has been laid out; a cancelled visit skips them.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (visit.IsCancellationRequested) return;
                if (cardByKey.TryGetValue(selectedCard, out var selected)) selected.Focus();
                restoring = false;
                Load();
            }));
        }
    }
}
