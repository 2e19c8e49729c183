/*
 * Converts document files into a requested format, trying external tools first and an in-process
 * path last. ConvertDocumentsAsync takes the inputs in order and, for each file, copies it if it
 * already has the target format. Otherwise it tries Pandoc first for Markdown, then LibreOffice's
 * soffice in headless mode, then Pandoc, and finally a native path that reads plain text and
 * writes TXT, DOCX, HTML or PDF. All outputs land in the transaction's staging directory. The
 * soffice location comes from ResolveSofficePath and the Pandoc one from the owned PandocEngine,
 * whose custom path the constructor and setters pass through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Donustur.Core.Catalog;
using Donustur.Core.Transactions;
using Donustur.Core.Utils;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Donustur.Engine.Documents;

/// <summary>
/// LibreOffice (soffice) CLI üzerinden Doküman dönüşümlerini (DOCX, ODT, XLSX, PPTX, RTF, SVG) gerçekleştirir.
/// </summary>
public sealed class OfficeDocumentEngine
{
    /// <summary>
    /// One PandocEngine per instance, exposed through Pandoc so callers query the same engine, with
    /// the same custom path, that conversions use.
    /// </summary>
    private readonly PandocEngine _pandocEngine = new();
    /// <summary>
    /// The custom soffice path is used only when it points to an existing file; otherwise the
    /// standard locations are searched.
    /// </summary>
    private string? _customPath;

    public OfficeDocumentEngine(string? customPath = null, string? customPandocPath = null)
    {
        _customPath = customPath;
        _pandocEngine.SetCustomPath(customPandocPath);
    }

    public void SetCustomPath(string? customPath)
    {
        _customPath = customPath;
    }

    public void SetCustomPandocPath(string? customPandocPath)
    {
        _pandocEngine.SetCustomPath(customPandocPath);
    }

    public PandocEngine Pandoc => _pandocEngine;

    /// <summary>
    /// Search order is the custom path, then two fixed install folders, then each PATH entry in
    /// order; the first existing soffice.exe wins, and null means none was found. The lookup
    /// touches the file system on every call, including every IsAvailable read.
    /// </summary>
    public string? ResolveSofficePath()
    {
        if (!string.IsNullOrWhiteSpace(_customPath) && File.Exists(_customPath))
        {
            return _customPath;
        }

        string[] standardPaths =
        {
            @"C:\Program Files\LibreOffice\program\soffice.exe",
            @"C:\Program Files (x86)\LibreOffice\program\soffice.exe"
        };

        foreach (var path in standardPaths)
        {
            if (File.Exists(path)) return path;
        }

        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (pathEnv != null)
        {
            foreach (var path in pathEnv.Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                var combined = Path.Combine(path.Trim(), "soffice.exe");
                if (File.Exists(combined)) return combined;
            }
        }

        return null;
    }

    public bool IsAvailable => ResolveSofficePath() != null;

    public async Task<IReadOnlyList<string>> ConvertDocumentsAsync(
        IReadOnlyList<string> inputFiles,
        string targetFormat,
        ExportTransaction transaction,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        var outputFiles = new List<string>();
        // The target is normalised once, so ".PDF" and "pdf" both become "pdf", matching the
        // lowercase keys compared below.
        string formatKey = targetFormat.ToLowerInvariant().TrimStart('.');
        // soffice is resolved once for the whole batch; a null here skips the LibreOffice step for
        // every file.
        string? sofficePath = ResolveSofficePath();

        for (int i = 0; i < inputFiles.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            string inputFile = inputFiles[i];
            string sourceExt = FormatCatalog.NormalizeExtension(inputFile);
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(inputFile);

            // ==========================================
            // 1. Aynı Format Kontrolü (Pass-through / Copy)
            // ==========================================
            if (string.Equals(sourceExt, formatKey, StringComparison.OrdinalIgnoreCase))
            {
                // Source already has the target extension: the file is copied unchanged to the
                // staging path SafePaths.GetUniquePath returns, and no tool is run.
                string outPath = SafePaths.GetUniquePath(transaction.StagingDirectory, fileNameWithoutExt + "." + formatKey);
                File.Copy(inputFile, outPath, overwrite: true);
                outputFiles.Add(outPath);
                // Progress is the share of finished files as a percentage; with 4 inputs, the
                // second file reports 50.
                progress?.Report((double)(i + 1) / inputFiles.Count * 100.0);
                continue;
            }

            // ==========================================
            // 2. Dönüştürme Motoru Önceliği (Engine Priority)
            // ==========================================
            string? finalOutputPath = null;

            // Markdown kaynakları için önce Pandoc motoruna öncelik veriyoruz
            bool isMarkdown = sourceExt == "md" || sourceExt == "markdown";
            // Markdown goes to Pandoc first. If that produces no file, the chain below continues,
            // and that chain includes another Pandoc run in step B.
            if (isMarkdown && _pandocEngine.IsAvailable)
            {
                finalOutputPath = await _pandocEngine.ConvertAsync(inputFile, formatKey, transaction, token);
            }

            // Geçerli bir çıktı var mı kontrolü
            if (finalOutputPath == null || !File.Exists(finalOutputPath))
            {
                // A. Doğrudan LibreOffice (soffice) Dönüştürmesi
                if (sofficePath != null)
                {
                    finalOutputPath = await TryConvertWithLibreOfficeAsync(sofficePath, inputFile, formatKey, transaction, token);
                }
            }

            if (finalOutputPath == null || !File.Exists(finalOutputPath))
            {
                // B. Pandoc fallback
                if (_pandocEngine.IsAvailable)
                {
                    finalOutputPath = await _pandocEngine.ConvertAsync(inputFile, formatKey, transaction, token);
                }
            }

            // Each step is judged by both a non-null path and an existing file, so a tool that
            // reports success without writing output still falls through to the next step.
            if (finalOutputPath == null || !File.Exists(finalOutputPath))
            {
                // C. Yerleşik .NET Dönüştürücü (Native ZIP/DocX/HTML/PDF renderer fallback)
                if (CanConvertNatively(sourceExt, formatKey))
                {
                    // Native conversion runs on the thread pool. The token can only stop the task
                    // before it starts, since ConvertNatively takes no token.
                    finalOutputPath = await Task.Run(() => ConvertNatively(inputFile, sourceExt, formatKey, transaction), token);
                }
                else
                {
                    // FileNotFoundException is thrown only when neither external tool is
                    // installed, which lets callers tell a missing tool apart from a conversion
                    // that ran and failed (InvalidOperationException).
                    if (sofficePath == null && !_pandocEngine.IsAvailable)
                    {
                        throw new FileNotFoundException(
                            $"'{sourceExt.ToUpperInvariant()} → {formatKey.ToUpperInvariant()}' dönüşümü için LibreOffice veya Pandoc gereklidir. " +
                            "Lütfen LibreOffice ya da Pandoc yükleyin veya Ayarlar ekranından soffice.exe / pandoc.exe yolunu belirtin.");
                    }
                    
                    throw new InvalidOperationException($"Belge dönüştürülemedi: {Path.GetFileName(inputFile)}");
                }
            }

            outputFiles.Add(finalOutputPath);
            progress?.Report((double)(i + 1) / inputFiles.Count * 100.0);
        }

        return outputFiles;
    }

    private static async Task<string?> TryConvertWithLibreOfficeAsync(string sofficePath, string inputFile, string formatKey, ExportTransaction transaction, CancellationToken token)
    {
        // Each run gets a fresh LibreOffice user profile, passed through -env:UserInstallation, so
        // every soffice process starts from its own profile directory. Output goes to a private
        // work folder inside staging, so the produced file can be found by listing that folder.
        string tempProfileDir = Path.Combine(Path.GetTempPath(), "Donustur", "lo_profile_" + Guid.NewGuid().ToString("N"));
        string tempOutDir = Path.Combine(transaction.StagingDirectory, "lo_work_" + Guid.NewGuid().ToString("N")[..6]);

        Directory.CreateDirectory(tempProfileDir);
        Directory.CreateDirectory(tempOutDir);

        try
        {
            // Profil dizini için geçerli bir file URI (RFC 8089) olan AbsoluteUri kullanıyoruz
            string profileUri = new Uri(tempProfileDir).AbsoluteUri;

            // Txt çıktısı alırken UTF-8 karakter kodlamasını garantiye almak için filtre seçimi
            string convertArg = formatKey == "txt" ? "txt:Text (encoded):UTF8" : formatKey;
            string args = $"-env:UserInstallation={profileUri} --headless --norestore --convert-to \"{convertArg}\" --outdir \"{tempOutDir}\" \"{inputFile}\"";

            // A non-zero exit code yields null, so the caller moves on to the next engine.
            var result = await ProcessRunner.RunAsync(sofficePath, args, null, null, token);
            if (result.ExitCode != 0)
            {
                return null;
            }

            // Only the first file in the work folder is taken. It is renamed to the input's base
            // name plus formatKey: report.odt to pdf becomes report.pdf, at whatever path
            // SafePaths.GetUniquePath returns.
            var outFiles = Directory.GetFiles(tempOutDir);
            if (outFiles.Length == 0)
            {
                return null; // Çıktı bulunamadı, fallback ile ilerle
            }

            string outName = Path.GetFileNameWithoutExtension(inputFile) + "." + formatKey;
            string staging = SafePaths.GetUniquePath(transaction.StagingDirectory, outName);

            // Oluşan geçici dosyayı transaction staging alanına taşı
            File.Move(outFiles[0], staging, overwrite: true);
            return staging;
        }
        catch when (!token.IsCancellationRequested)
        {
            // Any failure other than cancellation becomes null and falls through to the next
            // engine; when the token is cancelled, the exception propagates and stops the batch.
            return null;
        }
        finally
        {
            // Both temp folders are removed on every exit path, and deletion errors are swallowed
            // so cleanup cannot replace the result or the original exception.
            try { if (Directory.Exists(tempOutDir)) Directory.Delete(tempOutDir, recursive: true); } catch { }
            try { if (Directory.Exists(tempProfileDir)) Directory.Delete(tempProfileDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Native support is the grid of txt, md, html and docx sources against txt, html, docx and pdf
    /// targets; for example md to pdf passes, while odt to pdf does not.
    /// </summary>
    private static bool CanConvertNatively(string sourceExt, string targetFormat)
    {
        bool sourceSupported = sourceExt == "txt" || sourceExt == "md" || sourceExt == "html" || sourceExt == "docx";
        bool targetSupported = targetFormat == "txt" || targetFormat == "html" || targetFormat == "docx" || targetFormat == "pdf";
        return sourceSupported && targetSupported;
    }

    private static string ConvertNatively(string inputFile, string sourceExt, string targetFormat, ExportTransaction transaction)
    {
        // Every native route goes through plain text, so formatting, images and tables in the
        // source are not carried into the output.
        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(inputFile);
        string outName = fileNameWithoutExt + "." + targetFormat;
        string staging = SafePaths.GetUniquePath(transaction.StagingDirectory, outName);

        // 1. Kaynaktan sade metni al
        string plainText = ReadDocumentPlainText(inputFile, sourceExt);

        // 2. Hedef formata göre yaz
        switch (targetFormat)
        {
            case "txt":
                File.WriteAllText(staging, plainText, Encoding.UTF8);
                break;

            case "docx":
                // The whole text is passed as a single page, so the resulting DOCX has no page
                // breaks.
                DocxHelper.CreateDocxFromPages(staging, new[] { plainText });
                break;

            case "html":
                string htmlContent = BuildHtmlFromText(fileNameWithoutExt, plainText);
                File.WriteAllText(staging, htmlContent, Encoding.UTF8);
                break;

            case "pdf":
                RenderTextToPdf(plainText, staging);
                break;

            default:
                throw new NotSupportedException($"Desteklenmeyen hedef belge formatı: {targetFormat}");
        }

        return staging;
    }

    private static string ReadDocumentPlainText(string inputFile, string sourceExt)
    {
        // DOCX is unzipped and flattened to text; txt and md are read as-is in UTF-8, so Markdown
        // syntax stays in the output text.
        if (sourceExt == "docx")
        {
            return DocxHelper.ExtractTextFromDocx(inputFile);
        }

        var content = File.ReadAllText(inputFile, Encoding.UTF8);
        // Three regex passes: drop script and style blocks with their content, turn opening block
        // tags into newlines, then strip every remaining tag; after that, entities are decoded and
        // the result trimmed. For "<p>a &amp; b</p><script>x()</script>" the passes give "<p>a
        // &amp; b</p>", then "\na &amp; b</p>", then "\na &amp; b", and finally "a & b".
        if (sourceExt == "html")
        {
            // Basit HTML Tag Temizleyici
            string stripped = Regex.Replace(content, "<(script|style)[^>]*?>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            stripped = Regex.Replace(stripped, "<(br|p|div|li|tr|h[1-6])[^>]*?>", "\n", RegexOptions.IgnoreCase);
            stripped = Regex.Replace(stripped, "<[^>]+>", "");
            return WebUtility.HtmlDecode(stripped).Trim();
        }

        return content;
    }

    /// <summary>
    /// Builds a standalone UTF-8 page with the title HTML-encoded and each text line in its own
    /// encoded paragraph; pre-wrap keeps runs of spaces and tabs visible.
    /// </summary>
    private static string BuildHtmlFromText(string title, string text)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"tr\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"UTF-8\">");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"  <title>{WebUtility.HtmlEncode(title)}</title>");
        sb.AppendLine("  <style>body{font-family:'Segoe UI',system-ui,sans-serif;line-height:1.6;max-width:800px;margin:40px auto;padding:0 20px;color:#1f2937;background:#ffffff;}p{margin:0 0 12px 0;white-space:pre-wrap;}code{background:#f3f4f6;padding:2px 6px;border-radius:4px;font-family:monospace;}</style>");
        // MathJax is set up for $...$ and \(...\) inline math. The doubled backslashes in the C#
        // literal become \\( in the script, which JavaScript reads as \(.
        sb.AppendLine("  <script>window.MathJax = { tex: { inlineMath: [['$', '$'], ['\\\\(', '\\\\)']] } };</script>");
        sb.AppendLine("  <script id=\"MathJax-script\" async src=\"https://cdn.jsdelivr.net/npm/mathjax@3/es5/tex-mml-chtml.js\"></script>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (var line in lines)
        {
            sb.AppendLine($"  <p>{WebUtility.HtmlEncode(line)}</p>");
        }

        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        return sb.ToString();
    }

    /// <summary>
    /// Draws text in Arial 11. Lines are hard-wrapped at 90 characters with no word breaking, so a
    /// 200-character line becomes rows of 90, 90 and 20; empty lines are kept as blank rows.
    /// </summary>
    private static void RenderTextToPdf(string text, string outputPath)
    {
        using var document = new PdfDocument();
        var font = new XFont("Arial", 11);
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // Uzun satırları sayfa sınırı içinde sarar
        var wrapped = new List<string>();
        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line)) { wrapped.Add(string.Empty); continue; }
            var rest = line;
            while (rest.Length > 0)
            {
                int take = Math.Min(90, rest.Length);
                wrapped.Add(rest[..take]);
                rest = rest[take..];
            }
        }

        if (wrapped.Count == 0) wrapped.Add(string.Empty);

        // Each page gets its own XGraphics, disposed at the end of that loop iteration. Rows start
        // at y=45 with a 16-point pitch and continue while y+16 stays above a 45-point bottom
        // margin, with the baseline drawn 11 points below y; an 842-point-tall page therefore
        // holds 47 rows.
        int index = 0;
        while (index < wrapped.Count)
        {
            PdfPage page = document.AddPage();
            using var gfx = XGraphics.FromPdfPage(page);
            double y = 45;
            double bottom = page.Height.Point - 45;
            while (index < wrapped.Count && y + 16 <= bottom)
            {
                string lineText = wrapped[index++];
                if (!string.IsNullOrEmpty(lineText))
                {
                    gfx.DrawString(lineText, font, XBrushes.Black, new XPoint(45, y + 11));
                }
                y += 16;
            }
        }

        document.Save(outputPath);
    }
}
