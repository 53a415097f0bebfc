using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace DradeVel.Windows;

public partial class MainWindow
{
    /// <summary>
    /// A catalogue card, drawn by the gallery's own card maker so it matches the gallery's cards:
    /// poster grid first in the card's panel, then the title.
    /// </summary>
    Button FilmCard(JsonObject movie, Func<JsonObject, Task> open, bool history, Action removeHistory, JsonObject options, Action<Image> requestArt)
    {
        var maker = new CardGallery { owner = this, history = history, cards = new WrapPanel(), cardByKey = [], movieByKey = [], pendingArt = [] };
        maker.Append([movie]);
        var card = (Button)maker.cards.Children[0];
        maker.cards.Children.Clear();
        // The card always opens through OpenFilmCard.
        UpdateSearchHighlight(card.Content as StackPanel, movie, options);
        if (history)
        {
            var remove = new MenuItem { Header = "Удалить из истории" };
            remove.Click += (_, _) => removeHistory();
            card.ContextMenu = new ContextMenu { Items = { remove } };
        }
        foreach (var (_, image) in maker.pendingArt) requestArt(image);
        return card;
    }

    static Image FilmCardImage(Button card) => (Image)((Grid)((StackPanel)card.Content).Children[0]).Children[0];

    /// <summary>The part of the title that matches the search query is set in bold.</summary>
    static void UpdateSearchHighlight(StackPanel? content, JsonObject movie, JsonObject options)
    {
        if (content?.Children[1] is not TextBlock title) return;
        string text = Data.Text(movie, "title", "Без названия"), term = Data.Text(options, "highlight_query").Trim();
        int at = term.Length == 0 ? -1 : text.IndexOf(term, StringComparison.CurrentCultureIgnoreCase);
        title.Inlines.Clear();
        if (at < 0) { title.Text = text; return; }
        title.Inlines.Add(new Run(text[..at]));
        title.Inlines.Add(new Bold(new Run(text.Substring(at, term.Length))));
        title.Inlines.Add(new Run(text[(at + term.Length)..]));
    }

    /// <summary>A history record carries the catalogue card it was watched from.</summary>
    static JsonObject? KnownMovie(JsonObject value) => value["catalog_movie"] as JsonObject;

    static int? IntOrNull(JsonNode? node) => int.TryParse(node?.ToString(), out int value) ? value : null;

    /// <summary>The cards of the gallery on screen, or null when another page is shown.</summary>
    Panel? CardsPanel() => ContentHost.Content is ScrollViewer { Content: StackPanel body } && body.Children.Count > 0 ? body.Children[0] as WrapPanel : null;

    Task OpenFilmCard(JsonObject movie)
    {
        if (section == "history") ShowResume(movie); else ShowDetails(movie);
        return Task.CompletedTask;
    }

    async Task RemoveHistory(JsonObject movie)
    {
        library.RemoveProgress(movie);
        if (refreshFavorites is { } refresh) await refresh();
        await SyncQuietly();
    }

    /// <summary>A button for the next page, for when scrolling alone does not reach it.</summary>
    void RenderPagination(StackPanel pagination, long next, bool loading, ScrollViewer scroll, DispatcherTimer posterRetry, Func<Task> loadMore)
    {
        pagination.Children.Clear();
        if (next < 0) return;
        Button more = null!;
        more = Button("Показать ещё", () => Run(async () =>
        {
            more.IsEnabled = false;
            await loadMore();
            pagination.Children.Clear();
            // New cards may need posters; the retry timer stops by itself once none is missing.
            posterRetry.Start();
        }));
        more.HorizontalAlignment = HorizontalAlignment.Center;
        pagination.Children.Add(more);
    }

    /// <summary>
    /// Back from a card: the retained gallery of the current section comes back as it was left,
    /// with the card focused; without one the section loads anew.
    /// </summary>
    void ShowResults(string highlightedCatalogId, bool focus = false)
    {
        if (!retainedGalleries.TryGetValue(GalleryKey(), out Action? resume)) { SelectSection(section); return; }
        resume();
        if (!focus) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => CardsPanel()?.Children.OfType<Button>()
            .FirstOrDefault(card => Data.Text(card.DataContext as JsonObject, "catalog_id") == highlightedCatalogId)?.Focus());
    }

    private sealed partial class CardGallery
    {
        /// <summary>The next page from fetchNext; a failure leaves a retry button in the pagination.</summary>
        internal async Task LoadPageAsync()
        {
            if (loadingPage || next < 0 || fetchNext is null) return;
            loadingPage = true;
            try
            {
                var page = await fetchNext(next, ct);
                if (ct.IsCancellationRequested) return;
                Append(Data.Rows(page, "items"));
                next = Data.Number(page, "nextOffset", -1);
                retryNeeded = false;
                pagination.Children.Clear();
                emptyMessage.Visibility = cards.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                retryNeeded = true;
                pagination.Children.Clear();
                pagination.Children.Add(owner.Button("Повторить загрузку", RetryPage, "retry"));
            }
            finally { loadingPage = false; }
            Load();
        }
    }
}
