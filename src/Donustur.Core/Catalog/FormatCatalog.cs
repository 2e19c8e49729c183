/*
 * Classifies selected paths by extension and builds the menu of conversion actions offered for a
 * selection. NormalizeExtension reduces a path to one lowercase extension key, folding aliases
 * such as jpeg or tif onto a single spelling, or returns "folder" for an existing directory. The
 * Is* predicates test that key against fixed extension sets. GetChoicesForFiles runs those
 * predicates over the whole selection and returns the first menu that applies: empty input, then
 * folders, then uniform file types, then generic archive actions. The only shared state is the
 * read-only sets, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Donustur.Core.Models;

namespace Donustur.Core.Catalog;

public static class FormatCatalog
{
    /// <summary>
    /// Sets compare case-insensitively, though lookups already receive lowercased keys. The five
    /// sets share no extension, so a path falls in at most one category; an extension added to two
    /// sets would let the earlier check in GetChoicesForFiles win.
    /// </summary>
    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "webp", "avif", "bmp", "tiff", "tif", "gif", "ico", "svg", "heic", "heif"
    };

    private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mkv", "avi", "mov", "webm", "flv", "wmv", "m4v"
    };

    private static readonly HashSet<string> AudioExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp3", "wav", "aac", "m4a", "flac", "ogg", "opus", "wma"
    };

    private static readonly HashSet<string> DocumentExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "docx", "doc", "pptx", "ppt", "xlsx", "xls", "odt", "rtf", "txt", "md", "html", "htm", "epub"
    };

    private static readonly HashSet<string> ArchiveExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "zip", "7z", "tar", "gz", "tgz", "rar"
    };

    public static string NormalizeExtension(string path)
    {
        // Null, empty or whitespace-only input yields an empty key, which no set contains, so
        // every Is* predicate returns false for it.
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }
        // Checked before the extension, so a directory named like "photos.png" is reported as a
        // folder rather than an image; this queries the file system on every call.
        if (Directory.Exists(path))
        {
            return "folder";
        }
        // Path.GetExtension keeps only the last segment, so "backup.tar.gz" gives "gz", and a name
        // without an extension gives an empty key.
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // Aliases collapse to one key so callers compare against a single spelling; for example
        // "Photo.JPE" becomes "jpe" and then "jpg". Unmapped extensions pass through unchanged.
        return ext switch
        {
            "jpeg" or "jpe" => "jpg",
            "heif" => "heic",
            "markdown" => "md",
            "tgz" => "gz",
            "htm" => "html",
            "tif" => "tiff",
            _ => ext
        };
    }

    /// <summary>
    /// Blank input returns false without touching the file system.
    /// </summary>
    public static bool IsDirectory(string path) => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

    /// <summary>
    /// Each predicate excludes directories explicitly, then matches the normalized key; a directory
    /// would normalize to "folder" and miss every set anyway.
    /// </summary>
    public static bool IsImage(string path) => !IsDirectory(path) && ImageExts.Contains(NormalizeExtension(path));
    public static bool IsVideo(string path) => !IsDirectory(path) && VideoExts.Contains(NormalizeExtension(path));
    public static bool IsAudio(string path) => !IsDirectory(path) && AudioExts.Contains(NormalizeExtension(path));
    public static bool IsDocument(string path) => !IsDirectory(path) && DocumentExts.Contains(NormalizeExtension(path));
    /// <summary>
    /// PDF has no set of its own and is not in DocumentExts, so PDFs get their own branch in
    /// GetChoicesForFiles.
    /// </summary>
    public static bool IsPdf(string path) => !IsDirectory(path) && NormalizeExtension(path) == "pdf";
    public static bool IsArchive(string path) => !IsDirectory(path) && ArchiveExts.Contains(NormalizeExtension(path));

    /// <summary>
    /// The list must not be null, since Count is read directly. Branches are tried in a fixed
    /// order, and each return builds a new list.
    /// </summary>
    public static IReadOnlyList<ToolChoice> GetChoicesForFiles(IReadOnlyList<string> filePaths)
    {
        // An empty selection gets the short default menu instead of the mixed-file fallback.
        if (filePaths.Count == 0)
        {
            return GetDefaultChoices();
        }

        // One existing directory anywhere in the selection outranks every file-type branch, even
        // when all other paths are images.
        var hasFolder = filePaths.Any(IsDirectory);
        if (hasFolder)
        {
            return new List<ToolChoice>
            {
                new("zip", "ZIP Arşivi Oluştur", "Arşiv", "Archive", "Seçili klasör ve dosyaları ZIP arşivine sıkıştır"),
                new("7z", "7Z Arşivi Oluştur", "Arşiv", "Archive", "Ultra sıkıştırma ile 7Z arşivi oluştur"),
                new("tar_gz", "TAR.GZ Yap", "Arşiv", "Archive", "Linux uyumlu .tar.gz paketi oluştur"),
                new("copy_folder", "Yeni Klasöre Topla", "Dosya", "Folder", "İçeriği yeni bir klasörde organize et")
            };
        }

        // All six flags are computed up front; because the sets are disjoint, at most one is true
        // for a non-empty selection, and a single extensionless file makes all of them false.
        var allImages = filePaths.All(IsImage);
        var allVideos = filePaths.All(IsVideo);
        var allAudio = filePaths.All(IsAudio);
        var allPdfs = filePaths.All(IsPdf);
        var allDocs = filePaths.All(IsDocument);
        var allArchives = filePaths.All(IsArchive);

        if (allImages)
        {
            var images = new List<ToolChoice>
            {
                new("png", "PNG", "Görsel", "Image", "Kayıpsız PNG formatına dönüştür"),
                new("jpg", "JPG", "Görsel", "Image", "Yüksek uyumlu JPG formatına dönüştür"),
                new("webp", "WebP", "Görsel", "Web", "Modern, hafif WebP formatına dönüştür"),
                new("avif", "AVIF", "Görsel", "Sparkle", "Yeni nesil ultra sıkıştırılmış AVIF"),
                new("pdf", "PDF", "Belge", "Pdf", "Görsellerden PDF belgesi oluştur"),
                new("ico", "ICO (İkon)", "Görsel", "Icon", "Windows simgesi (.ico) oluştur")
            };
            // One image gets 8 choices (adding QR reading and single compression); two or more get
            // 9 (adding GIF, ZIP and batch compression).
            if (filePaths.Count == 1)
            {
                images.Add(new ToolChoice("qr_read", "QR Oku", "Araç", "QrCode", "Görseldeki QR kodu tara ve çöz"));
                images.Add(new ToolChoice("compress_image", "Sıkıştır", "Optimizasyon", "Compress", "Kalite kaybı olmadan boyutu küçült"));
            }
            else
            {
                images.Add(new ToolChoice("gif", "Animasyonlu GIF", "Görsel", "Sparkle", "Görsellerden hareketli GIF oluştur"));
                images.Add(new ToolChoice("zip", "ZIP Arşivi", "Arşiv", "Archive", "Tüm görselleri tek ZIP dosyası yap"));
                images.Add(new ToolChoice("compress_image", "Hepsini Sıkıştır", "Optimizasyon", "Compress", "Tüm görselleri optimize et"));
            }
            return images;
        }

        if (allPdfs)
        {
            var pdfs = new List<ToolChoice>
            {
                new("pdf_to_images", "Sayfaları PNG Yap", "Görsel", "Image", "PDF sayfalarını yüksek çözünürlüklü PNG'ye aktar"),
                new("pdf_to_jpg", "Sayfaları JPG Yap", "Görsel", "Image", "PDF sayfalarını JPG resimleri olarak kaydet"),
                new("pdf_to_txt", "Metin Çıkar (TXT)", "Belge", "Text", "PDF içindeki tüm metinleri TXT olarak kaydet"),
                new("pdf_to_docx", "DOCX Yap", "Belge", "Document", "Word belgesine (.docx) dönüştür"),
                new("qr_read", "QR Oku", "Araç", "QrCode", "PDF sayfalarındaki QR kodları tara")
            };
            // Merging needs several inputs and splitting needs one: two PDFs yield 7 choices with
            // pdf_merge first, one PDF yields 7 with pdf_split just before the trailing ZIP.
            if (filePaths.Count > 1)
            {
                pdfs.Insert(0, new ToolChoice("pdf_merge", "PDF'leri Birleştir", "Belge", "PdfMerge", "Tüm PDF'leri tek bir dosyada birleştir"));
            }
            else
            {
                pdfs.Add(new ToolChoice("pdf_split", "Sayfaları Ayır", "Belge", "Split", "Her sayfayı ayrı bir PDF yap"));
            }
            // ZIP is appended after the count-dependent entry, so it stays last in both cases.
            pdfs.Add(new ToolChoice("zip", "ZIP Arşivi", "Arşiv", "Archive", "PDF'leri ZIP olarak arşivle"));
            return pdfs;
        }

        if (allDocs)
        {
            return new List<ToolChoice>
            {
                new("pdf", "PDF Yap", "Belge", "Pdf", "Ofis belgesini PDF formatına dönüştür"),
                new("docx", "DOCX Yap", "Belge", "Document", "Modern Word belgesine çevir"),
                new("txt", "Düz Metin (TXT)", "Belge", "Text", "Yalnızca metin içeriğini kaydet"),
                new("html", "HTML Web Sayfası", "Belge", "Web", "Web formatında HTML çıktısı al"),
                new("zip", "ZIP Paketle", "Arşiv", "Archive", "Belgeleri sıkıştırılmış ZIP yap")
            };
        }

        if (allVideos)
        {
            return new List<ToolChoice>
            {
                new("mp4", "MP4 Yap", "Video", "Video", "Evrensel MP4 (H.264 / AAC) dönüştür"),
                new("mp3", "Sesi MP3 Yap", "Ses", "Audio", "Videodan sesi ayırıp MP3 olarak kaydet"),
                new("gif", "Animasyonlu GIF", "Görsel", "Sparkle", "Videoyu hafif ve canlı GIF yap"),
                new("webm", "WebM Yap", "Video", "Web", "Web uyumlu VP9/WebM formatına dönüştür"),
                new("mkv", "MKV Yap", "Video", "Video", "Yüksek kaliteli MKV konteyneri"),
                new("compress_video", "Video Sıkıştır", "Optimizasyon", "Compress", "Kaliteyi koruyarak dosya boyutunu düşür")
            };
        }

        if (allAudio)
        {
            return new List<ToolChoice>
            {
                new("mp3", "MP3 Yap", "Ses", "Audio", "Yüksek uyumlu 192kbps MP3"),
                new("wav", "WAV Yap", "Ses", "Audio", "Kayıpsız stüdyo WAV formatı"),
                new("aac", "AAC / M4A", "Ses", "Audio", "Modern yüksek kaliteli AAC"),
                new("flac", "FLAC Yap", "Ses", "Audio", "Kayıpsız FLAC sıkıştırması"),
                new("ogg", "OGG Vorbis", "Ses", "Audio", "Açık kaynak OGG formatı"),
                new("compress_audio", "Sesi Sıkıştır", "Optimizasyon", "Compress", "Ses boyutunu küçült")
            };
        }

        if (allArchives)
        {
            return new List<ToolChoice>
            {
                new("extract_folder", "Klasöre Çıkar", "Arşiv", "Unpack", "Arşiv içeriğini klasöre çıkar"),
                new("zip", "ZIP Formatına Çevir", "Arşiv", "Archive", "Arşivi standart ZIP yap"),
                new("7z", "7Z Formatına Çevir", "Arşiv", "Archive", "Ultra sıkıştırmalı 7-Zip yap"),
                new("tar_gz", "TAR.GZ Yap", "Arşiv", "Archive", "Linux uyumlu .tar.gz yap")
            };
        }

        // Mixed selections, such as an image plus a song, and files with unknown or missing
        // extensions, end here.
        return new List<ToolChoice>
        {
            new("zip", "ZIP Arşivi Oluştur", "Arşiv", "Archive", "Tüm seçili dosyaları ZIP dosyasına topla"),
            new("7z", "7Z Arşivi Oluştur", "Arşiv", "Archive", "Ultra sıkıştırma ile 7Z arşivi oluştur"),
            new("tar_gz", "TAR.GZ Oluştur", "Arşiv", "Archive", "Dosyaları .tar.gz olarak arşivle"),
            new("pdf_merge", "Görsel & PDF Birleştir", "Belge", "PdfMerge", "Desteklenen belgeleri tek PDF yap"),
            new("copy_folder", "Yeni Klasöre Topla", "Dosya", "Folder", "Dosyaları organize bir klasöre kopyala")
        };
    }

    /// <summary>
    /// Reached only when the selection is empty.
    /// </summary>
    private static IReadOnlyList<ToolChoice> GetDefaultChoices()
    {
        return new List<ToolChoice>
        {
            new("png", "PNG", "Görsel", "Image", "PNG dönüştür"),
            new("jpg", "JPG", "Görsel", "Image", "JPG dönüştür"),
            new("webp", "WebP", "Görsel", "Web", "WebP dönüştür"),
            new("pdf", "PDF", "Belge", "Pdf", "PDF oluştur"),
            new("mp3", "MP3", "Ses", "Audio", "MP3 ses çıkar"),
            new("zip", "ZIP Arşivi", "Arşiv", "Archive", "Dosyaları ZIP arşivine sıkıştır")
        };
    }
}
