/*
 * Creates folders on demand and finds a free name in a folder by adding a counter to names that
 * clash.
 */
using System.IO;

namespace Donustur.Core.Utils;

public static class SafePaths
{
    public static string EnsureDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string GetUniquePath(string directory, string desiredFileName)
    {
        EnsureDirectory(directory);
        var candidate = Path.Combine(directory, desiredFileName);
        if (!File.Exists(candidate) && !Directory.Exists(candidate))
        {
            return candidate;
        }

        var name = Path.GetFileNameWithoutExtension(desiredFileName);
        var extension = Path.GetExtension(desiredFileName);
        var counter = 1;

        // Tries name (1).ext, name (2).ext and so on until neither a file nor a folder has that
        // path. report.pdf becomes report (1).pdf if only the original exists.
        do
        {
            candidate = Path.Combine(directory, $"{name} ({counter}){extension}");
            counter++;
        }
        while (File.Exists(candidate) || Directory.Exists(candidate));

        return candidate;
    }
}
