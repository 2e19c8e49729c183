using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Donustur.Core.Catalog;
using Donustur.Core.Models;
using Donustur.Core.Transactions;
using Donustur.Core.Utils;

namespace Donustur.Engine.Documents;

/// <summary>
/// Pandoc (pandoc.exe) aracını komut satırı üzerinden bulma ve belge 
/// dönüştürmelerini çalıştırma motoru.
/// </summary>
public sealed class PandocEngine
{
    private string? _customPath;

    public PandocEngine(string? customPath = null)
    {
        _customPath = customPath;
    }

    /// <summary>
    /// This takes effect on the next resolve, since no resolved path is stored.
    /// </summary>
    public void SetCustomPath(string? customPath)
    {
        _customPath = customPath;
    }

    /// <summary>
    /// Pandoc çalıştırıcısının sistemdeki konumunu tespit eder:
    /// 1. Ayarlardan özel yol
    /// 2. Windows standart Uygulamalar dizini (Program Files)
    /// 3. Kullanıcı yerel uygulama dizini (AppData/Local/Microsoft/WinGet/Links ve Programs)
    /// 4. Winget paket dizini (bilinmeyen versiyon/GUID için dinamik olarak)
    /// 5. Genel süreç ve kullanıcı/makine PATH ortam değişkenleri
    /// </summary>
    public string? ResolvePandocPath()
    {
        // A custom path that is blank or points to no file is ignored without error, and the
        // normal search runs instead.
        if (!string.IsNullOrWhiteSpace(_customPath) && File.Exists(_customPath))
        {
            return _customPath;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        string[] standardPaths =
        {
            Path.Combine(programFiles, @"Pandoc\pandoc.exe"),
            Path.Combine(programFilesX86, @"Pandoc\pandoc.exe"),
            Path.Combine(localAppData, @"Pandoc\pandoc.exe"),
            Path.Combine(localAppData, @"Programs\Pandoc\pandoc.exe"),
            Path.Combine(localAppData, @"Microsoft\WinGet\Links\pandoc.exe")
        };

        foreach (var path in standardPaths)
        {
            if (File.Exists(path)) return path;
        }

        // Dinamik Winget Paket Dizinlerinde arama (adında "pandoc" geçen sürümlü dizinler)
        var wingetPackagesDir = Path.Combine(localAppData, @"Microsoft\WinGet\Packages");
        if (Directory.Exists(wingetPackagesDir))
        {
            // An error while enumerating abandons the whole WinGet scan, but the PATH search below
            // still runs.
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(wingetPackagesDir))
                {
                    var dirName = Path.GetFileName(dir);
                    // This is a case-insensitive substring match. The first matching directory
                    // that holds the exe wins, in whatever order the file system enumerates them.
                    if (dirName.Contains("pandoc", StringComparison.OrdinalIgnoreCase))
                    {
                        var exePath = Path.Combine(dir, "pandoc.exe");
                        if (File.Exists(exePath)) return exePath;

                        // The package root is checked before its bin subfolder.
                        var binExePath = Path.Combine(dir, "bin", "pandoc.exe");
                        if (File.Exists(binExePath)) return binExePath;
                    }
                }
            }
            catch { /* Dizin erişim hatalarını sessizce atla */ }
        }

        // PATH ortam değişkenlerinde arama (Process, User ve Machine değişkenlerini sırayla tarar)
        foreach (var target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
        {
            // Each PATH scope gets its own try, so a failure reading one scope does not skip the
            // rest. The process PATH usually repeats user and machine entries, and the first hit
            // wins.
            try
            {
                var pathVariable = Environment.GetEnvironmentVariable("PATH", target);
                if (pathVariable != null)
                {
                    foreach (var path in pathVariable.Split(Path.PathSeparator))
                    {
                        if (string.IsNullOrWhiteSpace(path)) continue;
                        var combined = Path.Combine(path.Trim(), "pandoc.exe");
                        if (File.Exists(combined)) return combined;
                    }
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Yerel sistemde kurulu olan LaTeX / PDF render motorlarını tarar (xelatex, pdflatex, lualatex, typst, weasyprint, wkhtmltopdf).
    /// Hiçbiri yoksa null döner ve Pandoc kendi varsayılan PDF motorunu kullanır.
    /// </summary>
    public string? ResolvePdfEngine()
    {
        // Array order is the preference order. The first engine found on any PATH wins, so xelatex
        // beats typst when both exist.
        string[] candidates = { "xelatex", "pdflatex", "lualatex", "typst", "weasyprint", "wkhtmltopdf" };
        foreach (var engine in candidates)
        {
            var path = FindExecutableInPath(engine + ".exe");
            if (path != null)
            {
                // Only the bare engine name is returned, not the found path, so Pandoc must find
                // the engine on PATH itself.
                return engine;
            }
        }

        return null;
    }

    private static string? FindExecutableInPath(string exeName)
    {
        foreach (var target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
        {
            try
            {
                var pathVariable = Environment.GetEnvironmentVariable("PATH", target);
                if (pathVariable != null)
                {
                    foreach (var path in pathVariable.Split(Path.PathSeparator))
                    {
                        if (string.IsNullOrWhiteSpace(path)) continue;
                        var combined = Path.Combine(path.Trim(), exeName);
                        if (File.Exists(combined)) return combined;
                    }
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Each read repeats the full file-system search, because nothing is cached.
    /// </summary>
    public bool IsAvailable => ResolvePandocPath() != null;

    /// <summary>
    /// Pandoc CLI motorunu kullanarak kaynak dosyayı hedef formata dönüştürür.
    /// </summary>
    public async Task<string?> ConvertAsync(
        string inputFile,
        string targetFormat,
        ExportTransaction transaction,
        CancellationToken token = default)
    {
        var pandocPath = ResolvePandocPath();
        if (pandocPath == null)
        {
            return null;
        }

        // The format key is lowercased and any leading dot removed, so ".PDF" becomes "pdf". That
        // key is both the Pandoc output extension and the pdf check.
        string formatKey = targetFormat.ToLowerInvariant().TrimStart('.');
        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(inputFile);
        string outPath = SafePaths.GetUniquePath(transaction.StagingDirectory, fileNameWithoutExt + "." + formatKey);

        // PDF üretimi için sistemde bulunan bir PDF render motoru varsa onu kullan.
        var pdfEngine = ResolvePdfEngine();
        string args;
        if (formatKey == "pdf")
        {
            string engineArg = pdfEngine != null ? $"--pdf-engine={pdfEngine}" : "";
            args = $"\"{inputFile}\" -o \"{outPath}\" {engineArg} -V mainfont=\"Arial\" -V geometry:margin=2.5cm".Trim();
        }
        else
        {
            args = $"\"{inputFile}\" -o \"{outPath}\"";
        }

        var result = await ProcessRunner.RunAsync(pandocPath, args, null, null, token);
        // Success needs both exit code 0 and the output file on disk.
        if (result.ExitCode == 0 && File.Exists(outPath))
        {
            return outPath;
        }

        // Belirtilen motorla PDF dönüşümü başarısız olduysa,
        // motor ve font belirtmeden Pandoc'un varsayılanlarıyla yeniden dene.
        if (formatKey == "pdf" && pdfEngine != null)
        {
            // The fallback reuses the same outPath and drops both --pdf-engine and mainfont, so
            // Pandoc picks its own default PDF engine and font. It runs only when a detected
            // engine was passed the first time.
            string fallbackArgs = $"\"{inputFile}\" -o \"{outPath}\" -V geometry:margin=2.5cm";
            var retryResult = await ProcessRunner.RunAsync(pandocPath, fallbackArgs, null, null, token);
            if (retryResult.ExitCode == 0 && File.Exists(outPath))
            {
                return outPath;
            }
        }

        return null;
    }
}
