/*
 * Tests of document conversion. A generated .docx is turned into PDF and plain text, and their
 * text is read back. A .txt and a .md are converted to HTML, where the text input gives output
 * mentioning LibreOffice and the Markdown input gives real heading and bold markup. Converting
 * .txt to .txt makes a copy with a unique name.
 */
using Donustur.Engine.Documents;
using UglyToad.PdfPig;

namespace Donustur.Tests;

public class DocumentTests
{
    [Fact]
    public async Task Documents_convert_through_libreoffice()
    {
        var dir = TestFiles.NewDir();
        var docx = Path.Combine(dir, "mektup.docx");
        // One page with two lines, later checked for surviving Turkish characters.
        DocxHelper.CreateDocxFromPages(docx, new[] { "Merhaba Dünya\nİkinci satır" });

        var pdf = await TestFiles.RunSingle("pdf", docx);
        var txt = await TestFiles.RunSingle("txt", docx);

        using var document = PdfDocument.Open(pdf);
        Assert.Contains("Merhaba Dünya", document.GetPage(1).Text);
        // Trim allows surrounding whitespace or line endings added by the conversion.
        Assert.Equal("Merhaba Dünya\nİkinci satır", File.ReadAllText(txt).Trim());
    }

    [Fact]
    public async Task Engine_order_libreoffice_then_pandoc_for_markdown_and_same_format_copied()
    {
        var dir = TestFiles.NewDir();
        var txt = TestFiles.Write(dir, "not.txt", "Düz metin");
        var md = TestFiles.Write(dir, "oku.md", "# Başlık\n\nBir **kalın** söz.");

        var fromTxt = File.ReadAllText(await TestFiles.RunSingle("html", txt));
        var fromMd = File.ReadAllText(await TestFiles.RunSingle("html", md));
        var copy = await TestFiles.RunSingle("txt", txt);

        Assert.Contains("LibreOffice", fromTxt);
        Assert.Contains("Düz metin", fromTxt);
        Assert.Contains(">Başlık</h1>", fromMd);
        Assert.Contains("<strong>kalın</strong>", fromMd);
        // Same format in and out copies the file under a unique name next to the source.
        Assert.Equal(Path.Combine(dir, "not (1).txt"), copy);
        Assert.Equal("Düz metin", File.ReadAllText(copy));
    }
}
