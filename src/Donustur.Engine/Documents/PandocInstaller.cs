/*
 * Finds Pandoc through the engine's path resolver and, when it is missing, installs it silently
 * with winget on a background task, then resolves the path again. A lock-guarded shared task lets
 * concurrent callers join one running install instead of starting a second one, and IsInstalling
 * reads the same task state. The caller gets the resolved path, or null when Pandoc still cannot
 * be found.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Donustur.Engine.Media;

namespace Donustur.Engine.Documents;

/// <summary>
/// Pandoc kurulumu: Winget ile arkaplanda sessizce indir & kur; ardından kurulu yolu yeniden çözümle.
/// </summary>
public static class PandocInstaller
{
    /// <summary>
    /// Guards every read and write of _activeInstallTask, so that checking for a running install
    /// and starting a new one happen as one step.
    /// </summary>
    private static readonly object LockObj = new();
    /// <summary>
    /// A finished task stays referenced here but counts as inactive, and the next call that needs
    /// an install replaces it.
    /// </summary>
    private static Task<string?>? _activeInstallTask = null;

    public static bool IsInstalling
    {
        get { lock (LockObj) { return _activeInstallTask != null && !_activeInstallTask.IsCompleted; } }
    }

    /// <summary>
    /// Bulunduğu sürece döndürür; yoksa indirip kurar ve kurulu yolunu döndürür.
    /// </summary>
    public static Task<string?> EnsureOrInstallPandocAsync(PandocEngine pandocEngine, IProgress<string>? progress = null, CancellationToken token = default)
    {
        string? existing = pandocEngine.ResolvePandocPath();
        // This fast path returns an already completed task without taking the lock.
        if (existing != null) return Task.FromResult<string?>(existing);

        lock (LockObj)
        {
            // A running install is handed to later callers, so winget never runs twice at once.
            // Those callers share its result, exception or cancellation, but only the first
            // caller's progress receives reports.
            if (_activeInstallTask != null && !_activeInstallTask.IsCompleted)
                return _activeInstallTask;

            _activeInstallTask = Task.Run(async () =>
            {
                progress?.Report("Pandoc aranıyor...");

                // Tekrar kontrol et
                string? check = pandocEngine.ResolvePandocPath();
                // Checked again inside the task because another install may have finished between
                // the fast path and the start of this task.
                if (check != null)
                {
                    return check;
                }

                // 1. Winget ile Sessiz Kurulum Girişimi
                string? wingetPath = FfmpegInstaller.ResolveWingetPath();
                // Without winget the install step is skipped, and the final resolve returns null
                // unless Pandoc has appeared by other means.
                if (wingetPath != null)
                {
                    try
                    {
                        progress?.Report("Pandoc, Windows Paket Yöneticisi (winget) ile indiriliyor...");
                        string wingetArgs = "install --id JohnMacFarlane.Pandoc --accept-package-agreements --accept-source-agreements --silent";

                        var result = await ProcessRunner.RunAsync(wingetPath, wingetArgs, null, progress, token);
                        // A nonzero exit code is not reported here; control falls through to the
                        // final resolve.
                        if (result.ExitCode == 0)
                        {
                            check = pandocEngine.ResolvePandocPath();
                            if (check != null)
                            {
                                progress?.Report($"✓ Pandoc başarıyla kuruldu: {check}");
                                return check;
                            }
                        }
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        // Any failure except cancellation is reported and swallowed. Once the
                        // token is cancelled the exception propagates instead, so the shared task
                        // ends faulted or cancelled.
                        progress?.Report($"✕ Pandoc kurulum hatası: {ex.Message}");
                    }
                }

                // 2. Son olarak yolu yeniden çözümleyip döndür
                return pandocEngine.ResolvePandocPath();
            }, token);

            return _activeInstallTask;
        }
    }
}
