/*
 * Tests of ConversionDispatcher: where results land, unique naming against overwriting, how the
 * destination folder is chosen, the zip fallback for mixed selections and the message for an empty
 * selection.
 */
using System.IO.Compression;
using Donustur.Core.Models;
using Donustur.Engine;

namespace Donustur.Tests;

public class DispatcherTests
{
    [Fact]
    public async Task Results_go_to_the_destination_with_unique_names_unless_overwriting()
    {
        var dir = TestFiles.NewDir();
        var target = TestFiles.NewDir();
        var input = TestFiles.Image(dir, "foto.png");
        // An existing "foto.jpg" with known content to collide with.
        File.WriteAllText(Path.Combine(target, "foto.jpg"), "eski");

        var (unique, _) = await TestFiles.RunTask("jpg", new[] { input }, new ConversionOptions { DestinationFolder = target });
        var (overwrite, _) = await TestFiles.RunTask("jpg", new[] { input }, new ConversionOptions { DestinationFolder = target, OverwriteExisting = true });

        // Without overwriting, the result gets " (1)" before the extension; with overwriting, the
        // old file is replaced.
        Assert.Equal(Path.Combine(target, "foto (1).jpg"), Assert.Single(unique.OutputFiles));
        Assert.Equal(Path.Combine(target, "foto.jpg"), Assert.Single(overwrite.OutputFiles));
        Assert.NotEqual("eski", File.ReadAllText(Path.Combine(target, "foto.jpg")));
        // The source folder holds only the input afterwards, so no work files are left beside it.
        Assert.Equal(new[] { "foto.png" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void Destination_follows_options_then_output_mode_then_source()
    {
        var dir = TestFiles.NewDir();
        var task = new ConversionTask { InputFiles = new[] { TestFiles.Write(dir, "a.txt", "a") } };
        var custom = Path.Combine(dir, "yeni", "cikti");

        // With default preferences the result goes next to the input.
        Assert.Equal(dir, ConversionDispatcher.ResolveDestinationFolder(task, new AppPreferences()));
        Assert.Equal(custom, ConversionDispatcher.ResolveDestinationFolder(task, new AppPreferences { OutputDirectoryMode = "Custom", CustomOutputDirectory = custom }));
        // The custom folder did not exist before and is created while it is resolved.
        Assert.True(Directory.Exists(custom));
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ConversionDispatcher.ResolveDestinationFolder(task, new AppPreferences { OutputDirectoryMode = "Desktop" }));

        // A per-task destination that does not exist is ignored and the source folder is used; an
        // existing one wins over the preference mode.
        task.Options.DestinationFolder = Path.Combine(dir, "yok");
        Assert.Equal(dir, ConversionDispatcher.ResolveDestinationFolder(task, new AppPreferences()));
        task.Options.DestinationFolder = custom;
        Assert.Equal(custom, ConversionDispatcher.ResolveDestinationFolder(task, new AppPreferences { OutputDirectoryMode = "Desktop" }));
    }

    [Fact]
    public async Task Other_actions_on_a_mix_fall_back_to_a_zip()
    {
        var dir = TestFiles.NewDir();
        var txt = TestFiles.Write(dir, "a.txt", "a");
        TestFiles.Write(dir, "klasor/b.txt", "b");

        // PDF cannot apply to a text file plus a folder, so the dispatcher falls back to a zip
        // named "Arsiv.zip".
        var zip = await TestFiles.RunSingle("pdf", txt, Path.Combine(dir, "klasor"));

        Assert.Equal(Path.Combine(dir, "Arsiv.zip"), zip);
        using var archive = ZipFile.OpenRead(zip);
        // Directory entries have zero length and are filtered out, leaving only the files with '/'
        // paths.
        Assert.Equal(new[] { "a.txt", "klasor/b.txt" }, archive.Entries.Where(e => e.Length > 0).Select(e => e.FullName).Order());
    }

    [Fact]
    public async Task Empty_selection_fails_with_its_message()
    {
        // An empty input list makes the task fail with this exact message.
        var (task, result) = await TestFiles.RunTask("zip", Array.Empty<string>());

        Assert.Equal(ConversionTaskStatus.Failed, task.Status);
        Assert.Equal("İşlenecek dosya bulunamadı.", result.ErrorMessage);
    }
}
