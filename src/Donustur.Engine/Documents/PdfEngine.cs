/*
 * Performs five PDF operations: merging PDFs and images, splitting into single pages, extracting
 * text, converting to DOCX, and extracting images. Each operation runs its synchronous library
 * work inside Task.Run and writes its outputs into the transaction's staging directory, under
 * names from SafePaths.GetUniquePath. PdfSharpCore copies pages for merge and split, PdfPig reads
 * text and images, and ImageMagick turns images into PDF pages or encodes extracted and rendered
 * images. ExtractPageTextFormatted is shared by the text, DOCX and image paths, and
 * RenderTextPageToImage provides a text image for pages with no usable image. Progress is reported
 * as a percentage, and cancellation is checked at the start of each file or page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Donustur.Core.Catalog;
using Donustur.Core.Transactions;
using Donustur.Core.Utils;
using ImageMagick;
using ImageMagick.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Donustur.Engine.Documents;

/// <summary>
/// PDF - clean, purpose-built PDF operations:
///   • Merge multiple PDFs (and images) into one
///   • Split a PDF into individual pages (one PDF per page)
///   • Extract text to a .txt file
///   • Convert PDF text to a Word .docx
///   • Extract embedded images to PNG or JPG files
/// </summary>
public sealed class PdfEngine
{
    // ─────────────────────────────────────────────────────────────
    //  1. MERGE
    // ─────────────────────────────────────────────────────────────
    public async Task<string> MergePdfsAsync(
        IReadOnlyList<string> inputFiles,
        ExportTransaction transaction,
        string? outputName = null,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        // A null or blank name falls back to the default, and ".pdf" is appended when missing. For
        // example, "Rapor" becomes "Rapor.pdf", while "a.PDF" is kept as is.
        string finalName = string.IsNullOrWhiteSpace(outputName)
            ? "Birlestirilmis_Belge.pdf"
            : outputName!;
        if (!finalName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            finalName += ".pdf";

        // The path is chosen before any work starts, but the file is only written by the Save at
        // the end.
        string outputPath = SafePaths.GetUniquePath(transaction.StagingDirectory, finalName);

        await Task.Run(() =>
        {
            using var merged = new PdfSharpCore.Pdf.PdfDocument();

            for (int i = 0; i < inputFiles.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                string file = inputFiles[i];

                // Inputs that are neither a PDF nor an image are skipped without error but still
                // advance the progress count.
                if (FormatCatalog.IsPdf(file))
                {
                    // Opening in Import mode is what PdfSharpCore requires so that pages can be
                    // added to another document.
                    using var input = PdfReader.Open(file, PdfDocumentOpenMode.Import);
                    for (int p = 0; p < input.PageCount; p++)
                        merged.AddPage(input.Pages[p]);
                }
                else if (FormatCatalog.IsImage(file))
                {
                    // Convert image → temp PDF → import pages
                    string tmpPdf = Path.Combine(Path.GetTempPath(), $"donustur_img_{Guid.NewGuid():N}.pdf");
                    // The GUID keeps temp names from colliding between merges. The finally block
                    // deletes the temp file even when conversion or import throws, and ignores any
                    // delete error.
                    try
                    {
                        // Image-to-PDF conversion via ImageMagick
                        using (var magickImg = new ImageMagick.MagickImage(file))
                        {
                            // Applies the image's orientation metadata so photos are placed
                            // upright on the page.
                            magickImg.AutoOrient();
                            magickImg.Write(tmpPdf, ImageMagick.MagickFormat.Pdf);
                        }

                        // This is opened only after the MagickImage block has been disposed, so
                        // the write has finished.
                        using var imgPdf = PdfReader.Open(tmpPdf, PdfDocumentOpenMode.Import);
                        for (int p = 0; p < imgPdf.PageCount; p++)
                            merged.AddPage(imgPdf.Pages[p]);
                    }
                    finally
                    {
                        if (File.Exists(tmpPdf)) try { File.Delete(tmpPdf); } catch { }
                    }
                }

                // Progress advances per input file. With 4 inputs it reports 25, 50, 75 and 100.
                progress?.Report((double)(i + 1) / inputFiles.Count * 100);
            }

            // When every input was skipped or had no pages, this throws instead of saving an empty
            // document.
            if (merged.PageCount == 0)
                throw new InvalidOperationException("Birleştirilecek geçerli bir PDF veya görsel sayfası bulunamadı.");

            merged.Save(outputPath);
        }, token);

        return outputPath;
    }

    // ─────────────────────────────────────────────────────────────
    //  2. SPLIT - each page as a separate PDF
    // ─────────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<string>> SplitPdfAsync(
        string inputPdf,
        ExportTransaction transaction,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        // Filled inside Task.Run and returned only after that work completes. A PDF with zero
        // pages yields an empty list.
        var outputPaths = new List<string>();
        string baseName = Path.GetFileNameWithoutExtension(inputPdf);

        await Task.Run(() =>
        {
            using var input = PdfReader.Open(inputPdf, PdfDocumentOpenMode.Import);
            int total = input.PageCount;

            for (int p = 0; p < total; p++)
            {
                token.ThrowIfCancellationRequested();

                using var single = new PdfSharpCore.Pdf.PdfDocument();
                single.AddPage(input.Pages[p]);

                // D2 pads the page number to two digits. Page 3 of "Rapor" becomes
                // "Rapor_Sayfa_03.pdf", and page 120 becomes "Rapor_Sayfa_120.pdf".
                string pageName = $"{baseName}_Sayfa_{(p + 1):D2}.pdf";
                string pagePath = SafePaths.GetUniquePath(transaction.StagingDirectory, pageName);
                single.Save(pagePath);
                outputPaths.Add(pagePath);

                progress?.Report((double)(p + 1) / total * 100);
            }
        }, token);

        return outputPaths;
    }

    // ─────────────────────────────────────────────────────────────
    //  3. EXTRACT TEXT → .txt
    // ─────────────────────────────────────────────────────────────
    public async Task<string> ExtractTextAsync(
        string inputPdf,
        ExportTransaction transaction,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        string txtName = Path.GetFileNameWithoutExtension(inputPdf) + ".txt";
        string outPath = SafePaths.GetUniquePath(transaction.StagingDirectory, txtName);

        await Task.Run(() =>
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(inputPdf);
            var sb = new StringBuilder();
            int total = doc.NumberOfPages;

            // PdfPig numbers its pages from 1, so the loop runs from 1 to total inclusive.
            for (int p = 1; p <= total; p++)
            {
                token.ThrowIfCancellationRequested();
                string formattedText = ExtractPageTextFormatted(doc.GetPage(p));
                // Each page's text is preceded by a header line and followed by a blank line, so
                // page boundaries stay visible in the .txt file.
                sb.AppendLine($"--- Sayfa {p} ---");
                sb.AppendLine(formattedText);
                sb.AppendLine();

                // With zero pages the loop never runs, so no division by zero occurs and an empty
                // file is written.
                progress?.Report((double)p / total * 100);
            }

            // All text is buffered in memory and written in one call. Encoding.UTF8 also writes a
            // byte order mark.
            File.WriteAllText(outPath, sb.ToString(), Encoding.UTF8);
        }, token);

        return outPath;
    }

    // ─────────────────────────────────────────────────────────────
    //  4. PDF → DOCX
    // ─────────────────────────────────────────────────────────────
    public async Task<string> ConvertToDocxAsync(
        string inputPdf,
        ExportTransaction transaction,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        string docxName = Path.GetFileNameWithoutExtension(inputPdf) + ".docx";
        string outPath = SafePaths.GetUniquePath(transaction.StagingDirectory, docxName);

        await Task.Run(() =>
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(inputPdf);
            int total = doc.NumberOfPages;
            var pages = new List<string>(total);

            for (int p = 1; p <= total; p++)
            {
                token.ThrowIfCancellationRequested();
                var page = doc.GetPage(p);
                pages.Add(ExtractPageTextFormatted(page));
                // Reading counts as 90 percent of the work. Page 5 of 10 reports 45, and 100 is
                // reported only once the DOCX has been written.
                progress?.Report((double)p / total * 90); // 90% for reading
            }

            // Receives one string per page, in page order.
            DocxHelper.CreateDocxFromPages(outPath, pages);
            progress?.Report(100);
        }, token);

        return outPath;
    }

    // ─────────────────────────────────────────────────────────────
    //  5. EXTRACT IMAGES → PNG / JPG files
    // ─────────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<string>> ExtractImagesAsync(
        string inputPdf,
        ExportTransaction transaction,
        IProgress<double>? progress = null,
        CancellationToken token = default,
        string targetFormat = "png")
    {
        var outputs = new List<string>();
        string baseName = Path.GetFileNameWithoutExtension(inputPdf);

        // "pdf_to_jpg" is treated like "jpg" and "jpeg". Any other value, including unknown ones,
        // produces PNG.
        bool isJpg = targetFormat.Equals("jpg", StringComparison.OrdinalIgnoreCase) || 
                     targetFormat.Equals("jpeg", StringComparison.OrdinalIgnoreCase) || 
                     targetFormat.Equals("pdf_to_jpg", StringComparison.OrdinalIgnoreCase);

        string ext = isJpg ? ".jpg" : ".png";
        var magickFormat = isJpg ? MagickFormat.Jpeg : MagickFormat.Png;

        await Task.Run(() =>
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(inputPdf);
            int totalPages = doc.NumberOfPages;
            // Numbers images across the whole document rather than per page. If page 1 has three
            // images, the first image on page 2 is named Gorsel04.
            int globalCount = 1;

            for (int p = 1; p <= totalPages; p++)
            {
                token.ThrowIfCancellationRequested();
                var page = doc.GetPage(p);

                var pdfImages = page.GetImages().ToList();
                // Counts only images actually written from this page, and decides whether the text
                // fallback below runs.
                int pageImages = 0;

                foreach (var pdfImg in pdfImages)
                {
                    try
                    {
                        MagickImage? img = null;

                        // PdfPig's PNG conversion is preferred. Otherwise the raw stream bytes go
                        // to ImageMagick, which must be able to decode them. An image where both
                        // are empty is skipped and does not count for this page.
                        if (pdfImg.TryGetPng(out byte[]? pngBytes) && pngBytes != null && pngBytes.Length > 0)
                        {
                            img = new MagickImage(pngBytes);
                        }
                        else
                        {
                            byte[] rawBytes = pdfImg.RawBytes.ToArray();
                            if (rawBytes.Length > 0)
                            {
                                img = new MagickImage(rawBytes);
                            }
                        }

                        if (img != null)
                        {
                            using (img)
                            {
                                if (isJpg)
                                {
                                    // Flatten alpha channel transparency to white for full compatibility
                                    if (img.HasAlpha)
                                    {
                                        // JPEG has no alpha channel, so transparent areas are
                                        // filled with white before encoding.
                                        img.ColorAlpha(MagickColors.White);
                                    }
                                    img.Quality = 90;
                                }

                                // For example, "Rapor" page 2 with the fifth image overall gives
                                // "Rapor_Sayfa02_Gorsel05.png".
                                string imgName = $"{baseName}_Sayfa{p:D2}_Gorsel{globalCount:D2}{ext}";
                                string imgPath = SafePaths.GetUniquePath(transaction.StagingDirectory, imgName);
                                img.Write(imgPath, magickFormat);
                                outputs.Add(imgPath);

                                globalCount++;
                                pageImages++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // One unreadable image aborts the whole extraction. Files already written
                        // to staging stay there.
                        throw new InvalidOperationException($"Sayfa {p} içindeki bir görsel okunamadı: {ex.Message}", ex);
                    }
                }

                // No images on this page? render a text image instead!
                if (pageImages == 0)
                {
                    // A page with no written image becomes one rendered text image. Its name uses
                    // "_Sayfa_NN" with no image number, so it differs from extracted-image names.
                    string pageText = ExtractPageTextFormatted(page);
                    string imgName = $"{baseName}_Sayfa_{p:D2}{ext}";
                    string imgPath = SafePaths.GetUniquePath(transaction.StagingDirectory, imgName);
                    RenderTextPageToImage(pageText, p, totalPages, imgPath, magickFormat);
                    outputs.Add(imgPath);
                }

                progress?.Report((double)p / totalPages * 100);
            }
        }, token);

        return outputs;
    }

    /// <summary>
    /// Extracts page text with structural character and word spacing restoration.
    /// </summary>
    private static string ExtractPageTextFormatted(UglyToad.PdfPig.Content.Page page)
    {
        // 1. Try the advanced PdfPig Spatial Content Order Text Extractor
        try
        {
            // The content-order extractor is tried first. An exception or a whitespace-only result
            // falls back to page.Text, and then to an empty string.
            string text = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page);
            if (!string.IsNullOrWhiteSpace(text))
                return text;
        }
        catch { }

        // 2. Safe fallback to standard extraction
        return page.Text ?? string.Empty;
    }

    /// <summary>
    /// Renders a text page into a clean, high-resolution image using MagickImage.NET.
    /// </summary>
    private static void RenderTextPageToImage(string pageText, int pageNumber, int totalPages, string outputPath, MagickFormat format)
    {
        // Fixed canvas size. Text rows stop at y 1660, which leaves room for the footer drawn at y
        // 1710.
        using var canvas = new MagickImage(MagickColors.White, 1240, 1754); // ~A4 portrait at 150 DPI

        var drawables = new Drawables()
            .Font("Arial")
            .FontPointSize(18)
            .FillColor(MagickColors.Black);

        // CRLF and lone CR are normalized to LF so the split handles every line ending.
        var lines = (pageText ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        double y = 80;
        // Wrapping is hard, at 95 characters, with no regard for word boundaries. A 200-character
        // line becomes rows of 95, 95 and 10.
        const int maxLineWidth = 95;

        foreach (var rawLine in lines)
        {
            // Text that would go below the limit is dropped without notice, so long pages are
            // truncated.
            if (y > 1660) break;

            if (string.IsNullOrWhiteSpace(rawLine))
            {
                // Blank lines advance 24 pixels, while text rows advance 26.
                y += 24;
                continue;
            }

            string remaining = rawLine;
            while (remaining.Length > 0 && y <= 1660)
            {
                string segment = remaining.Length > maxLineWidth ? remaining[..maxLineWidth] : remaining;
                remaining = remaining.Length > maxLineWidth ? remaining[maxLineWidth..] : string.Empty;
                drawables.Text(70, y, segment);
                y += 26;
            }
        }

        // The footer uses a smaller gray font. It is appended to the same Drawables chain, so the
        // new settings apply only to this text.
        drawables.FontPointSize(14)
                 .FillColor(new MagickColor("#6B7280"))
                 .Text(560, 1710, $"Sayfa {pageNumber} / {totalPages}");

        // Everything accumulated, both body rows and footer, is drawn in this single call.
        canvas.Draw(drawables);
        if (format == MagickFormat.Jpeg)
        {
            // Quality is set only for JPEG output; PNG is written with its defaults.
            canvas.Quality = 90;
        }
        canvas.Write(outputPath, format);
    }
}
