using System.Text.Json.Nodes;

namespace DradeVel.Windows;

/// <summary>
/// How long a remote command waited and ran, reported with its acks. Durations come from the
/// monotonic tick so a wall-clock change cannot distort them; the wall clock only dates events.
/// </summary>
internal sealed class RemoteCommandTiming
{
    readonly Func<long> wall, tick;
    readonly long receivedAt, receivedTick, pollRtt, startedAt, startedTick;
    JsonObject? finalSnapshot;

    public RemoteCommandTiming(JsonObject command)
        : this(command, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), () => Environment.TickCount64) { }

    /// <summary>Construction is when the UI starts executing the command that PollRemote stamped.</summary>
    public RemoteCommandTiming(JsonObject command, Func<long> wall, Func<long> tick)
    {
        (this.wall, this.tick) = (wall, tick);
        startedAt = wall();
        startedTick = tick();
        // A command that was never stamped by a poll counts as received now.
        receivedAt = Data.Number(command, "_received_at", startedAt);
        receivedTick = Data.Number(command, "_received_tick", startedTick);
        pollRtt = Data.Number(command, "_poll_rtt");
    }

    /// <summary>The first finished snapshot is kept, so later reports repeat the same result.</summary>
    public JsonObject Snapshot(bool finished)
    {
        if (finalSnapshot is not null) return (JsonObject)finalSnapshot.DeepClone();
        var result = new JsonObject
        {
            ["received_at_ms"] = receivedAt, ["started_at_ms"] = startedAt, ["poll_rtt_ms"] = pollRtt,
            ["ui_queue_ms"] = startedTick - receivedTick, ["execution_ms"] = tick() - startedTick
        };
        if (!finished) return result;
        result["finished_at_ms"] = wall();
        finalSnapshot = result;
        return (JsonObject)result.DeepClone();
    }

    /// <summary>The timing an ack carries: the running one with "accepted", the fixed one with
    /// the final status. Each call gives a new node, since a node belongs to one ack body.</summary>
    public JsonObject ForSend(bool final) => Snapshot(final);
}
