/*
 * Unit tests for the format catalog, the wheel geometry in WheelMath, size and percentage
 * formatting in FileUtils, and the JSON-backed history and preference stores. Catalog tests fix
 * both which action ids appear and their order for each kind of selection. Formatting tests switch
 * the current culture to invariant so decimal and thousands separators are predictable. Store
 * tests check results by opening a new store on the same file inside TestFiles.Eventually, which
 * allows the file to be written some time after the call returns.
 */
using System.Globalization;
using Donustur.Core.Catalog;
using Donustur.Core.Math;
using Donustur.Core.Models;
using Donustur.Core.Services;
using Donustur.Core.Utils;

namespace Donustur.Tests;

public class CoreTests
{
    /// <summary>
    /// Returns only the ids of the offered choices, in catalog order, for the given paths.
    /// </summary>
    private static string[] Ids(params string[] paths) => FormatCatalog.GetChoicesForFiles(paths).Select(c => c.Id).ToArray();

    [Fact]
    public void Catalog_offers_actions_for_each_kind_of_selection()
    {
        // A document selection gets document targets plus zip last.
        Assert.Equal(new[] { "pdf", "docx", "txt", "html", "zip" }, Ids("a.docx", "b.md"));
        Assert.Equal(new[] { "mp4", "mp3", "gif", "webm", "mkv", "compress_video" }, Ids("a.mov"));
        Assert.Equal(new[] { "mp3", "wav", "aac", "flac", "ogg", "compress_audio" }, Ids("a.flac", "b.wav"));
        Assert.Equal(new[] { "extract_folder", "zip", "7z", "tar_gz" }, Ids("a.tgz", "b.rar"));
        // An empty selection yields this fixed default list.
        Assert.Equal(new[] { "png", "jpg", "webp", "pdf", "mp3", "zip" }, Ids());
    }

    [Fact]
    public void Catalog_depends_on_count_folders_and_mixes()
    {
        // The upper-case JPEG alias still counts as an image: one image offers QR reading but not
        // GIF, while two images offer GIF and zip but no QR reading.
        var one = Ids("a.JPEG");
        Assert.Contains("qr_read", one);
        Assert.DoesNotContain("gif", one);
        var many = Ids("a.png", "b.heif");
        Assert.Contains("gif", many);
        Assert.Contains("zip", many);
        Assert.DoesNotContain("qr_read", many);

        // For one PDF, splitting is the second-to-last choice; for two PDFs, merging comes first
        // and splitting is gone.
        Assert.Equal("pdf_split", Ids("a.pdf")[^2]);
        Assert.Equal("pdf_merge", Ids("a.pdf", "b.pdf")[0]);
        Assert.DoesNotContain("pdf_split", Ids("a.pdf", "b.pdf"));

        var folder = TestFiles.NewDir();
        // Any folder, or a mix of kinds, gets archive actions plus copy_folder; an image plus a
        // PDF also gets pdf_merge.
        Assert.Equal(new[] { "zip", "7z", "tar_gz", "copy_folder" }, Ids(folder, "a.png"));
        Assert.Equal(new[] { "zip", "7z", "tar_gz", "pdf_merge", "copy_folder" }, Ids("a.png", "b.pdf"));
    }

    [Fact]
    public void NormalizeExtension_maps_aliases()
    {
        // Aliases fold to one id, case is ignored, ".tgz" maps to "gz", and an empty path gives
        // "".
        Assert.Equal(new[] { "jpg", "jpg", "heic", "md", "gz", "html", "tiff", "pdf", "" },
            new[] { "a.JPEG", "a.jpe", "a.heif", "a.markdown", "a.tgz", "a.htm", "a.TIF", "a.pdf", "" }.Select(FormatCatalog.NormalizeExtension));
        Assert.Equal("folder", FormatCatalog.NormalizeExtension(TestFiles.NewDir()));
        Assert.True(FormatCatalog.IsArchive("x.tgz"));
    }

    [Fact]
    public void WheelMath_maps_points_to_segments()
    {
        // Arguments are centre x, centre y, point x, point y and segment count; a point straight
        // above the centre falls in segment 0.
        Assert.Equal(0, WheelMath.GetSegmentIndex(100, 100, 100, 0, 6));
        // Segment 0 is centred at -90 degrees (straight up, with screen y growing downward); with
        // 6 segments of 60 degrees, segment 2 sits at -90 + 2·60 = 30.
        Assert.Equal(-90, WheelMath.GetSegmentCenterAngle(0, 6));
        Assert.Equal(30, WheelMath.GetSegmentCenterAngle(2, 6));
        // With 4 segments, segment 1 is centred at 0 degrees, so radius 50 around (100,100) lands
        // on (150,100).
        var point = WheelMath.GetPointOnCircle(100, 100, 50, WheelMath.GetSegmentCenterAngle(1, 4));
        Assert.Equal(150, point.X, 6);
        Assert.Equal(100, point.Y, 6);
    }

    [Fact]
    public void WheelMath_rejects_dead_zone_and_outside_and_goes_clockwise()
    {
        // Points 41 and 176 away from the centre are both rejected, so only a ring between an
        // inner and an outer radius counts; a count of 0 is rejected too.
        Assert.Equal(-1, WheelMath.GetSegmentIndex(0, 0, 0, -41, 4));
        Assert.Equal(-1, WheelMath.GetSegmentIndex(0, 0, 0, -176, 4));
        Assert.Equal(-1, WheelMath.GetSegmentIndex(0, 0, 0, -100, 0));
        // Up, right, down and left give 0, 1, 2 and 3, so the index grows clockwise on screen.
        Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { (0, -100), (100, 0), (0, 100), (-100, 0) }
            .Select(p => WheelMath.GetSegmentIndex(0, 0, p.Item1, p.Item2, 4)));
        // A point a little left of straight up still falls in segment 0, the segment centred on
        // up.
        Assert.Equal(0, WheelMath.GetSegmentIndex(0, 0, -20, -100, 4));
    }

    [Fact]
    public void FileUtils_formats_sizes_and_changes()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // 1536 / 1024 = 1.5, shown as KB with one decimal.
        Assert.Equal("1.5 KB", FileUtils.FormatBytes(1536));
        // The change from 200 to 150 is (150 − 200) / 200 = −25%.
        Assert.Equal("-25.0%", FileUtils.FormatPercentChange(200, 150));

        var dir = TestFiles.NewDir();
        var file = TestFiles.Write(dir, "a.txt", "12345");
        TestFiles.Write(dir, "sub/deep/b.txt", "123");
        // 5 bytes from the file plus 3 from the nested folder give 8; the missing file adds
        // nothing.
        Assert.Equal(8, FileUtils.CalculateTotalBytes(new[] { file, Path.Combine(dir, "sub"), Path.Combine(dir, "yok.txt") }));
    }

    [Fact]
    public void FileUtils_edges()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Zero prints "0 B" with no decimal, negatives keep their sign, 1023 stays in bytes, and
        // 2^50 stays in TB as 1,024.0 since TB is the largest unit used.
        Assert.Equal(new[] { "0 B", "-2.0 KB", "1,023.0 B", "1.0 KB", "1.0 MB", "1,024.0 TB" },
            new[] { 0, -2048, 1023, 1024, 1L << 20, 1L << 50 }.Select(FileUtils.FormatBytes));
        // A change from 0 prints "0%"; an unchanged size prints "0.0%", and growth carries a plus
        // sign.
        Assert.Equal("0%", FileUtils.FormatPercentChange(0, 500));
        Assert.Equal("+50.0%", FileUtils.FormatPercentChange(100, 150));
        Assert.Equal("0.0%", FileUtils.FormatPercentChange(100, 100));
    }

    [Fact]
    public async Task History_records_each_task_and_reloads()
    {
        var dir = TestFiles.NewDir();
        var path = Path.Combine(dir, "history.json");
        var history = new HistoryStore(path);
        var image = TestFiles.Image(dir, "a.png");

        // A successful conversion of a real PNG is recorded first.
        await TestFiles.RunTask("jpg", new[] { image }, history: history);
        TestFiles.Eventually(() => new HistoryStore(path).Entries.Count == 1);
        // A missing input fails, and that failure is also recorded.
        await TestFiles.RunTask("jpg", new[] { Path.Combine(dir, "yok.png") }, history: history);

        // Newest entries come first, so the later failure is at index 0.
        var failed = history.Entries[0];
        var done = history.Entries[1];
        Assert.False(failed.Success);
        Assert.False(string.IsNullOrEmpty(failed.ErrorMessage));
        Assert.True(done.Success);
        Assert.Equal("PNG → JPG", done.FormatSummary);
        // The entry records the input's size and the output path next to it.
        Assert.Equal(new FileInfo(image).Length, done.OriginalSizeBytes);
        Assert.Equal(Path.Combine(dir, "a.jpg"), Assert.Single(done.OutputFiles));

        TestFiles.Eventually(() => new HistoryStore(path).Entries.Count == 2);
        // A reload keeps the same order and ids.
        Assert.Equal(new[] { failed.Id, done.Id }, new HistoryStore(path).Entries.Select(e => e.Id));
    }

    [Fact]
    public void History_removes_clears_and_keeps_at_most_100()
    {
        var path = Path.Combine(TestFiles.NewDir(), "history.json");
        var history = new HistoryStore(path);
        var first = new HistoryEntry { Title = "ilk" };
        history.Add(first);
        TestFiles.Eventually(() => new HistoryStore(path).Entries.Count == 1);
        history.Add(new HistoryEntry { Title = "ikinci" });
        TestFiles.Eventually(() => new HistoryStore(path).Entries.Count == 2);
        history.Remove(first.Id);
        TestFiles.Eventually(() => new HistoryStore(path).Entries.Select(e => e.Title).SequenceEqual(new[] { "ikinci" }));
        history.Clear();
        TestFiles.Eventually(() => new HistoryStore(path).Entries.Count == 0);

        // With 105 adds and a cap of 100, the newest first: t104 down to t5 remain and t0–t4 are
        // dropped.
        for (int i = 0; i < 105; i++)
            history.Add(new HistoryEntry { Title = "t" + i });
        Assert.Equal(100, history.Entries.Count);
        Assert.Equal("t104", history.Entries[0].Title);
        Assert.Equal("t5", history.Entries[^1].Title);
        TestFiles.Eventually(() => new HistoryStore(path).Entries.Select(e => e.Title).SequenceEqual(history.Entries.Select(e => e.Title)));
    }

    [Fact]
    public void Preferences_start_with_defaults_and_reload_saved_values()
    {
        var path = Path.Combine(TestFiles.NewDir(), "preferences.json");
        var store = new PreferencesStore(path);
        // A new store on a missing file starts at quality 85 and mode "SameAsSource" and writes
        // the file.
        Assert.Equal(85, store.Current.DefaultImageQuality);
        Assert.Equal("SameAsSource", store.Current.OutputDirectoryMode);
        TestFiles.Eventually(() => File.Exists(path));

        // Many saves in quick succession; only the last one has to be what a reload sees.
        for (int quality = 10; quality < 60; quality++)
            store.Save(new AppPreferences { DefaultImageQuality = quality });
        store.Save(new AppPreferences { DefaultImageQuality = 60, OutputDirectoryMode = "Custom", CustomFfmpegPath = "/x/ffmpeg.exe" });
        TestFiles.Eventually(() => new PreferencesStore(path).Current.DefaultImageQuality == 60);
        var reloaded = new PreferencesStore(path).Current;
        Assert.Equal("Custom", reloaded.OutputDirectoryMode);
        Assert.Equal("/x/ffmpeg.exe", reloaded.CustomFfmpegPath);
    }
}
