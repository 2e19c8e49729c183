/*
 * Stages output in a fresh temporary folder and moves it to its destination only on commit. A
 * caller writes results into StagingDirectory and calls CommitTo to move each top-level file and
 * folder into the destination. Disposing the object deletes the staging folder, whether or not a
 * commit happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Donustur.Core.Utils;

namespace Donustur.Core.Transactions;

public sealed class ExportTransaction : IDisposable
{
    private bool _disposed;

    public bool IsCommitted { get; private set; }

    public string StagingDirectory { get; }

    public ExportTransaction(string? baseDir = null)
    {
        // Without a base directory, staging goes under the system temp path in an LDConverter
        // folder. Each transaction gets its own folder, named staging_ plus a GUID.
        var root = string.IsNullOrWhiteSpace(baseDir) ? Path.Combine(Path.GetTempPath(), "LDConverter") : baseDir;
        StagingDirectory = Path.Combine(root, "staging_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(StagingDirectory);
    }

    public List<string> CommitTo(string destinationFolder, bool overwrite = false)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ExportTransaction));
        }

        if (!Directory.Exists(destinationFolder))
        {
            Directory.CreateDirectory(destinationFolder);
        }

        var final = new List<string>();

        foreach (var file in Directory.GetFiles(StagingDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(file);
            var target = Path.Combine(destinationFolder, name);
            // Without overwrite, a name that clashes with either a file or a folder gets a
            // numbered name such as name (1).ext. With overwrite, File.Move replaces an existing
            // file.
            if (!overwrite && (File.Exists(target) || Directory.Exists(target)))
            {
                target = SafePaths.GetUniquePath(destinationFolder, name);
            }

            File.Move(file, target, true);
            final.Add(target);
        }

        foreach (var directory in Directory.GetDirectories(StagingDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(directory);
            var targetDir = Path.Combine(destinationFolder, name);
            if (!overwrite && (Directory.Exists(targetDir) || File.Exists(targetDir)))
            {
                targetDir = SafePaths.GetUniquePath(destinationFolder, name);
            }

            MoveDirectoryCrossVolume(directory, targetDir);
            final.Add(targetDir);
        }

        // Set only after every item has moved. If a move throws, this stays false and the items
        // already moved remain in the destination.
        IsCommitted = true;
        return final;
    }

    /// <summary>
    /// Rebuilds the folder tree and moves files one by one, because Directory.Move cannot cross
    /// volumes and staging may sit on another drive. Emptied source folders are left for Dispose to
    /// delete.
    /// </summary>
    private static void MoveDirectoryCrossVolume(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var subDir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, subDir);
            Directory.CreateDirectory(Path.Combine(destDir, relative));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var dest = Path.Combine(destDir, relative);
            var destFolder = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(destFolder))
            {
                Directory.CreateDirectory(destFolder);
            }

            File.Move(file, dest, true);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            if (Directory.Exists(StagingDirectory))
            {
                // Errors while deleting are ignored, so Dispose does not throw from here.
                Directory.Delete(StagingDirectory, recursive: true);
            }
        }
        catch
        {
        }
    }
}
