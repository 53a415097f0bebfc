using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace DradeVel.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Back from the player or its loading screen: progress is saved, the player stops (leaving
    /// fullscreen), and the card comes back, as PlayerView.Close does it.
    /// </summary>
    void RestoreWindow()
    {
        if (playback is { } item) new PlayerView { owner = this, item = item }.Close();
        else { StopPlayer(); Run(LoadCatalog); }
    }

    /// <summary>
    /// Another file of the same release in the running player: the file is warmed up under the
    /// small buffering badge, then the player opens it at its saved position.
    /// </summary>
    async Task SwitchEpisodeTo(int index)
    {
        if (playback is not { } item || player is not { } current || index < 0 || index >= item.Files.Length || index == item.At) return;
        SavePlayback();
        episodeSwitch?.Cancel();
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(viewCancellation.Token);
        episodeSwitch = cancel;
        Playback next = item with { At = index };
        JsonObject? saved = library.Progress(item.Movie);
        // As in the episode list, a saved position counts only for the same release.
        long position = Data.Text(saved, "hash") == item.Hash && Data.Text(settings, "resume") != "false"
            ? Data.Number(saved?["episode_progress"]?[next.Index.ToString()] as JsonObject, "position") : 0;
        try
        {
            inlineEpisodeLoading = true;
            inlinePeers = null;
            if (inlineBuffer is not null) inlineBuffer.Visibility = Visibility.Visible;
            SetInlineBuffer(0);
            try
            {
                await engine.Warm(engine.Stream(next.Hash, next.Index, next.Path), Data.Number(next.File, "length"),
                    Data.Number(settings, "preload", 32) * 1048576, (loaded, total) => SetInlineBuffer(loaded * 100.0 / total), cancel.Token);
            }
            // As in BeginPlayback, a failed warm-up leaves the reading to VLC.
            catch (Exception error) when (error is HttpRequestException or IOException) { }
            if (player != current) return;
            episodeSwitch = null;
            playback = next;
            resumeAt = position;
            if (playerState is not null) playerState.Text = PlaybackTitle(next);
            media?.Dispose();
            StartMedia(current, next);
        }
        finally
        {
            if (episodeSwitch == cancel) episodeSwitch = null;
        }
    }
}
