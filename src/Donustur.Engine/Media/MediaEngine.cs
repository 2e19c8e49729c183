/*
 * Finds an FFmpeg executable and uses it to convert a list of media files, one after another, into
 * a chosen format inside an export transaction's staging folder. The lookup tries the custom path,
 * then a fixed list of common install locations, then package folders under the per-user package
 * manager directory, and finally PATH, returning the first file that exists. If nothing resolves,
 * conversion asks FfmpegInstaller to install FFmpeg, which can call SetCustomPath back on this
 * instance. Each format key maps to an output extension and a fixed argument string, with user
 * option values passed through QuoteValue.
 */
using System.IO;
using Donustur.Core.Catalog;
using Donustur.Core.Models;
using Donustur.Core.Transactions;
using Donustur.Core.Utils;

namespace Donustur.Engine.Media;

public sealed class MediaEngine
{
    /// <summary>
    /// This path has the highest priority, but it is ignored while it is blank or no file exists
    /// there, so a stale value falls back to the search.
    /// </summary>
    private string? _customPath;

    public MediaEngine(string? customPath = null)
    {
        _customPath = customPath;
    }

    public void SetCustomPath(string? customPath)
    {
        _customPath = customPath;
    }

    /// <summary>
    /// FFmpeg yürütülebilir dosyasını tüm standart kurulum, paket ve PATH lokasyonlarında tespit eder.
    /// </summary>
    public string? ResolveFfmpegPath()
    {
        // 1. Eğer manuel ayarlanmışsa
        if (!string.IsNullOrWhiteSpace(_customPath) && File.Exists(_customPath))
        {
            return _customPath;
        }

        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string appDir = AppContext.BaseDirectory;
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // 2. Ortak portable tool dizinleri
        string[] searchPaths =
        [
            // Uygulamaya ait lokal portable dizinleri
            Path.Combine(localApp, "MelsaTo", "tools", "ffmpeg.exe"),
            Path.Combine(appDir, "tools", "ffmpeg.exe"),
            Path.Combine(appDir, "ffmpeg.exe"),

            // Winget Win Store paketi
            Path.Combine(localApp, @"Microsoft\WindowsApps\ffmpeg.exe"),

            // Winget portable linkleri
            Path.Combine(localApp, @"Microsoft\WinGet\Links\ffmpeg.exe"),

            // Scoop paket yöneticisi
            Path.Combine(userProfile, @"scoop\shims\ffmpeg.exe"),

            // Manuel Kurulmuş C:\ffmpeg dizinleri
            @"C:\ffmpeg\bin\ffmpeg.exe",
            @"C:\ffmpeg\ffmpeg.exe",
            @"C:\Program Files\ffmpeg\bin\ffmpeg.exe",
            @"C:\Program Files\ffmpeg\ffmpeg.exe",
            @"C:\ProgramData\chocolatey\bin\ffmpeg.exe"
        ];

        // Order matters here: the first existing path wins, so the application's own tools folders
        // take precedence over system-wide installs.
        foreach (var path in searchPaths)
        {
            if (File.Exists(path)) return path;
        }

        // 3. WinGet Packages dizininde versiyon/alt klasör davranışlarını dinamik tara
        string wingetPackages = Path.Combine(localApp, @"Microsoft\WinGet\Packages");
        if (Directory.Exists(wingetPackages))
        {
            try
            {
                var packageDirs = Directory.EnumerateDirectories(wingetPackages);
                foreach (var packDir in packageDirs)
                {
                    // Only package folders whose names contain one of the two fragments below, in
                    // any case, are searched, and only to at most four levels below the package
                    // folder.
                    string name = Path.GetFileName(packDir);
                    // FFmpeg veya Gyan topluluk paketlerini hedefle
                    if (name.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("gyan", StringComparison.OrdinalIgnoreCase))
                    {
                        string? found = SafeFindFile(packDir, "ffmpeg.exe", 4);
                        if (found != null) return found;
                    }
                }
            }
            catch { }
        }

        // 4. PATH ortam değişkeninde doğrudan ara
        foreach (var target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
        {
            // User and Machine PATH are read from the registry rather than from this process's
            // environment, so entries added after the process started, for example by a package
            // install, are still found. A target that cannot be read is skipped.
            try
            {
                string? path = Environment.GetEnvironmentVariable("PATH", target);
                if (path != null)
                {
                    foreach (var dir in path.Split(Path.PathSeparator))
                    {
                        if (string.IsNullOrWhiteSpace(dir)) continue;
                        string candidate = Path.Combine(dir.Trim(), "ffmpeg.exe");
                        if (File.Exists(candidate)) return candidate;
                    }
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// A depth-first search that checks each folder itself and then its bin subfolder before
    /// descending, with maxDepth dropping by one per level. For example, starting at a package
    /// folder with maxDepth 4, the call for its build subfolder runs with 3 and finds
    /// build\bin\ffmpeg.exe through the bin check. A folder whose search throws returns null, and
    /// its parent moves on to the next subfolder.
    /// </summary>
    private static string? SafeFindFile(string rootDir, string targetFileName, int maxDepth)
    {
        if (!Directory.Exists(rootDir) || maxDepth < 0) return null;

        try
        {
            string direct = Path.Combine(rootDir, targetFileName);
            if (File.Exists(direct)) return direct;

            string directBin = Path.Combine(rootDir, "bin", targetFileName);
            if (File.Exists(directBin)) return directBin;

            foreach (var dir in Directory.EnumerateDirectories(rootDir))
            {
                string? found = SafeFindFile(dir, targetFileName, maxDepth - 1);
                if (found != null) return found;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Runs the full search, including the directory scans, every time it is read.
    /// </summary>
    public bool IsAvailable => ResolveFfmpegPath() != null;

    /// <summary>
    /// The FFmpeg path is resolved, and possibly installed, before the loop, so even an empty input
    /// list can throw FileNotFoundException. Files are then converted one at a time, and only
    /// outputs that exist on disk are returned.
    /// </summary>
    public async Task<IReadOnlyList<string>> ConvertMediaAsync(
        IReadOnlyList<string> inputFiles,
        string targetFormat,
        ExportTransaction transaction,
        ConversionOptions options,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        // 1. FFmpeg zaten kurulu ise doğrudan al, değilse arka planda sessizce otomatik kur
        string? ffmpegPath = ResolveFfmpegPath();
        if (ffmpegPath == null)
        {
            ffmpegPath = await FfmpegInstaller.EnsureOrInstallFfmpegAsync(this, null, token);
        }

        if (ffmpegPath == null)
        {
            throw new FileNotFoundException("FFmpeg bulunamadı ve otomatik indirilemedi. Video & ses dönüştürmeleri için lütfen Ayarlar ekranından FFmpeg indir butonuna tıklayın veya ffmpeg.exe yolunu seçin.");
        }

        var outputFiles = new List<string>();
        // Turns input such as ".MP4" into "mp4" so it matches the switch keys in both helpers.
        string formatKey = targetFormat.ToLowerInvariant().TrimStart('.');

        for (int i = 0; i < inputFiles.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            string input = inputFiles[i];
            string baseName = Path.GetFileNameWithoutExtension(input);
            string outputExtension = GetExtensionForFormat(formatKey, input);
            string outputPath = SafePaths.GetUniquePath(transaction.StagingDirectory, baseName + outputExtension);

            // Argüman seçimi
            string args = BuildArguments(input, outputPath, formatKey, options);

            // Çalıştır
            var result = await ProcessRunner.RunAsync(ffmpegPath, args, null, null, token);
            // A non-zero exit stops the whole batch and puts stderr in the message. This method
            // does not remove outputs that were already written.
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException($"FFmpeg dönüştürme hatası ({result.ExitCode}): {result.StandardError}");
            }

            // A zero exit that left no output file is skipped without an error.
            if (File.Exists(outputPath))
            {
                outputFiles.Add(outputPath);
            }

            // Progress counts whole files: with 3 inputs it reports about 33.3, 66.7 and 100 as
            // each file finishes.
            progress?.Report((double)(i + 1) / inputFiles.Count * 100.0);
        }

        return outputFiles;
    }

    /// <summary>
    /// Most keys map to their own extension, except aac, which gives .m4a, and the two compress
    /// keys; any unknown key becomes its own extension.
    /// </summary>
    private static string GetExtensionForFormat(string formatKey, string inputFile)
    {
        return formatKey switch
        {
            "mp4" => ".mp4",
            "mkv" => ".mkv",
            "webm" => ".webm",
            "mp3" => ".mp3",
            "wav" => ".wav",
            "aac" => ".m4a",
            "flac" => ".flac",
            "ogg" => ".ogg",
            "gif" => ".gif",
            "compress_video" => ".mp4",
            "compress_audio" => ".mp3",
            _ => "." + formatKey
        };
    }

    /// <summary>
    /// Removes every double quote and any trailing backslashes, then wraps the result in quotes, so
    /// the value cannot end the argument early or escape the closing quote. For example, fast"
    /// becomes "fast" and 128k\ becomes "128k"; null gives "".
    /// </summary>
    private static string QuoteValue(object? value)
    {
        string text = value?.ToString() ?? string.Empty;
        return "\"" + text.Replace("\"", string.Empty).TrimEnd('\\') + "\"";
    }

    /// <summary>
    /// -y makes FFmpeg overwrite without asking, since no one can answer a prompt in this hidden
    /// process. For webm, -b:v 0 with -crf 30 puts VP9 in constant-quality mode. For gif, a palette
    /// is built from the 15 fps stream scaled to width 480 and applied in one filter graph, with -1
    /// keeping the aspect ratio. For unknown keys, FFmpeg picks codecs from the output extension.
    /// </summary>
    private static string BuildArguments(string input, string output, string formatKey, ConversionOptions options)
    {
        return formatKey switch
        {
            // MP4 Video
            "mp4" => $"-y -i \"{input}\" -c:v libx264 -preset {QuoteValue(options.VideoPreset)} -crf {QuoteValue(options.VideoCrf)} -c:a aac -b:a {QuoteValue(options.AudioBitrate)} \"{output}\"",

            // MKV Video
            "mkv" => $"-y -i \"{input}\" -c:v libx264 -preset {QuoteValue(options.VideoPreset)} -crf {QuoteValue(options.VideoCrf)} -c:a aac \"{output}\"",

            // WEBM
            "webm" => $"-y -i \"{input}\" -c:v libvpx-vp9 -b:v 0 -crf 30 -c:a libopus \"{output}\"",

            // MP3 ses
            "mp3" => $"-y -i \"{input}\" -vn -c:a libmp3lame -b:a {QuoteValue(options.AudioBitrate)} \"{output}\"",

            // WAV
            "wav" => $"-y -i \"{input}\" -vn -c:a pcm_s16le \"{output}\"",

            // AAC/M4A
            "aac" => $"-y -i \"{input}\" -vn -c:a aac -b:a {QuoteValue(options.AudioBitrate)} \"{output}\"",

            // FLAC
            "flac" => $"-y -i \"{input}\" -vn -c:a flac \"{output}\"",

            // OGG
            "ogg" => $"-y -i \"{input}\" -vn -c:a libvorbis -q:a 5 \"{output}\"",

            // GIF
            "gif" => $"-y -i \"{input}\" -vf \"fps=15,scale=480:-1:flags=lanczos,split[s0][s1];[s0]palettegen[p];[s1][p]paletteuse\" \"{output}\"",

            // Akıllı Video Sıkıştırma
            "compress_video" => $"-y -i \"{input}\" -c:v libx264 -crf 28 -preset fast -c:a aac -b:a 128k \"{output}\"",

            // Akıllı Ses Sıkıştırma
            "compress_audio" => $"-y -i \"{input}\" -vn -c:a libmp3lame -b:a 96k \"{output}\"",

            _ => $"-y -i \"{input}\" \"{output}\""
        };
    }
}
