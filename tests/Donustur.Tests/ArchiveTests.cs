/*
 * Round-trip tests of the archive actions run through the shared TestFiles helpers. Each test
 * builds a small tree with text files, a nested folder, an empty folder and a loose file. It then
 * runs an action and compares the result's contents with the source as a sorted list of strings
 * made by Tree. They cover default archive names, tar and gz files made by the external tar and
 * gzip tools, password-protected archives made with 7zz, and gathering a selection into a new
 * folder. The expected paths show the results next to the inputs inside dir.
 */
using Donustur.Core.Models;

namespace Donustur.Tests;

public class ArchiveTests
{
    /// <summary>
    /// Returns the temp folder, the "veri" folder inside it and the path of the loose "tek.txt".
    /// </summary>
    private static (string Dir, string Folder, string Loose) MakeInputs()
    {
        var dir = TestFiles.NewDir();
        TestFiles.Write(dir, "veri/a.txt", "alfa");
        TestFiles.Write(dir, "veri/alt/b.txt", "beta");
        // The empty folder checks that directory entries survive a round trip.
        Directory.CreateDirectory(Path.Combine(dir, "veri", "bos"));
        return (dir, Path.Combine(dir, "veri"), TestFiles.Write(dir, "tek.txt", "gevşek"));
    }

    /// <summary>
    /// Flattens a folder to sorted strings, files as "relative=content" and folders as "relative/",
    /// for example "veri/a.txt=alfa" and "veri/bos/"; the expected lists use '/', matching the
    /// separator that GetRelativePath returns on the platform the tests run on.
    /// </summary>
    private static string[] Tree(string root) => Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
        .Select(p => Path.GetRelativePath(root, p) + (File.Exists(p) ? "=" + File.ReadAllText(p) : "/")).Order().ToArray();

    [Theory]
    [InlineData("zip", "Arsiv.zip")]
    [InlineData("7z", "Arsiv.7z")]
    [InlineData("tar_gz", "Arsiv.tar.gz")]
    public async Task Archive_made_from_files_and_folders_extracts_back_the_same(string action, string name)
    {
        var (dir, folder, loose) = MakeInputs();
        // Two inputs, so the default name "Arsiv" plus the action's extension is expected.
        var archive = await TestFiles.RunSingle(action, folder, loose);
        Assert.Equal(Path.Combine(dir, name), archive);

        var extracted = await TestFiles.RunSingle("extract_folder", archive);

        // Extracting any of the three formats gives the folder "Arsiv", which shows that ".tar.gz"
        // is stripped as a whole.
        Assert.Equal(Path.Combine(dir, "Arsiv"), extracted);
        Assert.Equal(new[] { "tek.txt=gevşek", "veri/", "veri/a.txt=alfa", "veri/alt/", "veri/alt/b.txt=beta", "veri/bos/" }, Tree(extracted));
    }

    [Fact]
    public async Task Single_input_names_the_archive_and_tar_and_gz_extract()
    {
        var (dir, folder, loose) = MakeInputs();
        // A single folder input names the archive after the folder, and a single file names it
        // after the file without its extension.
        Assert.EndsWith("veri.zip", await TestFiles.RunSingle("zip", folder));
        Assert.EndsWith("tek.7z", await TestFiles.RunSingle("7z", loose));

        // A plain tar made by the system tar tool; -k keeps the loose file so it can still be
        // compared after gzip.
        TestFiles.Run("tar", $"-cf \"{dir}/paket.tar\" -C \"{dir}\" veri");
        TestFiles.Run("gzip", $"-k \"{loose}\"");
        // The tar.gz is renamed to .tgz to test the second name that selects the forward-only
        // reader.
        File.Move(await TestFiles.RunSingle("tar_gz", folder), Path.Combine(dir, "kutu.tgz"));

        // The tar holds "veri" below the extracted "paket" folder, and its tree must match the
        // source folder exactly.
        Assert.Equal(Tree(Path.Combine(dir, "veri")), Tree(Path.Combine(await TestFiles.RunSingle("extract_folder", dir + "/paket.tar"), "veri")));
        // A bare .gz extracts to a folder holding only the unpacked file.
        Assert.Equal(new[] { "tek.txt=gevşek" }, Tree(await TestFiles.RunSingle("extract_folder", loose + ".gz")));
        Assert.EndsWith("kutu", await TestFiles.RunSingle("extract_folder", dir + "/kutu.tgz"));
    }

    [Fact]
    public async Task Encrypted_archives_open_only_with_the_right_password()
    {
        var (dir, folder, loose) = MakeInputs();
        // One ZIP with AES-256 entry encryption and one 7z, both locked with the same password.
        foreach (var (name, args) in new[] { ("gizli.zip", "-tzip -mem=AES256"), ("gizli.7z", "-t7z") })
        {
            var archive = Path.Combine(dir, name);
            TestFiles.Run("7zz", $"a {args} -pSECRET -bso0 \"{archive}\" \"{loose}\"");

            // A wrong password and no password must both end the task as Failed, not with empty
            // output.
            var (wrong, _) = await TestFiles.RunTask("extract_folder", new[] { archive }, new ConversionOptions { ArchivePassword = "YANLIS" });
            var (missing, _) = await TestFiles.RunTask("extract_folder", new[] { archive });
            var (right, _) = await TestFiles.RunTask("extract_folder", new[] { archive }, new ConversionOptions { ArchivePassword = "SECRET" });

            Assert.Equal(ConversionTaskStatus.Failed, wrong.Status);
            Assert.Equal(ConversionTaskStatus.Failed, missing.Status);
            Assert.Equal(new[] { "tek.txt=gevşek" }, Tree(Assert.Single(right.OutputFiles)));
        }
    }

    [Fact]
    public async Task Copy_folder_gathers_files_and_folders_into_a_new_folder()
    {
        var (dir, folder, loose) = MakeInputs();
        var second = TestFiles.Write(dir, "iki.txt", "2");

        // Two loose files and one folder, given in this order, end up side by side in the new
        // folder.
        var collected = await TestFiles.RunSingle("copy_folder", loose, second, folder);

        Assert.Equal(Path.Combine(dir, "Yeni_Klasor"), collected);
        Assert.Equal(new[] { "iki.txt=2", "tek.txt=gevşek", "veri/", "veri/a.txt=alfa", "veri/alt/", "veri/alt/b.txt=beta", "veri/bos/" }, Tree(collected));
        // Gathering copies, so the source file is still in place.
        Assert.True(File.Exists(loose));
    }
}
