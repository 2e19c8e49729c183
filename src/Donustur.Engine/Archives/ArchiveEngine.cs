/*
 * Builds ZIP, 7z and tar.gz archives from a mix of files and folders, unpacks archives into a new
 * folder, and copies a selection into a fresh folder. All results are written inside the staging
 * directory of the given ExportTransaction. Each operation first reserves a non-colliding target
 * with SafePaths.GetUniquePath, then does the blocking file work inside Task.Run. Inside that work
 * it checks the cancellation token between inputs and files and reports progress as a 0–100
 * percentage. The three public Create methods only choose the extension, archive type and writer
 * options, then hand off to CreateArchiveAsync, which returns the created path.
 */
using Donustur.Core.Transactions;
using Donustur.Core.Utils;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Common.Options;
using SharpCompress.Readers;
using SharpCompress.Writers;
using SharpCompress.Writers.SevenZip;
using SharpCompress.Writers.Tar;
using SharpCompress.Writers.Zip;

namespace Donustur.Engine.Archives;

/// <summary>
/// SharpCompress üzerinden ZIP / 7Z / TAR.GZ arşivleri oluşturur, arşivleri klasöre çıkarır
/// ve seçili dosya ile klasörleri yeni bir klasörde toplar.
/// </summary>
public sealed class ArchiveEngine
{
    /// <summary>
    /// ZIP entries are compressed with Deflate.
    /// </summary>
    public Task<string> CreateZipAsync(
        IReadOnlyList<string> inputFiles,
        ExportTransaction transaction,
        string? outputName = null,
        IProgress<double>? progress = null,
        CancellationToken token = default)
        => CreateArchiveAsync(inputFiles, transaction, outputName, ".zip", ArchiveType.Zip, new ZipWriterOptions(CompressionType.Deflate), progress, token);

    /// <summary>
    /// 7z uses default writer options; the seekable stream this format needs is opened in
    /// CreateArchiveAsync.
    /// </summary>
    public Task<string> Create7zAsync(
        IReadOnlyList<string> inputFiles,
        ExportTransaction transaction,
        string? outputName = null,
        IProgress<double>? progress = null,
        CancellationToken token = default)
        => CreateArchiveAsync(inputFiles, transaction, outputName, ".7z", ArchiveType.SevenZip, new SevenZipWriterOptions(), progress, token);

    /// <summary>
    /// A tar stream wrapped in GZip, named with the double extension ".tar.gz".
    /// </summary>
    public Task<string> CreateTarGzAsync(
        IReadOnlyList<string> inputFiles,
        ExportTransaction transaction,
        string? outputName = null,
        IProgress<double>? progress = null,
        CancellationToken token = default)
        => CreateArchiveAsync(inputFiles, transaction, outputName, ".tar.gz", ArchiveType.Tar, new TarWriterOptions(CompressionType.GZip, true), progress, token);

    /// <summary>
    /// Writes every input into one archive: a folder keeps its own name as the top entry with its
    /// whole subtree below it, and a loose file goes at the archive root.
    /// </summary>
    private static async Task<string> CreateArchiveAsync(
        IReadOnlyList<string> inputFiles,
        ExportTransaction transaction,
        string? outputName,
        string extension,
        ArchiveType archiveType,
        IWriterOptions writerOptions,
        IProgress<double>? progress,
        CancellationToken token)
    {
        // Name choice: an explicit outputName wins; otherwise a single input gives its base name
        // ("/t/veri/" gives "veri", "/t/tek.txt" gives "tek"), and two or more inputs give
        // "Arsiv".
        string finalName = !string.IsNullOrWhiteSpace(outputName)
            ? outputName!
            : inputFiles.Count == 1 ? GetBaseName(TrimPath(inputFiles[0])) : "Arsiv";
        // The extension is added only when it is missing, compared case-insensitively, so "Arsiv"
        // becomes "Arsiv.zip" while "paket.ZIP" is left as it is.
        if (!finalName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            finalName += extension;

        // The name is only a wish; GetUniquePath picks the actual path inside the staging
        // directory so an existing file there is not hit.
        string outputPath = SafePaths.GetUniquePath(transaction.StagingDirectory, finalName);

        // Passing the token to Task.Run only stops the work from starting if cancellation already
        // happened; cancellation during the loop comes from the ThrowIfCancellationRequested
        // calls.
        await Task.Run(() =>
        {
            // 7z yazıcısı başlıkları sona yazdığı için aranabilir (seekable) bir akış gerekir
            using var stream = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite);
            // Both usings dispose in reverse order, so the writer finishes the archive into the
            // stream before the file stream is closed.
            using var writer = WriterFactory.OpenWriter(stream, archiveType, writerOptions);

            // Progress counts inputs, not bytes or entries: a folder with a thousand files is one
            // step, just like a single loose file.
            for (int i = 0; i < inputFiles.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                string input = TrimPath(inputFiles[i]);

                if (Directory.Exists(input))
                {
                    // Klasör kendi adıyla, alt klasörleriyle birlikte eklenir
                    string root = Path.GetFileName(input);
                    // Directory entries are written explicitly, the root here and every subfolder
                    // below, so empty folders such as "veri/bos" come back on extraction.
                    writer.WriteDirectory(root, null);
                    foreach (var dir in Directory.EnumerateDirectories(input, "*", SearchOption.AllDirectories))
                    {
                        // Example: root "veri", input "/t/veri", dir "/t/veri/alt" gives the entry
                        // "veri/alt".
                        writer.WriteDirectory(ToEntryName(root, input, dir), null);
                    }

                    foreach (var file in Directory.EnumerateFiles(input, "*", SearchOption.AllDirectories))
                    {
                        // Checked per file as well, so a large folder can be cancelled partway.
                        token.ThrowIfCancellationRequested();
                        writer.Write(ToEntryName(root, input, file), file);
                    }
                }
                else
                {
                    // A file that is not a folder is stored flat under its own file name, with
                    // none of its source directories.
                    writer.Write(Path.GetFileName(input), input);
                }

                // With 3 inputs the reports are 33.3, 66.7 and 100.
                progress?.Report((double)(i + 1) / inputFiles.Count * 100.0);
            }
        }, token);

        return outputPath;
    }

    /// <summary>
    /// Unpacks an archive into a new folder named after the archive without its extension, so
    /// "paket.tar.gz", "paket.tar" and "paket.tgz" all become "paket".
    /// </summary>
    public async Task<string> ExtractAsync(
        string archivePath,
        ExportTransaction transaction,
        string? password = null,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        // GetFileNameWithoutExtension removes only the last suffix: "paket.tar.gz" gives
        // "paket.tar", and the next step removes the remaining ".tar".
        string folderName = Path.GetFileNameWithoutExtension(archivePath);
        if (folderName.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
            folderName = folderName[..^4];

        // The folder is reserved and created before reading starts, so even an archive with no
        // entries yields an existing, empty result folder.
        string outputDir = SafePaths.GetUniquePath(transaction.StagingDirectory, folderName);
        Directory.CreateDirectory(outputDir);

        // A null password means none; a wrong or missing password for an encrypted archive makes
        // extraction fail, which the tests expect to appear as a failed task.
        var readerOptions = new ReaderOptions { Password = password };
        // ExtractFullPath keeps each entry's folder path below outputDir; Overwrite lets a later
        // entry replace an earlier file with the same path.
        var extractionOptions = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };

        await Task.Run(() =>
        {
            // The choice is made from the file name only, not from the file's content.
            bool isTarGz = archivePath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ||
                           archivePath.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase);

            // In the forward-only branch the entry count is not known in advance, so no per-entry
            // progress is reported, only the final 100.
            if (isTarGz)
            {
                // Sıkıştırılmış tar yalnızca ileri yönlü okuyucu ile açılabiliyor
                using var stream = File.OpenRead(archivePath);
                using var reader = ReaderFactory.OpenReader(stream, readerOptions);
                while (reader.MoveToNextEntry())
                {
                    token.ThrowIfCancellationRequested();
                    // Directory entries are created by hand so empty folders stored in the archive
                    // appear in the output.
                    if (reader.Entry.IsDirectory)
                        Directory.CreateDirectory(Path.Combine(outputDir, reader.Entry.Key!));
                    else
                        reader.WriteEntryToDirectory(outputDir, extractionOptions);
                }
            }
            else
            {
                // Random-access branch, used for every name that is not .tar.gz or .tgz: zip, 7z,
                // plain tar and a bare .gz.
                using var archive = ArchiveFactory.OpenArchive(archivePath, readerOptions);
                // The entries are listed up front so the total is known for the per-entry
                // percentage.
                var entries = archive.Entries.ToList();
                for (int i = 0; i < entries.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var entry = entries[i];
                    if (entry.IsDirectory)
                        Directory.CreateDirectory(Path.Combine(outputDir, entry.Key!));
                    else if (string.IsNullOrEmpty(entry.Key))
                        entry.WriteToFile(Path.Combine(outputDir, folderName), extractionOptions); // Adsız tek .gz içeriği
                    else
                        entry.WriteToDirectory(outputDir, extractionOptions);

                    progress?.Report((double)(i + 1) / entries.Count * 100.0);
                }
            }

            // Both branches end on 100; for the random-access branch this repeats the last report,
            // and for an empty archive it is the only report.
            progress?.Report(100.0);
        }, token);

        return outputDir;
    }

    /// <summary>
    /// Copies the selected files and folders, subtrees included, into one new folder named
    /// "Yeni_Klasor" in the staging directory; the sources are only read.
    /// </summary>
    public async Task<string> CollectToFolderAsync(
        IReadOnlyList<string> inputFiles,
        ExportTransaction transaction,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        string outputDir = SafePaths.GetUniquePath(transaction.StagingDirectory, "Yeni_Klasor");
        Directory.CreateDirectory(outputDir);

        await Task.Run(() =>
        {
            for (int i = 0; i < inputFiles.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                string input = TrimPath(inputFiles[i]);
                // Each input gets a unique name inside the new folder, so two inputs with the same
                // file name from different places both land there instead of clashing.
                string target = SafePaths.GetUniquePath(outputDir, Path.GetFileName(input));

                if (Directory.Exists(input))
                {
                    // The folder tree is created before any file is copied, so every file's parent
                    // folder exists and empty subfolders are kept.
                    Directory.CreateDirectory(target);
                    foreach (var dir in Directory.EnumerateDirectories(input, "*", SearchOption.AllDirectories))
                        Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(input, dir)));

                    foreach (var file in Directory.EnumerateFiles(input, "*", SearchOption.AllDirectories))
                    {
                        token.ThrowIfCancellationRequested();
                        // File.Copy is called without the overwrite flag; the target tree was
                        // created empty just above.
                        File.Copy(file, Path.Combine(target, Path.GetRelativePath(input, file)));
                    }
                }
                else
                {
                    File.Copy(input, target);
                }

                // Progress counts inputs, as in CreateArchiveAsync.
                progress?.Report((double)(i + 1) / inputFiles.Count * 100.0);
            }
        }, token);

        return outputDir;
    }

    /// <summary>
    /// Strips trailing separators so that Path.GetFileName("/t/veri/") yields "veri" instead of an
    /// empty string.
    /// </summary>
    private static string TrimPath(string path) => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// A folder keeps its full name, while a file loses its last extension: "veri" stays "veri",
    /// and "tek.txt" becomes "tek".
    /// </summary>
    private static string GetBaseName(string path) => Directory.Exists(path) ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// Entry names always use '/', whatever the platform separator, and are prefixed with the
    /// folder's own name so the archive holds one top folder.
    /// </summary>
    private static string ToEntryName(string root, string baseDir, string path) =>
        root + "/" + Path.GetRelativePath(baseDir, path).Replace(Path.DirectorySeparatorChar, '/');
}
