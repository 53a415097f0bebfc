using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DradeVel.Windows;

/// <summary>
/// Self-update: reads the newest release from the program's server, downloads and checks the
/// package, and hands it to a copy of the program that replaces the files once this one has
/// closed (a running exe cannot overwrite itself).
/// </summary>
internal static class WindowsUpdate
{
    public sealed record Release(string Version, string VersionLabel, string DateLabel, long Size, string Sha256, string Url);
    /// <summary>A download or hand-off step; no percent shows an indeterminate bar.</summary>
    public readonly record struct Stage(string Text, int? Percent);

    /// <summary>The program's own version, the one its user agent announces.</summary>
    public static readonly Version CurrentVersion = new(0, 1, 10);
    // The hand-off passes the program folder and the process to wait for in the copy's
    // environment, since App.OnStartup accepts exactly "--install-update PACKAGE TOKEN".
    const string TargetVariable = "DRADEVEL_UPDATE_TARGET", ParentVariable = "DRADEVEL_UPDATE_PARENT";
    // Not readonly: the tests point it at the stand-in server.
    static FilmsApi api = new();
    static readonly HttpClient http = new();
    static string Folder => Path.Combine(Data.Root, "updates");

    public static async Task<Release> Check(CancellationToken ct = default)
    {
        JsonObject manifest = await api.Get("api/windows/release", ct);
        string version = manifest.Text("version");
        // Callers parse the version, also when the settings page is rebuilt later, so a bad one
        // fails here as a failed check.
        if (!System.Version.TryParse(version, out _)) throw new IOException("Сервер обновлений прислал неверную версию.");
        string date = DateOnly.TryParseExact(manifest.Text("date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day)
            ? "Выпуск от " + day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";
        // The package address may be relative to the server that answered.
        return new Release(version, manifest.Text("label", version), date, manifest.Number("size"),
            manifest.Text("sha256"), new Uri(new Uri(api.ServerAddress), manifest.Text("url")).ToString());
    }

    public static async Task DownloadAndHandOff(Release release, IProgress<Stage> progress, CancellationToken ct)
    {
        progress.Report(new("Скачиваем обновление", 0));
        Directory.CreateDirectory(Folder);
        string package = Path.Combine(Folder, $"DradeVel-{release.Version}.zip"), part = package + ".part";
        try
        {
            using HttpResponseMessage response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (Stream body = await response.Content.ReadAsStreamAsync(ct))
            await using (FileStream file = File.Create(part))
            {
                byte[] buffer = new byte[81920];
                for (int read, shown = 0; (read = await body.ReadAsync(buffer, ct)) > 0 && received <= release.Size;)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    int percent = (int)Math.Min(100, received * 100 / Math.Max(1, release.Size));
                    if (percent != shown) progress.Report(new("Скачиваем обновление", shown = percent));
                }
            }
            // Only a package that matches the manifest byte for byte is kept and installed.
            if (received != release.Size || !Convert.ToHexStringLower(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Пакет обновления повреждён: размер или контрольная сумма не совпадают.");
            File.Move(part, package, true);
        }
        finally { File.Delete(part); }

        progress.Report(new("Готовим установку", null));
        string token = Guid.NewGuid().ToString("N"), source = AppContext.BaseDirectory;
        string installer = Path.Combine(Path.GetTempPath(), "DradeVelInstaller-" + token);
        await Task.Run(() =>
        {
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                string copy = Path.Combine(installer, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
        }, ct);
        var start = new ProcessStartInfo(Path.Combine(installer, Path.GetFileName(Environment.ProcessPath!)))
            { UseShellExecute = false, WorkingDirectory = installer };
        foreach (string argument in new[] { "--install-update", package, token }) start.ArgumentList.Add(argument);
        start.Environment[TargetVariable] = source;
        start.Environment[ParentVariable] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
        using Process copyProcess = Process.Start(start) ?? throw new IOException("Не удалось запустить установщик обновления.");
        try { await WaitReady(token, copyProcess, ct); }
        catch
        {
            // A copy left waiting would install as soon as this window closes, after the user
            // cancelled or saw the error.
            if (!copyProcess.HasExited) copyProcess.Kill();
            throw;
        }
    }

    /// <summary>The waiting side of the hand-off: returns once the copy has shown its screen.</summary>
    internal static async Task WaitReady(string token, Process installer, CancellationToken ct)
    {
        string signal = Path.Combine(Folder, token + ".ready");
        for (int waited = 0; !File.Exists(signal); waited += 200)
        {
            if (installer.HasExited) throw new IOException("Установщик обновления закрылся, не начав установку.");
            if (waited >= 60_000) throw new TimeoutException("Установщик обновления не ответил.");
            await Task.Delay(200, ct);
        }
        File.Delete(signal);
    }

    /// <summary>Called by the copy once its progress screen is up; the running program then closes.</summary>
    public static void SignalReady(string token)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, token + ".ready"), Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Runs in the copy: waits for the old program to close, unpacks the package over its
    /// folder and starts it again. Returns the process exit code, 0 on success.</summary>
    public static async Task<int> InstallAndRestart(string package, string token, Action<string> phase)
    {
        string target = Environment.GetEnvironmentVariable(TargetVariable) ?? "";
        string program = Path.Combine(target, Path.GetFileName(Environment.ProcessPath!));
        if (target.Length == 0 || !File.Exists(program)) { phase("Не найдена папка программы"); return 2; }
        try
        {
            phase("Ждём завершения предыдущей версии");
            if (int.TryParse(Environment.GetEnvironmentVariable(ParentVariable), out int parent))
            {
                try
                {
                    using Process old = Process.GetProcessById(parent);
                    using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(1));
                    await old.WaitForExitAsync(limit.Token);
                }
                catch (ArgumentException) { } // already gone
            }
            phase("Устанавливаем обновление");
            await Task.Run(() => ZipFile.ExtractToDirectory(package, target, true));
            File.Delete(package);
            File.Delete(Path.Combine(Folder, token + ".ready"));
            phase("Перезапускаем DradeVel");
            Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = target })?.Dispose();
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            phase("Обновление не установилось: " + error.Message);
            return 1;
        }
    }
}
