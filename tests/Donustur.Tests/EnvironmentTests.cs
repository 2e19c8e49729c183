/*
 * Tests that change PATH and XDG_DATA_HOME to control which external tools the engines can find.
 * They run in their own collection with parallel runs off, so other tests never see the changed
 * variables. The constructor sets XDG_DATA_HOME to the directory part of _links, where the
 * installer tests expect installed tools. Dispose restores both variables. Tools come from the
 * repository's "stubs" folder.
 */
using Donustur.Core.Models;
using Donustur.Engine;
using Donustur.Engine.Documents;
using Donustur.Engine.Media;
using UglyToad.PdfPig;

namespace Donustur.Tests;

/// <summary>
/// Disabling parallelization for this collection keeps these tests from running alongside others
/// while process-wide variables are changed.
/// </summary>
[CollectionDefinition(nameof(EnvironmentTests), DisableParallelization = true)]
public class EnvironmentCollection { }

/// <summary>PATH ve XDG_DATA_HOME değiştiren testler; diğerleriyle aynı anda koşmaz.</summary>
[Collection(nameof(EnvironmentTests))]
public sealed class EnvironmentTests : IDisposable
{
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Every instance gets its own temp folder; tool paths returned by the installers are compared
    /// with _links plus the tool's file name.
    /// </summary>
    private readonly string _links = Path.Combine(TestFiles.NewDir(), @"Microsoft\WinGet\Links\");

    public EnvironmentTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetDirectoryName(_links));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    private static string Stub(string name) => Path.Combine(TestFiles.Repo, "stubs", name);

    /// <summary>
    /// The listed folders come first, followed by /usr/bin and /bin; with no arguments only those
    /// two system folders remain.
    /// </summary>
    private static void UsePath(params string[] dirs) => Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator, dirs.Append("/usr/bin").Append("/bin")));

    [Fact]
    public async Task Media_conversion_installs_missing_ffmpeg_through_winget()
    {
        // CancelOnReport cancels at the first progress report, so the install attempt must end
        // with an OperationCanceledException.
        UsePath();
        using var cancellation = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FfmpegInstaller.EnsureOrInstallFfmpegAsync(new MediaEngine(), new CancelOnReport(cancellation), cancellation.Token));

        UsePath(Stub("winget"));
        var input = TestFiles.Media(TestFiles.NewDir(), "ses.wav", false);
        // With the winget tool on PATH but no ffmpeg, the engine finds no ffmpeg at first.
        Assert.Null(new MediaEngine().ResolveFfmpegPath());

        // The conversion has to install ffmpeg through winget and then produce an MP3 stream.
        var output = await TestFiles.RunSingle("mp3", input);

        Assert.Equal("mp3", TestFiles.Streams(output));
        // Once installed, the installer returns the path under _links.
        Assert.Equal(_links + "ffmpeg.exe", await FfmpegInstaller.EnsureOrInstallFfmpegAsync(new MediaEngine()));
    }

    [Fact]
    public async Task Pandoc_installs_through_winget()
    {
        UsePath(Stub("winget"));
        var engine = new PandocEngine();
        Assert.Null(engine.ResolvePandocPath());
        using var cancellation = new CancellationTokenSource();
        // Cancellation at the first progress report must stop the pandoc install as well.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PandocInstaller.EnsureOrInstallPandocAsync(engine, new CancelOnReport(cancellation), cancellation.Token));

        var path = await PandocInstaller.EnsureOrInstallPandocAsync(engine);

        Assert.Equal(_links + "pandoc.exe", path);
        Assert.Contains("pandoc", TestFiles.Run(path!, "--version"));
    }

    [Fact]
    public async Task Tool_paths_from_preferences_reach_the_engines()
    {
        UsePath();
        var dir = TestFiles.NewDir();
        var preferences = new AppPreferences { CustomFfmpegPath = Stub("bin/ffmpeg.exe"), CustomLibreOfficePath = Stub("bin/soffice.exe") };

        // Dağıtıcı uygulama açılırken kurulur; yollar sonradan kaydedilen ayarlarla gelir
        var dispatcher = new ConversionDispatcher(new AppPreferences());
        var audio = new ConversionTask { InputFiles = new[] { TestFiles.Media(dir, "ses.wav", false) }, TargetActionId = "flac" };
        var html = new ConversionTask { InputFiles = new[] { TestFiles.Write(dir, "not.txt", "metin") }, TargetActionId = "html" };
        await dispatcher.ExecuteTaskAsync(audio, preferences);
        await dispatcher.ExecuteTaskAsync(html, preferences);

        // The audio result holds a FLAC stream, and the text-to-HTML result shows that the
        // configured soffice was used.
        Assert.Equal("flac", TestFiles.Streams(audio.OutputFiles[0]));
        Assert.Contains("LibreOffice", File.ReadAllText(html.OutputFiles[0]));
    }

    [Fact]
    public async Task Without_tools_the_built_in_converter_runs_or_the_task_fails()
    {
        // No external tools on PATH: text to HTML, DOCX and PDF must still work, while RTF to PDF
        // must fail.
        UsePath();
        var dir = TestFiles.NewDir();
        var txt = TestFiles.Write(dir, "not.txt", "Yerleşik dönüştürücü");

        var html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(await TestFiles.RunSingle("html", txt)));
        // The emoji checks that characters outside the Basic Multilingual Plane survive the
        // built-in DOCX path.
        var docx = DocxHelper.ExtractTextFromDocx(await TestFiles.RunSingle("docx", TestFiles.Write(dir, "emoji.txt", "Yerleşik dönüştürücü 😀")));
        using var pdf = PdfDocument.Open(await TestFiles.RunSingle("pdf", txt));
        var (rtf, result) = await TestFiles.RunTask("pdf", new[] { TestFiles.Write(dir, "eski.rtf", "{\\rtf1 x}") });

        Assert.Contains("MathJax", html);
        Assert.Contains("<p>Yerleşik dönüştürücü</p>", html);
        Assert.Equal("Yerleşik dönüştürücü 😀", docx.Trim());
        Assert.Equal("Yerleşik dönüştürücü", pdf.GetPage(1).Text);
        Assert.Equal(ConversionTaskStatus.Failed, rtf.Status);
        Assert.StartsWith("'RTF → PDF' dönüşümü için LibreOffice veya Pandoc gereklidir.", result.ErrorMessage);
    }

    [Fact]
    public async Task Cancelled_task_ends_cancelled_and_leaves_nothing()
    {
        var dir = TestFiles.NewDir();
        var inputs = new[] { TestFiles.Image(dir, "a.png"), TestFiles.Image(dir, "b.png") };
        // Work folders live under this temp root; its listing before and after is compared to
        // prove that nothing is left behind.
        var stagingRoot = Path.Combine(Path.GetTempPath(), "LDConverter");
        var before = Directory.Exists(stagingRoot) ? Directory.GetDirectories(stagingRoot) : Array.Empty<string>();
        using var cancellation = new CancellationTokenSource();

        // The first progress report cancels the run.
        var (task, _) = await TestFiles.RunTask("jpg", inputs, progress: new CancelOnReport(cancellation), token: cancellation.Token);

        Assert.Equal(ConversionTaskStatus.Cancelled, task.Status);
        // Only the two inputs remain in the source folder, with no partial output.
        Assert.Equal(2, Directory.GetFiles(dir).Length);
        Assert.Equal(before, Directory.GetDirectories(stagingRoot));

        // LibreOffice çalışırken iptal: yedek dönüştürücülere geçilmez
        UsePath();
        // This token cancels after 500 ms while the configured soffice is converting; the task
        // must end Cancelled instead of trying another converter.
        using var whileConverting = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var (document, _) = await TestFiles.RunTask("pdf", new[] { TestFiles.Write(TestFiles.NewDir(), "eski.rtf", "{\\rtf1 x}") },
            preferences: new AppPreferences { CustomLibreOfficePath = Stub("bin/soffice.exe") }, token: whileConverting.Token);
        Assert.Equal(ConversionTaskStatus.Cancelled, document.Status);
        Assert.Equal(before, Directory.GetDirectories(stagingRoot));
    }

    /// <summary>
    /// Cancels the given source on any progress report, whether numeric or text.
    /// </summary>
    private sealed class CancelOnReport(CancellationTokenSource cancellation) : IProgress<double>, IProgress<string>
    {
        public void Report(double value) => cancellation.Cancel();
        public void Report(string value) => cancellation.Cancel();
    }
}
