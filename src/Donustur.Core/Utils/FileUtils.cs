/*
 * Provides display helpers for byte counts and size changes, and sums the on-disk size of files
 * and folder trees.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Donustur.Core.Utils;

public static class FileUtils
{
    public static string FormatBytes(long bytes)
    {
        if (bytes < 0)
        {
            return "-" + FormatBytes(-bytes);
        }

        if (bytes == 0)
        {
            return "0 B";
        }

        // The base-1024 log picks the unit. 1536 bytes gives about 1.06, so index 1 and 1536 /
        // 1024 = 1.5, shown as 1.5 KB in the current culture's format. Anything at or past 1024^5
        // stays in TB.
        var logValue = System.Math.Log(bytes, 1024);
        var index = (int)logValue;
        if (index >= SizeSuffixes.Length)
        {
            index = SizeSuffixes.Length - 1;
        }

        var value = bytes / (decimal)(1L << (index * 10));
        return string.Format("{0:n1} {1}", value, SizeSuffixes[index]);
    }

    public static string FormatPercentChange(long initialBytes, long finalBytes)
    {
        if (initialBytes <= 0)
        {
            return "0%";
        }

        // Gives the change as a percent of the original size. 1000 to 750 bytes gives -25.0%, and
        // growth gets an explicit plus sign.
        var percent = (double)(finalBytes - initialBytes) / initialBytes * 100.0;
        if (percent > 0)
        {
            return $"+{percent:F1}%";
        }

        return $"{percent:F1}%";
    }

    public static long CalculateTotalBytes(IEnumerable<string> paths)
    {
        long total = 0;
        // Paths that are neither a file nor a folder add nothing, and unreadable files or folders
        // are skipped instead of aborting the sum.
        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                {
                    total += new FileInfo(path).Length;
                }
                else if (Directory.Exists(path))
                {
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            total += new FileInfo(file).Length;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        return total;
    }

    private static readonly string[] SizeSuffixes = ["B", "KB", "MB", "GB", "TB"];
}
