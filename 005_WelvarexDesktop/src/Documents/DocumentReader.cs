/*
 * Turns an attachment on disk into content for the in-app viewer. KindOf picks a renderer from the
 * extension or MIME type. Read dispatches to the text, Word or PDF reader and turns any failure
 * other than cancellation into an empty result with a notice; ReadAsync runs Read on the thread
 * pool. Text is read up to a byte cap, cut so no UTF-8 sequence is split, then decoded by BOM,
 * strict UTF-8, code page 1251 or Latin-1. Word files become paragraph and table-row blocks from
 * their main XML part, and PDFs become one trimmed text string per page up to a page cap.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Welvarex.Desktop.Documents;

/// <summary>A rendered paragraph or list item; <see cref="Bullet"/> marks a bulleted item.</summary>
public sealed record DocumentBlock(string Text, int Level = 0, bool Bold = false, bool Bullet = false);

/// <summary>
/// The renderable content of an attachment.
/// <list type="bullet">
/// <item>text / csv / json / xml: <see cref="Text"/>;</item>
/// <item>Word (.docx): <see cref="Blocks"/> with headings, bullets, tables;</item>
/// <item>PDF: <see cref="Pages"/> (content-order text pages from PdfPig);</item>
/// <item>image: the caller loads the file itself.</item>
/// </list>
/// <see cref="Notice"/> explains a limitation (too large, scanned PDF) next to the file.
/// </summary>
public sealed record DocumentContent(
    DocumentKind Kind,
    string Title,
    string? Text,
    IReadOnlyList<DocumentBlock> Blocks,
    IReadOnlyList<string> Pages,
    string? Notice = null)
{
    /// <summary>
    /// Used for images, unsupported types, size limits and read failures; Text is null and both
    /// lists are empty.
    /// </summary>
    public static DocumentContent Empty(DocumentKind kind, string title, string? notice = null)
        => new(kind, title, null, [], [], notice);
}

/// <summary>Extracts readable content from message attachments for the in-app viewer.</summary>
public static class DocumentReader
{
    /// <summary>
    /// Extensions are matched without regard to case. A match only yields Text if the earlier
    /// image, PDF and Word tests in KindOf did not match first.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".md", ".csv", ".tsv", ".json", ".xml", ".yml", ".yaml", ".ini",
        ".cfg", ".conf", ".eml", ".sql", ".css", ".js", ".ts", ".cs", ".py", ".java", ".html", ".htm"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico"
    };

    /// <summary>Text files larger than this are truncated (a status note is shown).</summary>
    public const long MaxTextBytes = 2 * 1024 * 1024;

    /// <summary>Packages (docx/pdf) larger than this are not rendered; open the file instead.</summary>
    public const long MaxPackageBytes = 50 * 1024 * 1024;

    /// <summary>PDFs are rendered page by page; pages beyond this are not shown.</summary>
    public const int MaxPdfPages = 200;

    /// <summary>DOCX body namespace.</summary>
    private static readonly XNamespace W =
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>Maps a file name and MIME type to the renderer that handles it.</summary>
    public static DocumentKind KindOf(string fileName, string contentType)
    {
        // Tests run in a fixed order (image, PDF, Word, text), and the first match wins. For
        // example, "report.txt" sent as "application/pdf" is treated as a PDF. A name without a
        // dot has an empty extension, which matches no set.
        var extension = Path.GetExtension(fileName);
        var type = (contentType ?? string.Empty).ToLowerInvariant();
        if (ImageExtensions.Contains(extension) || type is "image/png" or "image/jpeg" or "image/gif"
            or "image/bmp" or "image/webp" or "image/x-icon")
        {
            return DocumentKind.Image;
        }

        if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase) || type == "application/pdf")
        {
            return DocumentKind.Pdf;
        }

        if (extension.Equals(".docx", StringComparison.OrdinalIgnoreCase) ||
            type == "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
        {
            return DocumentKind.Word;
        }

        if (TextExtensions.Contains(extension) || type.StartsWith("text/", StringComparison.Ordinal) ||
            type is "application/json" or "application/xml")
        {
            return DocumentKind.Text;
        }

        return DocumentKind.Unsupported;
    }

    /// <summary>True when the app can show this file itself.</summary>
    public static bool CanView(string fileName, string contentType) => KindOf(fileName, contentType) != DocumentKind.Unsupported;

    /// <summary>Reads the attachment on a worker thread; damaged/encrypted files get a notice.</summary>
    public static Task<DocumentContent> ReadAsync(string path, string fileName, string contentType,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Read(path, fileName, contentType), cancellationToken);

    /// <summary>Reads the attachment. Damaged/encrypted files get a notice.</summary>
    public static DocumentContent Read(string path, string fileName, string contentType)
    {
        // Kind is computed outside the try, so the failure result can still carry it.
        var kind = KindOf(fileName, contentType);
        try
        {
            return kind switch
            {
                DocumentKind.Text => ReadText(path, fileName),
                DocumentKind.Word => ReadWord(path, fileName),
                DocumentKind.Pdf => ReadPdf(path, fileName),
                DocumentKind.Image => DocumentContent.Empty(kind, fileName),
                _ => DocumentContent.Empty(kind, fileName,
                    "This file type cannot be shown here. Use Open to view it in another application.")
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A damaged or protected file must never take down the viewer.
            return DocumentContent.Empty(kind, fileName,
                "The file could not be read (" + exception.GetType().Name +
                "). It may be damaged or protected; use Open to try another application.");
        }
    }

    private static DocumentContent ReadText(string path, string fileName)
    {
        var info = new FileInfo(path);
        // The length is read once before opening. ReadExactly must then fill the whole buffer or
        // throw, and Read turns that exception into a notice.
        var truncated = info.Length > MaxTextBytes;
        byte[] buffer;
        using (var stream = File.OpenRead(path))
        {
            buffer = new byte[Math.Min(info.Length, MaxTextBytes)];
            stream.ReadExactly(buffer);
        }

        // Only a truncated buffer can end mid-character, so trailing partial UTF-8 bytes are
        // dropped only in that case.
        var text = Decode(truncated ? buffer[..Utf8CompleteLength(buffer)] : buffer);
        return new DocumentContent(DocumentKind.Text, fileName, text, [], [],
            truncated ? $"Only the first {MaxTextBytes / (1024 * 1024)} MB are shown." : null);
    }

    /// <summary>Length of the data without a UTF-8 sequence cut off at its end; UTF-16 data is kept whole.</summary>
    private static int Utf8CompleteLength(byte[] data)
    {
        // A UTF-16 byte-order mark means the bytes are not UTF-8, so nothing is cut.
        if (data.Length >= 2 && ((data[0] == 0xFF && data[1] == 0xFE) || (data[0] == 0xFE && data[1] == 0xFF)))
        {
            return data.Length;
        }

        // Walks back at most three bytes, skipping continuation bytes (10xxxxxx) until it finds a
        // lead byte, whose value gives its sequence length. For example, an ending of E2 82 finds
        // lead E2 at back 2, which needs 3 bytes, so 2 bytes are cut. An ending of E2 82 AC needs
        // 3 at back 3, so the buffer is kept whole.
        for (var back = 1; back <= Math.Min(3, data.Length); back++)
        {
            var value = data[^back];
            if ((value & 0xC0) == 0x80)
            {
                continue;
            }

            // An ASCII byte gives need 1, which never exceeds back, so nothing is cut.
            var need = value >= 0xF0 ? 4 : value >= 0xE0 ? 3 : value >= 0xC0 ? 2 : 1;
            return need > back ? data.Length - back : data.Length;
        }

        // Reached when the buffer is empty (the loop never runs) or its last three bytes are all
        // continuation bytes; the data is then kept whole.
        return data.Length;
    }

    /// <summary>Decodes text honouring a BOM, UTF-8, UTF-16, Windows-1251 and a Latin-1 fallback.</summary>
    public static string Decode(byte[] data)
    {
        // A byte-order mark decides the encoding and is left out of the returned string.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);
        }

        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        }

        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        }

        try
        {
            // Strict decoding throws on any invalid sequence instead of inserting replacement
            // characters; that exception is what leads to the single-byte fallbacks.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            // Usually a legacy Cyrillic single-byte encoding written by old mail clients.
            try
            {
                // Code page 1251 can be obtained only after the code-pages provider is registered;
                // this runs on every fallback.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(1251).GetString(data);
            }
            catch (ArgumentException)
            {
                // Latin-1 maps each byte value to one character, so any input decodes.
                return Encoding.Latin1.GetString(data);
            }
        }
    }

    private static DocumentContent ReadWord(string path, string fileName)
    {
        // The size is checked before the archive is opened, so oversized packages are never
        // parsed.
        if (new FileInfo(path).Length > MaxPackageBytes)
        {
            return DocumentContent.Empty(DocumentKind.Word, fileName,
                "The document is too large to show here. Use Open.");
        }

        using var archive = ZipFile.OpenRead(path);
        // Only the main document part is read. If it is missing, the exception ends up as Read's
        // failure notice.
        var entry = archive.GetEntry("word/document.xml") ?? throw new InvalidDataException("word/document.xml is missing");
        XDocument document;
        using (var stream = entry.Open())
        {
            document = XDocument.Load(stream);
        }

        var blocks = new List<DocumentBlock>();
        // Only direct children of the body are visited: paragraphs and tables. Other wrappers at
        // that level are skipped along with their content.
        var body = document.Root?.Element(W + "body") ?? throw new InvalidDataException("no body");
        foreach (var node in body.Elements())
        {
            if (node.Name == W + "p")
            {
                AddParagraph(blocks, node);
            }
            else if (node.Name == W + "tbl")
            {
                foreach (var row in node.Elements(W + "tr"))
                {
                    // Each cell joins its non-empty paragraphs with spaces; Descendants also picks
                    // up nested tables. Cells are joined with a spaced bar, so "Name", "", "Qty"
                    // gives "Name   |      |   Qty". Rows whose cells are all empty are dropped.
                    var cells = row.Elements(W + "tc")
                        .Select(cell => string.Join(" ",
                            cell.Descendants(W + "p").Select(ParagraphText).Where(text => text.Length > 0)))
                        .ToList();
                    if (cells.Any(cell => cell.Length > 0))
                    {
                        blocks.Add(new DocumentBlock(string.Join("   |   ", cells)));
                    }
                }
            }
        }

        // This notice also covers a body made up only of empty paragraphs, since no spacer is
        // added before any text.
        var notice = blocks.Count == 0 ? "The document has no text." : null;
        return new DocumentContent(DocumentKind.Word, fileName, null, blocks, [], notice);
    }

    private static void AddParagraph(List<DocumentBlock> blocks, XElement paragraph)
    {
        var text = ParagraphText(paragraph);
        var style = paragraph.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val")?.Value ?? string.Empty;
        // Heading style ids map to levels 1 to 3. "Heading2" gives 2, "Heading5" is clamped to 3
        // and "Heading0" to 1. "Heading" with no number, or with a non-numeric suffix, falls
        // through like any other style to 0, and "Title" gives 1.
        var level = style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(style.AsSpan(7), out var heading) ? Math.Clamp(heading, 1, 3)
                    : style.Equals("Title", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // A paragraph is flagged as a bullet when it has numbering properties or its style id
        // contains "List", so numbered list items are flagged too.
        var bullet = paragraph.Element(W + "pPr")?.Element(W + "numPr") != null ||
                     style.Contains("List", StringComparison.OrdinalIgnoreCase);
        var runs = paragraph.Elements(W + "r").ToList();
        // A paragraph is bold only when every direct run is bold or has no visible text, so
        // whitespace runs don't break it. Runs nested in other elements are not checked, and a
        // paragraph with no direct runs is never bold.
        var bold = runs.Count > 0 && runs.All(run =>
            run.Element(W + "rPr")?.Element(W + "b") != null ||
            string.IsNullOrWhiteSpace(string.Concat(run.Descendants(W + "t").Select(value => value.Value))));

        // Empty paragraphs collapse into at most one blank spacer, added only after a block with
        // text. A leading empty paragraph or a run of empties therefore adds no extra blanks.
        if (text.Length == 0)
        {
            if (blocks.Count > 0 && blocks[^1].Text.Length > 0)
            {
                blocks.Add(new DocumentBlock(string.Empty));
            }

            return;
        }

        // The bold flag is kept only for body text (level 0) shorter than 90 characters; headings
        // carry their emphasis through Level instead.
        blocks.Add(new DocumentBlock(text, level, bold && level == 0 && text.Length < 90, bullet));
    }

    private static string ParagraphText(XElement paragraph)
    {
        var builder = new StringBuilder();
        // All descendants are visited in document order, so text inside nested elements such as
        // hyperlinks is included. Tabs and breaks become \t and \n before the result is trimmed.
        foreach (var node in paragraph.Descendants())
        {
            if (node.Name == W + "t")
            {
                builder.Append(node.Value);
            }
            else if (node.Name == W + "tab")
            {
                builder.Append('\t');
            }
            else if (node.Name == W + "br" || node.Name == W + "cr")
            {
                builder.Append('\n');
            }
        }

        return builder.ToString().Trim();
    }

    private static DocumentContent ReadPdf(string path, string fileName)
    {
        if (new FileInfo(path).Length > MaxPackageBytes)
        {
            return DocumentContent.Empty(DocumentKind.Pdf, fileName,
                "The PDF is too large to show here. Use Open.");
        }

        var pages = new List<string>();
        string? notice = null;
        using (var document = PdfDocument.Open(path))
        {
            var count = document.NumberOfPages;
            // PdfPig numbers pages from 1, and the loop stops at MaxPdfPages, so a 350-page file
            // yields 200 entries.
            for (var index = 1; index <= Math.Min(count, MaxPdfPages); index++)
            {
                pages.Add(ContentOrderTextExtractor.GetText(document.GetPage(index)).Trim());
            }

            if (count > MaxPdfPages)
            {
                notice = $"Only the first {MaxPdfPages} of {count} pages are shown.";
            }
        }

        // Also true for a PDF with zero pages. This message replaces any page-limit notice set
        // above.
        if (pages.All(page => page.Length == 0))
        {
            notice = "This PDF has no selectable text (it may be a scan). Use Open to view the pages in a PDF reader.";
        }

        return new DocumentContent(DocumentKind.Pdf, fileName, null, [], pages, notice);
    }
}
