/*
 * Builds and reads minimal DOCX packages by working directly on the ZIP archive and the
 * WordprocessingML XML, with no Office library involved. CreateDocxFromPages writes three entries
 * through WriteZipText: the content-types list, the root relationship pointing at
 * word/document.xml, and the document body. In the body, every source line becomes one paragraph
 * after SanitizeXmlChars and escaping. ExtractTextFromDocx goes the other way: it opens only
 * word/document.xml and flattens its paragraphs, text runs, tabs and breaks into plain text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace Donustur.Engine.Documents;

/// <summary>
/// Ham DOCX XML dosyaları oluşturmak ve içinden metinleri ayıklamak için offline statik araç.
/// </summary>
public static class DocxHelper
{
    /// <summary>
    /// Metin sayfaları ile minimum uyumlu, Word ile tam okunabilir .docx paketi üretir.
    /// </summary>
    public static void CreateDocxFromPages(string outputPath, IReadOnlyList<string> pages)
    {
        // Any existing file at outputPath is removed first, so the archive starts from an empty
        // file.
        if (File.Exists(outputPath)) File.Delete(outputPath);

        using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
        using var archive = new ZipArchive(fs, ZipArchiveMode.Create);

        // 1. [Content_Types].xml
        WriteZipText(archive, "[Content_Types].xml", @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types"">
  <Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/>
  <Default Extension=""xml"" ContentType=""application/xml""/>
  <Override PartName=""/word/document.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml""/>
</Types>");

        // 2. _rels/.rels
        WriteZipText(archive, "_rels/.rels", @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">
  <Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"" Target=""word/document.xml""/>
</Relationships>");

        // 3. word/document.xml
        var sb = new StringBuilder();
        sb.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>");
        sb.AppendLine(@"<w:document xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main"">");
        sb.AppendLine(@"  <w:body>");

        for (int i = 0; i < pages.Count; i++)
        {
            string pageText = SanitizeXmlChars(pages[i] ?? string.Empty);
            // Line endings are normalised to \n before splitting, so "a\r\nb\rc" gives three lines
            // a, b and c, each becoming its own paragraph. An empty line still yields an empty
            // w:p, which keeps blank lines visible in Word.
            var lines = pageText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var line in lines)
            {
                // Sanitising runs before escaping. Characters XML cannot hold are dropped first,
                // then SecurityElement.Escape turns &, <, >, quotes and apostrophes into entities
                // so the text cannot break the surrounding markup.
                string escapedLine = System.Security.SecurityElement.Escape(line) ?? string.Empty;
                sb.AppendLine(@"    <w:p>");
                if (!string.IsNullOrEmpty(escapedLine))
                {
                    // xml:space="preserve" keeps leading and trailing spaces of the run instead of
                    // letting the reader collapse them.
                    sb.AppendLine($@"      <w:r><w:t xml:space=""preserve"">{escapedLine}</w:t></w:r>");
                }
                sb.AppendLine(@"    </w:p>");
            }

            // The page-break paragraph is written only between pages, so two pages give one break
            // and a single page gives none.
            if (i < pages.Count - 1)
            {
                sb.AppendLine(@"    <w:p><w:r><w:br w:type=""page""/></w:r></w:p>"); // Sayfa kesmesi
            }
        }

        sb.AppendLine(@"  </w:body>");
        sb.AppendLine(@"</w:document>");

        WriteZipText(archive, "word/document.xml", sb.ToString());
    }

    /// <summary>
    /// DOCX (OpenXML) içinden temiz metinsel çıktıyı XML ağacı üzerinden sıyırarak okur.
    /// </summary>
    public static string ExtractTextFromDocx(string docxPath)
    {
        using var fs = File.OpenRead(docxPath);
        using var archive = new ZipArchive(fs, ZipArchiveMode.Read);

        // Only the main document part is read, so text held in other package parts is not
        // included.
        var docEntry = archive.GetEntry("word/document.xml");
        if (docEntry == null) throw new InvalidOperationException("Geçerli bir DOCX belgesi değil (word/document.xml bulunamadı).");

        using var stream = docEntry.Open();
        var doc = XDocument.Load(stream);
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        var sb = new StringBuilder();
        // Each w:p becomes one output line: w:t values are joined in document order, w:tab becomes
        // a tab and w:br a line break. As a result, the page-break paragraph written by
        // CreateDocxFromPages comes back as two consecutive line endings.
        foreach (var para in doc.Descendants(w + "p"))
        {
            var lineSb = new StringBuilder();
            foreach (var node in para.Descendants())
            {
                if (node.Name == w + "t")
                {
                    lineSb.Append(node.Value);
                }
                else if (node.Name == w + "tab")
                {
                    lineSb.Append('\t');
                }
                else if (node.Name == w + "br")
                {
                    lineSb.AppendLine();
                }
            }
            sb.AppendLine(lineSb.ToString());
        }

        return sb.ToString();
    }

    private static void WriteZipText(ZipArchive archive, string entryName, string content)
    {
        // The content is trimmed so the XML declaration is the very first thing in the entry.
        // UTF8Encoding(false) writes no byte order mark, which matches the UTF-8 declared in every
        // part.
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content.Trim());
    }

    private static string SanitizeXmlChars(string input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        var sb = new StringBuilder(input.Length);
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (c == '\t' || c == '\n' || c == '\r' || (c >= ' ' && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD))
            {
                sb.Append(c);
            }
            else if (char.IsSurrogatePair(input, i))
            {
                sb.Append(c).Append(input[++i]); // Temel düzlem dışı karakter (ör. emoji) iki yarısıyla korunur
            }
        }
        return sb.ToString();
    }
}
