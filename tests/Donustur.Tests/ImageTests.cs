/*
 * Checks the image actions end to end. Each test builds small source images with the TestFiles
 * helpers in a fresh temp directory. It runs an action through the dispatcher, or calls the engine
 * directly, then reopens the outputs with Magick.NET or PdfPig to check format, size, metadata,
 * page count or quality. Because every directory is new, " (1)" suffixes on outputs come only from
 * files the same test created.
 */
using Donustur.Core.Models;
using Donustur.Core.Transactions;
using Donustur.Engine.Images;
using ImageMagick;
using UglyToad.PdfPig;

namespace Donustur.Tests;

public class ImageTests
{
    /// <summary>
    /// Each case converts a 40x30 JPEG, so the expected width stays 40 except for ico, where the
    /// output is expected to be 256 wide.
    /// </summary>
    [Theory]
    [InlineData("png", MagickFormat.Png, 40)]
    [InlineData("jpg", MagickFormat.Jpeg, 40)]
    [InlineData("webp", MagickFormat.WebP, 40)]
    [InlineData("avif", MagickFormat.Avif, 40)]
    [InlineData("ico", MagickFormat.Ico, 256)]
    [InlineData("bmp", MagickFormat.Bmp, 40)]
    [InlineData("tiff", MagickFormat.Tiff, 40)]
    [InlineData("gif", MagickFormat.Gif, 40)]
    public async Task Image_converts_to_each_format(string action, MagickFormat format, uint width)
    {
        var input = TestFiles.Image(TestFiles.NewDir(), "foto.jpeg");
        var output = await TestFiles.RunSingle(action, input);

        // The output keeps the input stem and takes the action id as its extension.
        Assert.EndsWith("foto." + action, output);
        using var image = new MagickImage(output);
        Assert.Equal(format, image.Format);
        Assert.Equal(width, image.Width);
    }

    [Fact]
    public async Task Format_outside_the_map_is_written_in_that_format()
    {
        var input = TestFiles.Image(TestFiles.NewDir(), "foto.png");
        using var transaction = new ExportTransaction();

        // Calls the engine directly with the action id "svg", which the test name says is outside
        // the format map, and expects a single output in that format.
        var output = Assert.Single(await new ImageMagickEngine().ConvertImagesAsync(new[] { input }, "svg", transaction, new ConversionOptions()));

        Assert.EndsWith("foto.svg", output);
        using var image = new MagickImage(output);
        Assert.Equal(MagickFormat.Svg, image.Format);
    }

    [Fact]
    public async Task Image_resize_keeps_aspect_and_strip_removes_metadata()
    {
        var dir = TestFiles.NewDir();
        var input = Path.Combine(dir, "yorum.png");
        // "plasma:" generates an 80x40 image, and the comment attribute is the metadata that
        // StripMetadata must remove.
        using (var source = new MagickImage("plasma:", 80, 40))
        {
            source.SetAttribute("comment", "gizli");
            source.Write(input);
        }

        var (task, _) = await TestFiles.RunTask("png", new[] { input }, new ConversionOptions { ResizeWidth = 20, StripMetadata = true });

        using var image = new MagickImage(task.OutputFiles[0]);
        // Keeping the aspect ratio, width 80 scaled to 20 is a factor of 1/4, so height 40 becomes
        // 10.
        Assert.Equal((20u, 10u), (image.Width, image.Height));
        Assert.Null(image.GetAttribute("comment"));
    }

    [Fact]
    public async Task Images_become_one_pdf_through_pdf_and_pdf_merge()
    {
        var dir = TestFiles.NewDir();
        var inputs = new[] { TestFiles.Image(dir, "a.png"), TestFiles.Image(dir, "b.png", color: "blue"), TestFiles.Image(dir, "c.png") };

        // Both actions run on the same three inputs in the same directory, so the second run's
        // output name collides with the first.
        foreach (var action in new[] { "pdf", "pdf_merge" })
        {
            var (task, _) = await TestFiles.RunTask(action, inputs);
            using var pdf = PdfDocument.Open(Assert.Single(task.OutputFiles));
            Assert.Equal(3, pdf.NumberOfPages);
            // PdfPig numbers pages from 1, so page 2 is the blue image in the middle.
            Assert.Single(pdf.GetPage(2).GetImages());
        }

        // The second run got the " (1)" suffix because the first run's
        // Birlestirilmis_Gorseller.pdf already existed.
        Assert.True(File.Exists(Path.Combine(dir, "Birlestirilmis_Gorseller (1).pdf")));
    }

    [Fact]
    public async Task Images_become_an_animated_gif()
    {
        var dir = TestFiles.NewDir();
        var output = await TestFiles.RunSingle("gif", TestFiles.Image(dir, "a.png"), TestFiles.Image(dir, "b.png", color: "blue"), TestFiles.Image(dir, "c.png", color: "green"));

        Assert.EndsWith("Animasyon.gif", output);
        using var frames = new MagickImageCollection(output);
        Assert.Equal(3, frames.Count);
        // GIF frame delays are counted in hundredths of a second, so 40 means 0.4 s per frame.
        Assert.Equal(40u, frames[0].AnimationDelay);
    }

    [Fact]
    public async Task Compress_keeps_the_format_and_lowers_quality()
    {
        var input = TestFiles.Image(TestFiles.NewDir(), "foto.jpg", 300, 200);
        var output = await TestFiles.RunSingle("compress_image", input);

        // The output uses the input's own name and folder, so it gets " (1)" instead of replacing
        // the source.
        Assert.EndsWith("foto (1).jpg", output);
        using var image = new MagickImage(output);
        Assert.Equal(MagickFormat.Jpeg, image.Format);
        // With no options or preferences set, 85 is the quality the compress action is expected to
        // write.
        Assert.Equal(85u, image.Quality);
        Assert.True(new FileInfo(output).Length < new FileInfo(input).Length);
    }

    [Fact]
    public async Task Default_image_quality_applies_only_while_the_task_keeps_85()
    {
        var dir = TestFiles.NewDir();
        var input = TestFiles.Image(dir, "foto.jpg", 100, 100);
        var preferences = new AppPreferences { DefaultImageQuality = 40 };

        // The first run keeps the default options, so the preference of 40 applies. The second run
        // sets ImageQuality to 70, which is not 85, so the task value wins over the preference.
        var (byPreference, _) = await TestFiles.RunTask("compress_image", new[] { input }, preferences: preferences);
        var (byTask, _) = await TestFiles.RunTask("compress_image", new[] { input }, new ConversionOptions { ImageQuality = 70 }, preferences);

        using var first = new MagickImage(byPreference.OutputFiles[0]);
        using var second = new MagickImage(byTask.OutputFiles[0]);
        Assert.Equal(40u, first.Quality);
        Assert.Equal(70u, second.Quality);
    }
}
