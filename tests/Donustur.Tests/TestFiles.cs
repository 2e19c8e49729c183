/*
 * Shared helpers that create inputs in fresh temp directories: plasma images, PDFs with one line
 * of text per page, and clips generated by ffmpeg. They also run an action through
 * ConversionDispatcher and return both the task and its result. External tools run as processes
 * and must exit with code 0, or the calling test fails.
 */
using System.Diagnostics;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Engine;
using ImageMagick;
using PdfSharpCore.Drawing;

namespace Donustur.Tests;

/// <summary>Testlerin girdi dosyalarını geçici klasörlerde üretir ve görevleri dağıtıcıdan geçirir.</summary>
public static class TestFiles
{
    /// <summary>
    /// Evaluated once, on first use of the class, by climbing from the test binary folder to the
    /// folder that holds Donustur.sln.
    /// </summary>
    public static string Repo { get; } = FindRepo();

    public static string NewDir()
    {
        // Eight hex characters from a new GUID give each test its own directory.
        var dir = Path.Combine(Path.GetTempPath(), "donustur_test_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Write(string dir, string name, string text)
    {
        var path = Path.Combine(dir, name);
        // Creates any subfolders named in name, so nested inputs can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public static string Image(string dir, string name, uint width = 40, uint height = 30, string color = "red")
    {
        var path = Path.Combine(dir, name);
        // The colour argument sets the plasma fill, so inputs in one test can be told apart.
        using var image = new MagickImage("plasma:" + color, width, height);
        // Quality 100 keeps JPEG inputs large, which the compress test relies on when it expects a
        // smaller file.
        image.Quality = 100;
        image.Write(path);
        return path;
    }

    public static string TextPdf(string dir, string name, params string[] pages)
    {
        var path = Path.Combine(dir, name);
        using var document = new PdfSharpCore.Pdf.PdfDocument();
        foreach (var text in pages)
        {
            using var gfx = XGraphics.FromPdfPage(document.AddPage());
            // Each page gets a single string at a fixed point, so PdfPig's page text equals that
            // string.
            gfx.DrawString(text, new XFont("Arial", 14), XBrushes.Black, new XPoint(50, 80));
        }
        document.Save(path);
        return path;
    }

    public static string Media(string dir, string name, bool video)
    {
        var path = Path.Combine(dir, name);
        // Both inputs come from lavfi: a 64x48 test pattern at 10 fps and a sine tone. The -t 1
        // before the output path limits the file to one second.
        var input = video ? "-f lavfi -i testsrc=size=64x48:rate=10 -f lavfi -i sine -t 1" : "-f lavfi -i sine -t 1";
        Run("ffmpeg", $"-v error {input} \"{path}\"");
        return path;
    }

    public static string Streams(string path) => Run("ffprobe", $"-v error -show_entries stream=codec_name -of csv=p=0 \"{path}\"").Trim();

    public static string Run(string exe, string args)
    {
        // Only stdout is redirected, and it is read to the end before waiting so the child cannot
        // stall on a full pipe.
        using var process = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    public static async Task<(ConversionTask Task, ConversionResult Result)> RunTask(
        string action, IReadOnlyList<string> inputs, ConversionOptions? options = null,
        AppPreferences? preferences = null, HistoryStore? history = null,
        IProgress<double>? progress = null, CancellationToken token = default)
    {
        preferences ??= new AppPreferences();
        // Options fall back to a fresh ConversionOptions, and the same preferences object goes to
        // both the dispatcher and ExecuteTaskAsync.
        var task = new ConversionTask { InputFiles = inputs, TargetActionId = action, Options = options ?? new ConversionOptions() };
        var result = await new ConversionDispatcher(preferences, history).ExecuteTaskAsync(task, preferences, progress, token);
        return (task, result);
    }

    public static async Task<string> RunSingle(string action, params string[] inputs)
    {
        var (task, result) = await RunTask(action, inputs);
        // Uses the result's error message as the assertion text, so a failed conversion reports
        // its reason.
        Assert.True(task.Status == ConversionTaskStatus.Completed, result.ErrorMessage);
        return Assert.Single(task.OutputFiles);
    }

    /// <summary>
    /// Polls every 50 ms and fails the test once 10 seconds pass without the condition holding.
    /// </summary>
    public static void Eventually(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "Koşul zamanında sağlanmadı.");
            Thread.Sleep(50);
        }
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs one parent directory at a time until a folder containing Donustur.sln is found.
        while (!File.Exists(Path.Combine(dir.FullName, "Donustur.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}
