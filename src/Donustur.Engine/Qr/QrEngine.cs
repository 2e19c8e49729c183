/*
 * Reads QR text from an image or PDF file and writes new QR codes as PNG files. Images are loaded
 * with ImageMagick. PDFs are opened with PdfPig, and each embedded image on every page is turned
 * into an ImageMagick image; both routes then pass that image to DecodeFromMagickImage. A missing
 * file, or a load or decode failure inside the guarded blocks, gives null instead of an exception.
 */
using System.IO;
using Donustur.Core.Catalog;
using Donustur.Core.Transactions;
using Donustur.Core.Utils;
using ImageMagick;
using UglyToad.PdfPig;
using ZXing;
using ZXing.QrCode;

namespace Donustur.Engine.Qr;

public sealed partial class QrEngine
{
    public string? ReadQrCode(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return null;

        if (FormatCatalog.IsPdf(filePath))
        {
            return ReadQrFromPdf(filePath);
        }

        try
        {
            using var image = new MagickImage(filePath);
            return DecodeFromMagickImage(image);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// PdfPig numbers pages from 1. Distinct non-blank results from all pages are kept in the order
    /// they were first seen and joined with a blank line between them. The result is null when
    /// nothing decodes or the PDF cannot be opened.
    /// </summary>
    private static string? ReadQrFromPdf(string pdfPath)
    {
        try
        {
            var decodedStrings = new List<string>();
            using var document = PdfDocument.Open(pdfPath);
            
            for (int p = 1; p <= document.NumberOfPages; p++)
            {
                var page = document.GetPage(p);
                foreach (var image in page.GetImages())
                {
                    try
                    {
                        MagickImage? magickImage = null;

                        // PDF içine gömülü resimleri çıkar ve zxing için piksel görüntüsüne dönüştür.
                        // statik analiz rule CA2000'e takılmaması için kendi MagickImage değişkenlerimiz using içinde kapatılıyor.
                        if (image.TryGetPng(out var pngBytes) && pngBytes != null && pngBytes.Length > 0)
                        {
                            magickImage = new MagickImage(pngBytes);
                        }
                        else
                        {
                            // This is the fallback when the image cannot be exported as PNG: the
                            // stored bytes go to ImageMagick as they are, and a format it cannot
                            // read throws and is skipped by the per-image catch.
                            var rawBytes = image.RawBytes.ToArray();
                            if (rawBytes.Length > 0)
                            {
                                magickImage = new MagickImage(rawBytes);
                            }
                        }

                        if (magickImage != null)
                        {
                            using (magickImage)
                            {
                                var decoded = DecodeFromMagickImage(magickImage);
                                if (!string.IsNullOrWhiteSpace(decoded))
                                {
                                    if (!decodedStrings.Contains(decoded))
                                    {
                                        decodedStrings.Add(decoded);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Okunamayan resmi atla
                    }
                }
            }

            return decodedStrings.Count > 0 ? string.Join(Environment.NewLine + Environment.NewLine, decodedStrings) : null;
        }
        catch
        {
            return null;
        }
    }

    public string GenerateQrCode(string text, ExportTransaction transaction, int size = 600)
    {
        // The name uses the first six hex characters of a new GUID, and the file goes in the
        // transaction's staging folder.
        string outputPath = SafePaths.GetUniquePath(transaction.StagingDirectory, "Karekod_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".png");

        // Width and Height are in pixels, Margin sets the quiet zone around the code, and UTF-8
        // allows non-ASCII text to be encoded.
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions
            {
                Width = size,
                Height = size,
                Margin = 4,
                CharacterSet = "UTF-8" // Türkçe karakter desteği
            }
        };

        // The pixel data is raw BGRA bytes with no header, so ImageMagick must be given the width,
        // height and format to read it.
        var pixelData = writer.Write(text);

        var readSettings = new MagickReadSettings
        {
            Width = (uint)pixelData.Width,
            Height = (uint)pixelData.Height,
            Format = MagickFormat.Bgra
        };

        using var qrImage = new MagickImage(pixelData.Pixels, readSettings);
        qrImage.Write(outputPath, MagickFormat.Png);

        return outputPath;
    }
}
