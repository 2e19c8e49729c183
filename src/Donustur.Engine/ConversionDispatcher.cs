/*
 * Runs one conversion task from start to finish. It picks an engine branch from the task's action
 * id and input file types. Each engine writes its outputs into a shared export transaction, and
 * only after the branch succeeds are those outputs committed to a destination folder chosen by
 * ResolveDestinationFolder. The task's status, timestamps, outputs and error message are updated
 * along the way, and a history entry is recorded on success or failure. Cancellation is reported
 * separately and adds no history entry.
 */
using Donustur.Core.Models;
using Donustur.Core.Catalog;
using Donustur.Core.Services;
using Donustur.Core.Transactions;
using Donustur.Core.Utils;
using Donustur.Engine.Archives;
using Donustur.Engine.Documents;
using Donustur.Engine.Images;
using Donustur.Engine.Media;
using Donustur.Engine.Qr;

namespace Donustur.Engine;

/// <summary>
/// Owns a single instance of each engine for its whole lifetime, so every call to ExecuteTaskAsync
/// on the same dispatcher shares those instances and their configured tool paths.
/// </summary>
public sealed class ConversionDispatcher
{
    private readonly OfficeDocumentEngine _officeEngine;
    private readonly ImageMagickEngine _imageEngine = new();
    private readonly PdfEngine _pdfEngine = new();
    private readonly MediaEngine _mediaEngine;
    private readonly ArchiveEngine _archiveEngine = new();
    private readonly QrEngine _qrEngine = new();
    /// <summary>
    /// Optional; when null, the history writes below are skipped through the null-conditional
    /// calls.
    /// </summary>
    private readonly HistoryStore? _historyStore;

    /// <summary>
    /// The constructor seeds the office and media engines with tool paths from the preferences.
    /// ExecuteTaskAsync sets these paths again on every run, so the preferences passed there are
    /// the ones in effect.
    /// </summary>
    public ConversionDispatcher(AppPreferences preferences, HistoryStore? historyStore = null)
    {
        _officeEngine = new OfficeDocumentEngine(preferences.CustomLibreOfficePath, preferences.CustomPandocPath);
        _mediaEngine = new MediaEngine(preferences.CustomFfmpegPath);
        _historyStore = historyStore;
    }

    /// <summary>
    /// Runs the whole pipeline on a thread-pool thread. Every failure inside the try becomes a
    /// ConversionResult instead of a thrown exception: cancellation gives a Cancelled status with
    /// no duration, and any other exception gives a Failed status plus a failure history entry.
    /// </summary>
    public async Task<ConversionResult> ExecuteTaskAsync(
        ConversionTask task,
        AppPreferences preferences,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        return await Task.Run(async () =>
        {
            task.Status = ConversionTaskStatus.Running;
            // Tool paths are refreshed before each run so that changes to the preferences after
            // construction take effect without rebuilding the dispatcher.
            _officeEngine.SetCustomPath(preferences.CustomLibreOfficePath);
            _officeEngine.SetCustomPandocPath(preferences.CustomPandocPath);
            _mediaEngine.SetCustomPath(preferences.CustomFfmpegPath);

            // A task quality of exactly 85 counts as untouched and is replaced by the preference
            // default when that default is in 10–100. For example, a default of 70 turns 85 into
            // 70, while a task set to 90 keeps 90, and a default of 5 is ignored.
            if (preferences.DefaultImageQuality >= 10 && preferences.DefaultImageQuality <= 100 && task.Options.ImageQuality == 85)
            {
                task.Options.ImageQuality = preferences.DefaultImageQuality;
            }
            // Normalizes ids such as ".PNG" to "png", so extension-style and plain ids match the
            // same branch.
            var action = task.TargetActionId.ToLowerInvariant().TrimStart('.');
            var destinationFolder = ResolveDestinationFolder(task, preferences);
            // Engines write into this transaction's staging directory rather than the destination.
            // The commit below runs only if the chosen branch finishes, so a failure or
            // cancellation never reaches it.
            using var transaction = new ExportTransaction();

            try
            {
                var inputs = task.InputFiles;
                if (inputs.Count == 0)
                    throw new InvalidOperationException("İşlenecek dosya bulunamadı.");

                // Input size is measured before any work starts; it is only used as the original
                // size in the success history entry.
                var totalBytes = FileUtils.CalculateTotalBytes(inputs);

                if (action == "qr_read")
                {
                    var createdTextFiles = new List<string>();
                    var readValues = new List<string>();
                    // Inputs with no readable code are skipped silently. Progress is reported per
                    // file, so three inputs report about 33.3, 66.7 and 100.
                    for (var i = 0; i < inputs.Count; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        var inputPath = inputs[i];
                        var value = _qrEngine.ReadQrCode(inputPath);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            readValues.Add(value);
                            // A unique name inside staging keeps two inputs with the same base
                            // name from overwriting each other's text file.
                            var txtPath = SafePaths.GetUniquePath(transaction.StagingDirectory, Path.GetFileNameWithoutExtension(inputPath) + "_QR.txt");
                            await File.WriteAllTextAsync(txtPath, value, token);
                            createdTextFiles.Add(txtPath);
                        }
                        progress?.Report((i + 1d) / inputs.Count * 100d);
                    }

                    // Fails the whole task only when no input yielded a value; partial success is
                    // kept.
                    if (createdTextFiles.Count == 0)
                        throw new InvalidOperationException("Seçilen dosyada okunabilir bir QR kod veya barkod bulunamadı.");

                    // The decoded values joined by " | " become the task's status message, so the
                    // caller can display them without opening the files.
                    task.CurrentStatusMessage = string.Join(" | ", readValues);
                }
                else if (action == "extract_folder")
                {
                    foreach (var input in inputs)
                    {
                        await _archiveEngine.ExtractAsync(input, transaction, task.Options.ArchivePassword, progress, token);
                    }
                }
                else if (action == "zip")
                {
                    await _archiveEngine.CreateZipAsync(inputs, transaction, null, progress, token);
                }
                else if (action == "7z")
                {
                    await _archiveEngine.Create7zAsync(inputs, transaction, null, progress, token);
                }
                else if (action == "tar_gz")
                {
                    await _archiveEngine.CreateTarGzAsync(inputs, transaction, null, progress, token);
                }
                else if (action == "copy_folder")
                {
                    await _archiveEngine.CollectToFolderAsync(inputs, transaction, progress, token);
                }
                else if (action == "pdf_merge")
                {
                    // When every input is an image, the image engine builds the PDF itself;
                    // otherwise only PDFs and images are passed on and any other inputs are
                    // dropped.
                    if (inputs.All(FormatCatalog.IsImage))
                    {
                        await _imageEngine.ConvertImagesAsync(inputs, "pdf", transaction, task.Options, progress, token);
                    }
                    else
                    {
                        var pdfPaths = inputs.Where(f => FormatCatalog.IsPdf(f) || FormatCatalog.IsImage(f)).ToList();
                        if (pdfPaths.Count == 0)
                            throw new InvalidOperationException("PDF olarak birleştirmek için en az bir PDF veya görsel dosyası seçilmelidir.");
                        await _pdfEngine.MergePdfsAsync(pdfPaths, transaction, null, progress, token);
                    }
                }
                else if (action == "pdf_split")
                {
                    // Non-PDF inputs are skipped here, unlike the text, docx and image extraction
                    // branches below, which pass every input to the PDF engine.
                    foreach (var pdf in inputs.Where(FormatCatalog.IsPdf))
                    {
                        await _pdfEngine.SplitPdfAsync(pdf, transaction, progress, token);
                    }
                }
                else if (action == "pdf_to_txt")
                {
                    foreach (var pdf in inputs)
                    {
                        await _pdfEngine.ExtractTextAsync(pdf, transaction, progress, token);
                    }
                }
                else if (action == "pdf_to_docx")
                {
                    foreach (var pdf in inputs)
                    {
                        await _pdfEngine.ConvertToDocxAsync(pdf, transaction, progress, token);
                    }
                }
                else if (action is "pdf_to_images" or "pdf_to_jpg")
                {
                    var format = action == "pdf_to_jpg" ? "jpg" : "png";
                    foreach (var pdf in inputs)
                    {
                        await _pdfEngine.ExtractImagesAsync(pdf, transaction, progress, token, format);
                    }
                }
                else if (inputs.All(FormatCatalog.IsImage) && action is "png" or "jpg" or "ico" or "bmp" or "gif" or "pdf" or "webp" or "avif" or "tiff" or "compress_image")
                {
                    await _imageEngine.ConvertImagesAsync(inputs, action, transaction, task.Options, progress, token);
                }
                else if (inputs.Any(FormatCatalog.IsVideo) || inputs.Any(FormatCatalog.IsAudio) ||
                         action is "mp4" or "mp3" or "wav" or "mkv" or "aac" or "ogg" or "flac" or "webm" or "compress_video" or "compress_audio")
                {
                    await _mediaEngine.ConvertMediaAsync(inputs, action, transaction, task.Options, progress, token);
                }
                else if (inputs.All(FormatCatalog.IsDocument) || action is "docx" or "txt" or "html")
                {
                    await _officeEngine.ConvertDocumentsAsync(inputs, action, transaction, progress, token);
                }
                else if (action is "png" or "jpg" or "webp" or "avif" or "ico" or "compress_image")
                {
                    await _imageEngine.ConvertImagesAsync(inputs, action, transaction, task.Options, progress, token);
                }
                else
                {
                    // Unknown fallback
                    await _archiveEngine.CreateZipAsync(inputs, transaction, null, progress, token);
                }

                // Moves staged outputs into the destination, honoring the overwrite option, and
                // returns the final paths used for the result, the task and the output size.
                var finalFiles = transaction.CommitTo(destinationFolder, task.Options.OverwriteExisting);
                var outputTotalBytes = FileUtils.CalculateTotalBytes(finalFiles);

                task.Status = ConversionTaskStatus.Completed;
                task.CompletedAt = DateTime.Now;
                task.OutputFiles.AddRange(finalFiles);

                // With one input the label is its normalized extension, upper-cased; with several
                // it is a count, for example "3 ÖĞE".
                var inputTypeLabel = inputs.Count == 1 ? FormatCatalog.NormalizeExtension(inputs[0]).ToUpperInvariant() : $"{inputs.Count} ÖĞE";
                var actionLabel = FormatFriendlyActionLabel(action);

                // Trailing separators are trimmed before taking the file name so a folder input
                // such as "C:\Photos\" is titled "Photos" instead of an empty string.
                _historyStore?.Add(new HistoryEntry
                {
                    Title = inputs.Count == 1 ? Path.GetFileName(inputs[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) : $"{inputs.Count} öğe ({Path.GetFileName(inputs[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}...)",
                    FormatSummary = $"{inputTypeLabel} → {actionLabel}",
                    InputFiles = inputs.ToList(),
                    OutputFiles = finalFiles.ToList(),
                    OriginalSizeBytes = totalBytes,
                    OutputSizeBytes = outputTotalBytes,
                    Timestamp = DateTime.Now,
                    Success = true
                });

                return new ConversionResult(true, finalFiles, null, task.Duration);
            }
            catch (OperationCanceledException)
            {
                task.Status = ConversionTaskStatus.Cancelled;
                task.CompletedAt = DateTime.Now;
                return new ConversionResult(false, Array.Empty<string>(), "İşlem kullanıcı tarafından iptal edildi.");
            }
            catch (Exception ex)
            {
                task.Status = ConversionTaskStatus.Failed;
                task.CompletedAt = DateTime.Now;
                task.ErrorMessage = ex.Message;

                // Failure entries carry no sizes and title multi-input tasks by count only. The
                // action label is still available here because it was computed before the try.
                _historyStore?.Add(new HistoryEntry
                {
                    Title = task.InputFiles.Count == 1 ? Path.GetFileName(task.InputFiles[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) : $"{task.InputFiles.Count} dosya",
                    FormatSummary = FormatFriendlyActionLabel(action),
                    InputFiles = task.InputFiles.ToList(),
                    OutputFiles = new(),
                    Timestamp = DateTime.Now,
                    Success = false,
                    ErrorMessage = ex.Message
                });

                return new ConversionResult(false, Array.Empty<string>(), ex.Message, task.Duration);
            }
        }, token);
    }

    /// <summary>
    /// Maps internal action ids to display labels for history summaries; any id not listed is
    /// simply upper-cased, for example "mp4" becomes "MP4".
    /// </summary>
    private static string FormatFriendlyActionLabel(string action) => action switch
    {
        "pdf_to_images" => "PNG",
        "pdf_to_jpg" => "JPG",
        "pdf_to_txt" => "TXT",
        "pdf_to_docx" => "DOCX",
        "pdf_merge" => "PDF BİRLEŞTİR",
        "pdf_split" => "PDF AYIR",
        "extract_folder" => "KLASÖRE ÇIKAR",
        "copy_folder" => "KLASÖRE TOPLA",
        "compress_image" or "compress_video" or "compress_audio" => "SIKIŞTIR",
        "qr_read" => "QR OKU",
        "tar_gz" => "TAR.GZ",
        _ => action.ToUpperInvariant()
    };

    /// <summary>
    /// Chooses the output folder in this order of precedence: an existing folder set on the task,
    /// the Desktop mode, a Custom folder (created if missing), the parent of the first input, and
    /// finally the desktop.
    /// </summary>
    public static string ResolveDestinationFolder(ConversionTask task, AppPreferences preferences)
    {
        // A task folder that does not exist is ignored rather than created, unlike the custom
        // preference folder below.
        if (!string.IsNullOrWhiteSpace(task.Options.DestinationFolder) && Directory.Exists(task.Options.DestinationFolder))
        {
            return task.Options.DestinationFolder;
        }

        if (preferences.OutputDirectoryMode == "Desktop")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        if (preferences.OutputDirectoryMode == "Custom" && !string.IsNullOrWhiteSpace(preferences.CustomOutputDirectory))
        {
            // If creating the custom folder throws, the error is swallowed and resolution falls
            // through to the input-based choice.
            try
            {
                if (!Directory.Exists(preferences.CustomOutputDirectory))
                {
                    Directory.CreateDirectory(preferences.CustomOutputDirectory);
                }
                return preferences.CustomOutputDirectory;
            }
            catch { }
        }

        if (task.InputFiles.Count > 0)
        {
            // Trimming lets a folder input with a trailing separator resolve to its real parent
            // instead of to itself.
            var path = task.InputFiles[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (File.Exists(path) || Directory.Exists(path))
            {
                var parent = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                {
                    return parent;
                }
            }
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }
}
