using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace zenroZo.AiDocs;

/// <summary>
/// A small Word (.docx) writer for the printed acts and reports: paragraphs of runs and plain
/// tables on an A4 portrait page, Times New Roman 12 pt unless a size is given. The package holds
/// only the parts Word needs: content types, relationships, document and default styles.
/// Units: font sizes in points, spacing after a paragraph in points, first-line indent and table
/// column widths in millimetres. The text width is 165 mm (margins: left 30, right 15).
/// </summary>
public sealed class DocxWriter
{
    public enum Align { Left, Center, Right, Both }

    /// <summary>A piece of paragraph text with its own character formatting.</summary>
    public sealed class Run
    {
        internal readonly string Text;
        internal readonly bool Bold, Italic, Underline;

        public Run(string text, bool bold = false, bool italic = false, bool underline = false)
        {
            Text = text ?? "";
            Bold = bold;
            Italic = italic;
            Underline = underline;
        }
    }

    private const string Ns = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private readonly StringBuilder _body = new StringBuilder();
    // Word ends a document with a paragraph, so one is added at save when a table is last.
    private bool _tableLast;
    // PNG pictures, stored as word/media/image{n}.png with relationship ids rId{n+1}.
    private readonly List<byte[]> _images = new List<byte[]>();

    public void Paragraph(string text, bool bold = false, Align align = Align.Left, int size = 0,
        int after = 0, bool italic = false, int first = 0)
    {
        P(new[] { new Run(text, bold, italic) }, align, after, first, size);
    }

    public void Paragraph(Run[] runs, Align align = Align.Left, int after = 0, int first = 0)
    {
        P(runs, align, after, first, 0);
    }

    /// <summary>
    /// A table with fixed column widths (mm). The header row is bold, centred and repeated on each
    /// page; align gives each column's alignment (Left where missing); sz is the font size in
    /// points, 0 for the document's 12 pt.
    /// </summary>
    public void Table(List<string[]> rows, double[] widths, bool header = false, bool borders = true,
        Align[]? align = null, int sz = 0)
    {
        var b = _body;
        string edge = borders ? "w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"auto\"" : "w:val=\"nil\"";
        b.Append("<w:tbl><w:tblPr><w:tblW w:w=\"").Append(Twips(widths.Sum())).Append("\" w:type=\"dxa\"/><w:tblBorders>");
        foreach (string e in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
            b.Append("<w:").Append(e).Append(' ').Append(edge).Append("/>");
        b.Append("</w:tblBorders><w:tblLayout w:type=\"fixed\"/></w:tblPr><w:tblGrid>");
        foreach (double w in widths) b.Append("<w:gridCol w:w=\"").Append(Twips(w)).Append("\"/>");
        b.Append("</w:tblGrid>");
        for (int r = 0; r < rows.Count; r++)
        {
            bool head = header && r == 0;
            b.Append(head ? "<w:tr><w:trPr><w:tblHeader/></w:trPr>" : "<w:tr>");
            for (int c = 0; c < widths.Length; c++)
            {
                string text = c < rows[r].Length ? rows[r][c] ?? "" : "";
                Align a = head ? Align.Center : align != null && c < align.Length ? align[c] : Align.Left;
                b.Append("<w:tc><w:tcPr><w:tcW w:w=\"").Append(Twips(widths[c])).Append("\" w:type=\"dxa\"/></w:tcPr>");
                P(new[] { new Run(text, head) }, a, 0, 0, sz);
                b.Append("</w:tc>");
            }
            b.Append("</w:tr>");
        }
        b.Append("</w:tbl>");
        _tableLast = true;
    }

    /// <summary>A PNG picture in its own paragraph, widthMm × heightMm on the page.</summary>
    public void Image(byte[] png, double widthMm, double heightMm, Align align = Align.Center)
    {
        _images.Add(png);
        int n = _images.Count;
        string cx = Math.Round(widthMm * 36000).ToString(CultureInfo.InvariantCulture);
        string cy = Math.Round(heightMm * 36000).ToString(CultureInfo.InvariantCulture);
        _body.Append("<w:p><w:pPr><w:jc w:val=\"").Append(align == Align.Center ? "center" : align == Align.Right ? "right" : "left")
            .Append("\"/></w:pPr><w:r><w:drawing><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\"><wp:extent cx=\"").Append(cx)
            .Append("\" cy=\"").Append(cy).Append("\"/><wp:docPr id=\"").Append(n).Append("\" name=\"Рисунок ").Append(n).Append("\"/>")
            .Append("<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">")
            .Append("<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:nvPicPr><pic:cNvPr id=\"").Append(n)
            .Append("\" name=\"image").Append(n).Append(".png\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"rId").Append(n + 1)
            .Append("\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"").Append(cx)
            .Append("\" cy=\"").Append(cy).Append("\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic>")
            .Append("</wp:inline></w:drawing></w:r></w:p>");
        _tableLast = false;
    }

    public void Save(string path)
    {
        string body = _body.ToString() + (_tableLast ? "<w:p/>" : "");
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        Part(zip, "[Content_Types].xml",
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Default Extension=\"png\" ContentType=\"image/png\"/>"
            + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
            + "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>"
            + "</Types>");
        Part(zip, "_rels/.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
            + "</Relationships>");
        Part(zip, "word/_rels/document.xml.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>"
            + string.Concat(_images.Select((_, i) => "<Relationship Id=\"rId" + (i + 2) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/image" + (i + 1) + ".png\"/>"))
            + "</Relationships>");
        for (int i = 0; i < _images.Count; i++)
        {
            using var img = zip.CreateEntry("word/media/image" + (i + 1) + ".png").Open();
            img.Write(_images[i], 0, _images[i].Length);
        }
        // Defaults for every paragraph: Times New Roman 12 pt, Russian, single spacing, no space after.
        Part(zip, "word/styles.xml",
            "<w:styles xmlns:w=\"" + Ns + "\"><w:docDefaults><w:rPrDefault><w:rPr>"
            + "<w:rFonts w:ascii=\"Times New Roman\" w:hAnsi=\"Times New Roman\" w:eastAsia=\"Times New Roman\" w:cs=\"Times New Roman\"/>"
            + "<w:sz w:val=\"24\"/><w:szCs w:val=\"24\"/><w:lang w:val=\"ru-RU\" w:eastAsia=\"ru-RU\" w:bidi=\"ar-SA\"/>"
            + "</w:rPr></w:rPrDefault><w:pPrDefault><w:pPr><w:spacing w:after=\"0\" w:line=\"240\" w:lineRule=\"auto\"/>"
            + "</w:pPr></w:pPrDefault></w:docDefaults></w:styles>");
        // A4 portrait, margins 20 mm top and bottom, 30 mm left, 15 mm right.
        Part(zip, "word/document.xml",
            "<w:document xmlns:w=\"" + Ns + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\""
            + " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"><w:body>" + body
            + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/>"
            + "<w:pgMar w:top=\"1134\" w:right=\"850\" w:bottom=\"1134\" w:left=\"1701\" w:header=\"709\" w:footer=\"709\" w:gutter=\"0\"/>"
            + "</w:sectPr></w:body></w:document>");
    }

    private void P(Run[] runs, Align align, int after, int first, int size)
    {
        var b = _body;
        b.Append("<w:p><w:pPr>");
        if (after > 0) b.Append("<w:spacing w:after=\"").Append(after * 20).Append("\"/>");
        if (first > 0) b.Append("<w:ind w:firstLine=\"").Append(Twips(first)).Append("\"/>");
        b.Append("<w:jc w:val=\"").Append(align switch
        {
            Align.Center => "center",
            Align.Right => "right",
            Align.Both => "both",
            _ => "left"
        }).Append("\"/></w:pPr>");
        foreach (var r in runs)
        {
            if (r == null || r.Text == "") continue;
            b.Append("<w:r><w:rPr>");
            if (r.Bold) b.Append("<w:b/><w:bCs/>");
            if (r.Italic) b.Append("<w:i/><w:iCs/>");
            if (size > 0) b.Append("<w:sz w:val=\"").Append(size * 2).Append("\"/><w:szCs w:val=\"").Append(size * 2).Append("\"/>");
            if (r.Underline) b.Append("<w:u w:val=\"single\"/>");
            b.Append("</w:rPr>");
            // Each line break of the text becomes <w:br/>.
            string[] lines = r.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) b.Append("<w:br/>");
                if (lines[i] != "") b.Append("<w:t xml:space=\"preserve\">").Append(Esc(lines[i])).Append("</w:t>");
            }
            b.Append("</w:r>");
        }
        b.Append("</w:p>");
        _tableLast = false;
    }

    private static string Twips(double mm) =>
        Math.Round(mm * 1440 / 25.4).ToString(CultureInfo.InvariantCulture);

    /// <summary>XML-escapes the text and drops characters XML cannot hold (control characters).</summary>
    private static string Esc(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (c == '&') sb.Append("&amp;");
            else if (c == '<') sb.Append("&lt;");
            else if (c == '>') sb.Append("&gt;");
            else if (XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    private static void Part(ZipArchive zip, string name, string xml)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n");
        w.Write(xml);
    }
}
