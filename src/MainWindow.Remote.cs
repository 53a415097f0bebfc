using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Controls;

namespace DradeVel.Windows;

public partial class MainWindow
{
    /// <summary>
    /// One command from another device: acknowledged as accepted first, then with its final
    /// status ("completed" or "failed" with the error), each ack carrying the command's timing.
    /// </summary>
    async Task ExecuteRemote(JsonObject command, string user)
    {
        string id = Data.Text(command, "command_id"), action = Data.Text(command, "action");
        JsonObject payload = command["payload"] as JsonObject ?? [];
        remoteTimings[id] = new RemoteCommandTiming(command);
        try
        {
            if (action != "play") await RemoteAck(id, "accepted", user);
            switch (action)
            {
                case "play":
                    await PlayRemote(payload, id, user);
                    break;
                case "prepare":
                {
                    CancellationToken ct = NewRemoteOperation();
                    remotePreparing = true;
                    try { remotePrepared = (id, await PrepareRemote(payload, ct), Data.Number(payload, "season"), Environment.TickCount64 + 120_000); }
                    finally { remotePreparing = false; }
                    break;
                }
                case "commit":
                {
                    // Only the latest prepared release can start, and only before its deadline.
                    if (remotePrepared is not { } prepared || prepared.CommandId != Data.Text(payload, "prepare_id") || prepared.Deadline < Environment.TickCount64)
                        throw new IOException("prepared_missing");
                    remotePrepared = null;
                    await BeginPlayback(prepared.Playback, Data.Number(payload, "position_ms"), NewRemoteOperation());
                    break;
                }
                case "cancel_prepare":
                    remoteOperation?.Cancel();
                    if (remotePrepared is { } dropped) { remotePrepared = null; await engine.Drop(dropped.Playback.Hash); }
                    break;
                case "pause" or "resume":
                    Player().SetPause(action == "pause");
                    break;
                case "stop":
                    if (player is not null || playback is not null) RestoreWindow();
                    break;
                case "seek":
                    Player().Time = Math.Clamp(Data.Number(payload, "position_ms"), 0, Math.Max(0, Player().Length));
                    break;
                case "volume":
                    Player().Volume = (int)Math.Clamp(Data.Number(payload, "volume", 100), 0, 100);
                    settings["volume"] = Player().Volume;
                    Data.Save("settings.json", settings);
                    break;
                case "next" or "previous":
                    Player();
                    SwitchEpisode(action == "next" ? 1 : -1);
                    break;
                case "navigate":
                    await NavigateRemote(payload, id, remoteLifetime.Token);
                    break;
                default:
                    throw new IOException("unsupported_action");
            }
            await RemoteAck(id, "completed", user);
        }
        catch (Exception error)
        {
            await RemoteAck(id, "failed", user, error.Message);
        }
    }

    LibVLCSharp.Shared.MediaPlayer Player() => player ?? throw new IOException("not_playing");

    /// <summary>A new remote preparation or playback replaces the one before it.</summary>
    CancellationToken NewRemoteOperation()
    {
        remoteOperation?.Cancel();
        remoteOperation = CancellationTokenSource.CreateLinkedTokenSource(remoteLifetime.Token);
        return remoteOperation.Token;
    }

    /// <summary>
    /// The preparation screen opens before the engine is asked, so the sender sees at once that
    /// the command arrived; a failed preparation leaves a page that says so, with a way back.
    /// </summary>
    async Task PlayRemote(JsonObject payload, string id, string user)
    {
        CancellationToken ct = NewRemoteOperation();
        SavePlayback(false);
        StopPlayer();
        var shell = Preparation("Подключение к пирам…", () => { remoteOperation?.Cancel(); SelectSection(section); }, false);
        Page(Data.Text(payload["movie"] as JsonObject, "title"), shell.Host, () => { remoteOperation?.Cancel(); SelectSection(section); }, false, true);
        await RemoteAck(id, "accepted", user, preparationOpened: true);
        Playback prepared;
        remotePreparing = true;
        try { prepared = await PrepareRemote(payload, ct, false); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            var panel = Column(24);
            panel.Children.Add(Label("Не удалось подготовить просмотр", 24));
            panel.Children.Add(Label(error.Message, 15, true));
            Page("", panel, () => SelectSection(section));
            throw;
        }
        finally { remotePreparing = false; }
        await BeginPlayback(prepared, Data.Number(payload, "position_ms"), ct);
    }

    async Task SyncAccount(TextBlock status)
    {
        status.Text = "Синхронизируем…";
        try
        {
            await library.Sync();
            status.Text = "История и избранное синхронизированы";
        }
        catch (AccountSessionExpired) { ShowAccount(); }
        catch (Exception error) when (error is IOException or HttpRequestException) { status.Text = error.Message; }
    }

    /// <summary>After sign-in the library is brought up to date and the catalogue opens.</summary>
    async Task LoadViewAsync()
    {
        await SyncQuietly();
        SelectSection(section);
    }
}
