using System.IO;
using System.Text.Json.Nodes;

namespace DradeVel.Windows;

/// <summary>A local record of unexpected errors for diagnostics: one JSON line each in errors.log under Data.Root.</summary>
internal static class ExceptionReporter
{
    static readonly object gate = new();

    public static void Report(string area, Exception error)
    {
        string line = new JsonObject
        {
            ["at"] = DateTimeOffset.UtcNow.ToString("O"), ["area"] = area,
            ["type"] = error.GetType().FullName, ["message"] = error.Message, ["detail"] = error.ToString()
        }.ToJsonString();
        string log = Path.Combine(Data.Root, "errors.log");
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Data.Root);
                // A repeating error (every page of a broken feed) must not grow the file without end.
                if (new FileInfo(log) is { Exists: true, Length: > 1_000_000 }) File.Move(log, log + ".1", true);
                File.AppendAllText(log, line + Environment.NewLine);
            }
        }
        // Reports are made from catch blocks; a log that cannot be written must not raise again there.
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }
}
