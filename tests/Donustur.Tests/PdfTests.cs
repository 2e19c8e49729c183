/*
 * Tests the PDF actions: merge, split, text and DOCX extraction, and page-to-image export. Source
 * PDFs are built with PdfSharpCore, with one line of text per page. Results are read back with
 * PdfPig so each page's text can be compared directly.
 */
using Donustur.Core.Models;
using Donustur.Engine.Documents;
using ImageMagick;
using UglyToad.PdfPig;

namespace Donustur.Tests;

public class PdfTests
{
    /// <summary>
    /// Returns one string per page in page order, and a page with only an image yields an empty
    /// string.
    /// </summary>
    private static string[] PageTexts(string pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPages().Select(p => p.Text).ToArray();
    }

    [Fact]
    public async Task Pdf_merge_joins_pdfs_and_images_in_order()
    {
        var dir = TestFiles.NewDir();
        var first = TestFiles.TextPdf(dir, "bir.pdf", "Birinci", "Ikinci");
        var second = TestFiles.TextPdf(dir, "iki.pdf", "Ucuncu");

        var merged = await TestFiles.RunSingle("pdf_merge", first, TestFiles.Image(dir, "resim.png"), second);

        Assert.EndsWith("Birlestirilmis_Belge.pdf", merged);
        // The PNG between the two PDFs becomes its own page, so its empty text sits between their
        // pages.
        Assert.Equal(new[] { "Birinci", "Ikinci", "", "Ucuncu" }, PageTexts(merged));
    }

    [Fact]
    public async Task Pdf_split_writes_one_pdf_per_page()
    {
        var input = TestFiles.TextPdf(TestFiles.NewDir(), "rapor.pdf", "Sayfa bir", "Sayfa iki");

        var (task, _) = await TestFiles.RunTask("pdf_split", new[] { input });

        // Page numbers are padded to two digits, and Order sorts the names so the order in which
        // outputs were produced does not matter.
        Assert.Equal(new[] { "rapor_Sayfa_01.pdf", "rapor_Sayfa_02.pdf" }, task.OutputFiles.Select(Path.GetFileName).Order());
        Assert.Equal(new[] { "Sayfa iki" }, PageTexts(task.OutputFiles.Single(f => f.EndsWith("02.pdf"))));
    }

    [Fact]
    public async Task Pdf_to_txt_writes_each_page_text()
    {
        var input = TestFiles.TextPdf(TestFiles.NewDir(), "rapor.pdf", "Merhaba dunya", "Son sayfa");

        var text = File.ReadAllText(await TestFiles.RunSingle("pdf_to_txt", input));

        Assert.Contains("--- Sayfa 1 ---", text);
        Assert.Contains("Merhaba dunya", text);
        // The second page's text must come after its header. IndexOf returns -1 when the text is
        // missing, so a missing "Son sayfa" also fails this check.
        Assert.True(text.IndexOf("Son sayfa") > text.IndexOf("--- Sayfa 2 ---"));
    }

    [Fact]
    public async Task Pdf_to_docx_keeps_the_text()
    {
        var input = TestFiles.TextPdf(TestFiles.NewDir(), "rapor.pdf", "Merhaba dunya", "Son sayfa");

        var docx = await TestFiles.RunSingle("pdf_to_docx", input);

        Assert.EndsWith("rapor.docx", docx);
        var text = DocxHelper.ExtractTextFromDocx(docx);
        Assert.Contains("Merhaba dunya", text);
        Assert.Contains("Son sayfa", text);
    }

    [Theory]
    [InlineData("pdf_to_images", ".png", MagickFormat.Png)]
    [InlineData("pdf_to_jpg", ".jpg", MagickFormat.Jpeg)]
    public async Task Pdf_to_images_extracts_embedded_images_and_draws_text_pages(string action, string ext, MagickFormat format)
    {
        var dir = TestFiles.NewDir();
        // The "pdf" action turns a 64x32 PNG into a PDF, so that PDF carries one embedded image of
        // a known size.
        var imagePdf = await TestFiles.RunSingle("pdf", TestFiles.Image(dir, "resim.png", 64, 32));
        var textPdf = TestFiles.TextPdf(dir, "metin.pdf", "Yalnizca metin");

        var (task, _) = await TestFiles.RunTask(action, new[] { imagePdf, textPdf });

        // Embedded images are named by page and image number. The text-only page has no image, so
        // the whole page is drawn instead.
        Assert.Equal(new[] { "metin_Sayfa_01" + ext, "resim_Sayfa01_Gorsel01" + ext }, task.OutputFiles.Select(Path.GetFileName).Order());
        using var embedded = new MagickImage(task.OutputFiles.Single(f => f.Contains("Gorsel")));
        using var drawn = new MagickImage(task.OutputFiles.Single(f => f.Contains("metin")));
        Assert.Equal((format, 64u, 32u), (embedded.Format, embedded.Width, embedded.Height));
        Assert.Equal((format, 1240u, 1754u), (drawn.Format, drawn.Width, drawn.Height));
        // More than two colours shows that the drawn page is not a flat blank image.
        Assert.True(drawn.TotalColors > 2);

        // Gömülü JPEG'in başlığı bozuk: görsel okunamaz, sayfa metin olarak çizilip başarı sayılmaz
        var brokenPdf = await TestFiles.RunSingle("pdf", TestFiles.Image(dir, "bozuk.jpg"));
        var bytes = File.ReadAllBytes(brokenPdf);
        // Clears 16 bytes from the first FF D8 FF, the JPEG start marker, so the embedded image
        // can no longer be decoded.
        bytes.AsSpan(bytes.AsSpan().IndexOf(new byte[] { 0xFF, 0xD8, 0xFF }), 16).Clear();
        File.WriteAllBytes(brokenPdf, bytes);
        var (broken, result) = await TestFiles.RunTask(action, new[] { brokenPdf });
        Assert.Equal(ConversionTaskStatus.Failed, broken.Status);
        // The message names the page, counted from 1, whose image could not be read.
        Assert.StartsWith("Sayfa 1 içindeki bir görsel okunamadı", result.ErrorMessage);
    }
}
