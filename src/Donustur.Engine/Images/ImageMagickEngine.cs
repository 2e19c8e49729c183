/*
 * Converts images in-process with Magick.NET, running each heavy step inside Task.Run.
 * ConvertImagesAsync chooses one of three routes from the target. pdf merges every input into one
 * PDF, gif with more than one input builds an animation, and any other target, including
 * compress_image, writes one output per input. That last route orients each image, then optionally
 * strips metadata and resizes it, then applies format-specific handling. MapFormat turns the
 * target key into a MagickFormat for that route, and all outputs go to the transaction's staging
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Donustur.Core.Models;
using Donustur.Core.Transactions;
using Donustur.Core.Utils;
using ImageMagick;

namespace Donustur.Engine.Images;

/// <summary>
/// Magick.NET kütüphanesi üzerinden görsel dönüştürmelerini 
/// ve animasyon/ICO/PDF birleştirmelerini in-process thread pool sayesinde yapar.
/// </summary>
public sealed class ImageMagickEngine
{
    /// <summary>
    /// A case-insensitive set of extensions without the dot; CanHandle strips a leading dot, so
    /// ".PNG" and "png" both match.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "webp", "avif", "bmp", "tiff", "tif", "gif", "ico", "svg", "heic", "heif"
    };

    public bool CanHandle(string extension) => SupportedImageExtensions.Contains(extension.TrimStart('.'));

    public async Task<IReadOnlyList<string>> ConvertImagesAsync(
        IReadOnlyList<string> inputFiles,
        string targetFormat,
        ExportTransaction transaction,
        ConversionOptions options,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        var outputPaths = new List<string>();
        string formatKey = targetFormat.ToLowerInvariant().TrimStart('.');

        // 1. PDF'e birleştirme
        if (formatKey == "pdf")
        {
            // A single input keeps its base name (photo.jpg becomes photo.pdf); several inputs
            // share a fixed merged name.
            string pdfName = inputFiles.Count == 1 ? Path.GetFileNameWithoutExtension(inputFiles[0]) + ".pdf" : "Birlestirilmis_Gorseller.pdf";
            string outPath = SafePaths.GetUniquePath(transaction.StagingDirectory, pdfName);

            await Task.Run(() =>
            {
                using var pdfCollection = new MagickImageCollection();
                for (int i = 0; i < inputFiles.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var img = new MagickImage(inputFiles[i]);
                    // AutoOrient applies the EXIF orientation, so rotated photos are upright in
                    // the output.
                    img.AutoOrient();
                    pdfCollection.Add(img);
                    progress?.Report((double)(i + 1) / inputFiles.Count * 100.0);
                }
                // Each image becomes one PDF page, in input order.
                pdfCollection.Write(outPath, MagickFormat.Pdf);
            }, token);

            outputPaths.Add(outPath);
            return outputPaths;
        }

        // 2. GIF Animasyon Birleştirmesi
        if (formatKey == "gif" && inputFiles.Count > 1)
        {
            // A gif target with a single input skips this block and uses the per-file route below,
            // so only two or more inputs produce an animation.
            string gifName = "Animasyon.gif";
            string outPath = SafePaths.GetUniquePath(transaction.StagingDirectory, gifName);

            await Task.Run(() =>
            {
                using var gifCollection = new MagickImageCollection();
                for (int i = 0; i < inputFiles.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var img = new MagickImage(inputFiles[i]);
                    img.AutoOrient();
                    // 40 ticks is 0.4 s per frame at ImageMagick's default of 100 ticks per
                    // second.
                    img.AnimationDelay = 40;
                    gifCollection.Add(img);
                    // Loading the frames covers 0 to 90 percent of progress; the remaining 100 is
                    // reported after Optimize and Write finish.
                    progress?.Report((double)(i + 1) / inputFiles.Count * 90.0);
                }
                // Optimize reduces frames to the regions that change between them, shrinking the
                // animated file.
                gifCollection.Optimize();
                gifCollection.Write(outPath, MagickFormat.Gif);
                progress?.Report(100.0);
            }, token);

            outputPaths.Add(outPath);
            return outputPaths;
        }

        // 3. Standard Görsel Dönüşümleri (Çoklu dosya desteği dahil)
        var magickFormat = MapFormat(formatKey);

        for (int i = 0; i < inputFiles.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            string inputPath = inputFiles[i];
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(inputPath);
            // compress_image keeps the source extension (a.png stays a.png); every other target
            // uses the target key as the extension.
            string extension = formatKey == "compress_image" ? Path.GetExtension(inputPath) : "." + formatKey;
            string outPath = SafePaths.GetUniquePath(transaction.StagingDirectory, fileNameWithoutExt + extension);

            await Task.Run(() =>
            {
                using var img = new MagickImage(inputPath);
                // Orientation must come before Strip, because Strip removes the EXIF data that
                // AutoOrient reads.
                img.AutoOrient();

                // Metadata temizleme
                if (options.StripMetadata)
                {
                    img.Strip();
                }

                // Boyutlandırma (Resize)
                if (options.ResizeWidth.HasValue || options.ResizeHeight.HasValue)
                {
                    // A missing side becomes 0, which Magick treats as "derive from the aspect
                    // ratio": width 800 with no height on a 1600x1200 image gives 800x600. When
                    // both sides are given, the image is fitted inside the box without distortion.
                    uint targetW = (uint)(options.ResizeWidth ?? 0);
                    uint targetH = (uint)(options.ResizeHeight ?? 0);
                    var geometry = new MagickGeometry(targetW, targetH)
                    {
                        IgnoreAspectRatio = false
                    };
                    img.Resize(geometry);
                }

                // Görsel Compress (Kalite ayarı)
                if (formatKey == "compress_image")
                {
                    // Quality is clamped to 10 to 95, so 100 becomes 95 and 5 becomes 10. Write
                    // with no format picks the format from the kept extension.
                    img.Quality = (uint)Math.Clamp(options.ImageQuality, 10, 95);
                    img.Strip(); // Boyut düşürme için ek ölçü
                    img.Write(outPath);
                }
                // ICO uyumluluğu (Windows 256x256 kesin uyumu)
                else if (magickFormat == MagickFormat.Ico)
                {
                    // The image is fitted inside 256x256, then padded on a transparent background
                    // to exactly 256x256; a 512x256 image becomes 256x128 with 64 transparent rows
                    // above and below.
                    img.Resize(new MagickGeometry(256, 256) { IgnoreAspectRatio = false });
                    img.BackgroundColor = MagickColors.Transparent;
                    img.Extent(256, 256, Gravity.Center); // 256x256 şeffaf kuşak merkeze oturtma
                    img.Write(outPath, MagickFormat.Ico);
                }
                else
                {
                    // JPEG için Alpha birleştirmesi
                    if (magickFormat is MagickFormat.Jpeg or MagickFormat.Jpg)
                    {
                        // JPEG has no alpha channel, so transparent areas are flattened onto
                        // white.
                        if (img.HasAlpha)
                        {
                            img.ColorAlpha(MagickColors.White);
                        }
                    }

                    // Kalite ayarı (gerektiğinde)
                    if (magickFormat is MagickFormat.Jpeg or MagickFormat.Jpg or MagickFormat.WebP or MagickFormat.Avif)
                    {
                        // Quality applies only to these lossy formats and is clamped to 10 to 100.
                        img.Quality = (uint)Math.Clamp(options.ImageQuality, 10, 100);
                    }

                    img.Write(outPath, magickFormat);
                }
            }, token);

            outputPaths.Add(outPath);
            progress?.Report((double)(i + 1) / inputFiles.Count * 100.0);
        }

        return outputPaths;
    }

    /// <summary>
    /// Maps target keys to MagickFormat; keys that are not listed, such as compress_image, give
    /// Unknown.
    /// </summary>
    private static MagickFormat MapFormat(string format)
    {
        return format.ToLowerInvariant() switch
        {
            "png" => MagickFormat.Png,
            "jpg" or "jpeg" => MagickFormat.Jpg,
            "webp" => MagickFormat.WebP,
            "avif" => MagickFormat.Avif,
            "bmp" => MagickFormat.Bmp,
            "tif" or "tiff" => MagickFormat.Tiff,
            "ico" => MagickFormat.Ico,
            "gif" => MagickFormat.Gif,
            "pdf" => MagickFormat.Pdf,
            _ => MagickFormat.Unknown // Haritada olmayan biçimi Magick dosya uzantısından seçer
        };
    }
}
