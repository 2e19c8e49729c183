/*
 * Finds or installs an FFmpeg executable for a MediaEngine. It tries the Windows Package Manager
 * first, then downloads a zip archive and extracts ffmpeg.exe into a per-user tools folder. A
 * static lock guards one shared install task, so concurrent callers await the same work instead of
 * starting parallel installs. Each step asks MediaEngine.ResolveFfmpegPath again, and a downloaded
 * copy is passed back through SetCustomPath so later lookups find it first.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Linq;

namespace Donustur.Engine.Media;

/// <summary>
/// FFmpeg yoksa Winget veya GitHub üzerinden portable indirme ile otomatik kurulum servisi.
/// </summary>
public static class FfmpegInstaller
{
    private static readonly object LockObj = new object();
    /// <summary>
    /// Holds the most recent install task. A completed task stays stored and is replaced by the
    /// next call that needs an install.
    /// </summary>
    private static Task<string?>? _activeInstallTask;

    public static bool IsInstalling
    {
        get
        {
            lock (LockObj)
            {
                return _activeInstallTask != null && !_activeInstallTask.IsCompleted;
            }
        }
    }

    /// <summary>
    /// Returns at once when a path already resolves. A caller that arrives while an install is
    /// running gets that running task, so its own progress and token are ignored. Task.Run receives
    /// the token, so a token that is already cancelled yields a cancelled task and the install
    /// never starts.
    /// </summary>
    public static Task<string?> EnsureOrInstallFfmpegAsync(
        MediaEngine mediaEngine,
        IProgress<string>? progress = null,
        CancellationToken token = default)
    {
        var existing = mediaEngine.ResolveFfmpegPath();
        if (existing != null)
        {
            return Task.FromResult<string?>(existing);
        }

        lock (LockObj)
        {
            if (_activeInstallTask != null && !_activeInstallTask.IsCompleted)
            {
                return _activeInstallTask;
            }

            _activeInstallTask = Task.Run(() => PerformInstallAsync(mediaEngine, progress, token), token);
            return _activeInstallTask;
        }
    }

    /// <summary>
    /// Returns the resolved path or null. Failures in either install route are swallowed unless
    /// cancellation was requested; in that case the exception reaches the awaiting caller.
    /// </summary>
    private static async Task<string?> PerformInstallAsync(
        MediaEngine mediaEngine,
        IProgress<string>? progress,
        CancellationToken token)
    {
        // Another check inside task scope
        progress?.Report("FFmpeg taranıyor...");
        var existing = mediaEngine.ResolveFfmpegPath();
        if (existing != null)
        {
            progress?.Report("FFmpeg bulundu: " + existing);
            return existing;
        }

        string? winget = ResolveWingetPath();

        // Winget ile kurulum dene
        if (winget != null)
        {
            try
            {
                progress?.Report("FFmpeg, Windows Paket Yöneticisi (winget) ile indiriliyor...");
                string args = "install --id Gyan.FFmpeg.Essentials --accept-package-agreements --accept-source-agreements --silent";
                var result = await ProcessRunner.RunAsync(winget, args, null, progress, token);
                // A zero exit code is not enough on its own. The path must also resolve
                // afterwards, otherwise control falls through to the download route.
                if (result.ExitCode == 0)
                {
                    existing = mediaEngine.ResolveFfmpegPath();
                    if (existing != null)
                    {
                        progress?.Report("✓ FFmpeg başarıyla kuruldu: " + existing);
                        return existing;
                    }
                }
            }
            catch when (!token.IsCancellationRequested)
            {
                // winget başarısız olursa GitHub üzerinden portable FFmpeg indir
            }
        }

        // Winget başarısız olduysa veya yoksa GitHub'dan doğrudan indir
        try
        {
            progress?.Report("FFmpeg resmi sunucudan doğrudan indiriliyor...");

            // This is the same folder that MediaEngine.ResolveFfmpegPath checks first in its fixed
            // list, so the extracted file is found there even without the custom path.
            string cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelsaTo", "tools");
            Directory.CreateDirectory(cacheDir);

            string zipPath = Path.Combine(cacheDir, "ffmpeg_download.zip");
            string targetExePath = Path.Combine(cacheDir, "ffmpeg.exe");

            string downloadUrl = "https://github.com/GyanD/codexffmpeg/releases/download/7.1/ffmpeg-7.1-essentials_build.zip";

            using (var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("MelsaTo/1.3.0");

                // ResponseHeadersRead lets the body stream to disk in 81920-byte chunks instead of
                // being buffered in memory first.
                using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength;
                await using var contentStream = await response.Content.ReadAsStreamAsync(token);
                await using var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

                byte[] buffer = new byte[81920];
                long totalRead = 0;
                int read;

                while ((read = await contentStream.ReadAsync(buffer, token)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), token);
                    totalRead += read;

                    // A percentage is reported only when the server sends a positive
                    // Content-Length; for example, 20,000,000 of 80,000,000 bytes gives %25. Every
                    // chunk triggers a report, so the same rounded value can repeat.
                    if (totalBytes.HasValue && totalBytes > 0)
                    {
                        double p = (double)totalRead / totalBytes.Value * 100.0;
                        progress?.Report($"FFmpeg indiriliyor: %{p:F0}");
                    }
                }
            }

            progress?.Report("FFmpeg paketi açılıyor...");
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Entry.Name is the file name without its folders, so the first ffmpeg.exe
                // anywhere in the archive is taken, whatever subfolder holds it.
                var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    entry.ExtractToFile(targetExePath, overwrite: true);
                }
            }

            try { File.Delete(zipPath); } catch { }

            // If the archive had no such entry, an ffmpeg.exe left in this folder by an earlier
            // run also passes this check.
            if (File.Exists(targetExePath))
            {
                mediaEngine.SetCustomPath(targetExePath);
                progress?.Report("✓ FFmpeg başarıyla hazırlandı: " + targetExePath);
                return targetExePath;
            }
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            progress?.Report("✕ FFmpeg indirme hatası: " + ex.Message);
        }

        // This is the last resort after both routes failed, and it can still return null.
        return mediaEngine.ResolveFfmpegPath();
    }

    /// <summary>
    /// Checks the per-user WindowsApps alias first, then each PATH entry of the current process in
    /// order, trimming whitespace and skipping blank entries.
    /// </summary>
    public static string? ResolveWingetPath()
    {
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "winget.exe");
        if (File.Exists(local)) return local;

        string? path = Environment.GetEnvironmentVariable("PATH");
        if (path != null)
        {
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                string candidate = Path.Combine(dir.Trim(), "winget.exe");
                if (File.Exists(candidate)) return candidate;
            }
        }

        return null;
    }
}
