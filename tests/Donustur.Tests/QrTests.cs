/*
 * Round-trips a string with Turkish letters and a URL through QrEngine. Generation writes a PNG
 * into the transaction's staging directory. Reading, either through the engine or through the
 * qr_read action on an image or a PDF, must return the same string.
 */
using Donustur.Core.Models;
using Donustur.Core.Transactions;
using Donustur.Engine.Qr;

namespace Donustur.Tests;

public class QrTests
{
    private const string Text = "Dönüştür: çğıöşü ÇĞİÖŞÜ https://ornek.com.tr/yol?a=1";

    [Fact]
    public void GenerateQrCode_writes_a_readable_png_into_staging()
    {
        var engine = new QrEngine();
        using var transaction = new ExportTransaction(TestFiles.NewDir());

        var path = engine.GenerateQrCode(Text, transaction);

        // The code is written into the staging directory, named with a six-character lowercase hex
        // suffix.
        Assert.Equal(transaction.StagingDirectory, Path.GetDirectoryName(path));
        Assert.Matches(@"^Karekod_[0-9a-f]{6}\.png$", Path.GetFileName(path));
        Assert.Equal(Text, engine.ReadQrCode(path));
    }

    [Fact]
    public async Task Qr_read_decodes_images_and_pdfs_and_fails_without_a_code()
    {
        var dir = TestFiles.NewDir();
        using var transaction = new ExportTransaction(dir);
        var png = Path.Combine(dir, "kod.png");
        // Moves the file out of staging so the PNG becomes an ordinary input named kod.png.
        File.Move(new QrEngine().GenerateQrCode(Text, transaction, 300), png);
        var pdf = await TestFiles.RunSingle("pdf", png);

        foreach (var input in new[] { png, pdf })
        {
            var (task, _) = await TestFiles.RunTask("qr_read", new[] { input });
            Assert.Equal(ConversionTaskStatus.Completed, task.Status);
            Assert.Equal(Text, task.CurrentStatusMessage);
            var txt = Assert.Single(task.OutputFiles);
            Assert.Equal(Text, File.ReadAllText(txt));
        }
        // Both runs name their text output after the stem kod, so the second output gets the "
        // (1)" suffix.
        Assert.True(File.Exists(Path.Combine(dir, "kod_QR (1).txt")));

        // A plasma image holds no code, so the task is expected to fail with the message below.
        var (none, result) = await TestFiles.RunTask("qr_read", new[] { TestFiles.Image(dir, "bos.png") });
        Assert.Equal(ConversionTaskStatus.Failed, none.Status);
        Assert.Equal("Seçilen dosyada okunabilir bir QR kod veya barkod bulunamadı.", result.ErrorMessage);
    }
}
