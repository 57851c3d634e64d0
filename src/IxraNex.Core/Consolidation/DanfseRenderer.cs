/*
 * Renders a parsed NFS-e as a single A4 PDF page and reports whether an existing PDF already
 * carries the current version stamp for a given watermark. Render turns the note into
 * DanfseContent, then the nested Sheet draws it top to bottom: header, identity block with QR
 * code, stacked sections, service text, complementary information and footer. Each section method
 * returns the y coordinate where the next one starts. The stamp written to the document keywords
 * is the same text IsCurrent looks for, so the two methods must agree on its format. Fonts come
 * from the system fonts folder through a resolver that must be registered before any XFont is
 * created.
 */
using System.Reflection;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using IxraNex.Core.Nfse;
using QRCoder;

namespace IxraNex.Core.Consolidation;

public sealed class DanfseRenderer : IDanfseRenderer
{
    /// <summary>Documented technical identity, independent of environment and watermark.</summary>
    public const string Version = "DANFSe-2.0-portal.3";

    /// <summary>Public NFS-e portal link encoded in the DANFSe QR code.</summary>
    public const string ConsultationUrl = "https://www.nfse.gov.br/ConsultaPublica?tpc=1&chave=";

    /// <summary>
    /// Page layout in points: four columns of ColumnWidth start at Left and end exactly at Right
    /// (8.5 + 4 × 144.575 = 586.8), so any change to one of these three values must keep that sum.
    /// </summary>
    private const double Left = 8.5,
        Right = 586.8,
        ColumnWidth = 144.575,
        TextInset = 3.4,
        RowHeight = 19.09,
        SectionOffset = .43,
        LineHeight = 7.93,
        CellPadding = 8.5;

    private static readonly XColor Gray = XColor.FromArgb(242, 242, 242);
    // Each XFont below resolves its face when created: the resolver must be in place first.
    private static readonly IFontResolver Fonts = GlobalFontSettings.FontResolver ??= new WindowsFileFontResolver();
    private static readonly XFont Title = new("Arial", 9, XFontStyleEx.Bold);
    private static readonly XFont SectionTitle = new("Arial", 7, XFontStyleEx.Bold);
    private static readonly XFont Label = new("Arial", 6, XFontStyleEx.Bold);
    private static readonly XFont Value = new("Microsoft Sans Serif", 7);
    private static readonly XFont Small = new("Microsoft Sans Serif", 6);
    private static readonly XFont Medium = new("Microsoft Sans Serif", 8);
    private static readonly XPen Thin = new(XColors.Black, .5), Thick = new(XColors.Black, 1);
    private static readonly XStringFormat BaseLine = new() { Alignment = XStringAlignment.Near, LineAlignment = XLineAlignment.BaseLine };
    private static readonly object FontLock = new();
    private static bool _fontsConfigured;

    /// <summary>
    /// Appends the access key directly to the query string, with no encoding; the QR code in the
    /// identity block encodes this same link.
    /// </summary>
    public static string ConsultationLink(string accessKey) => ConsultationUrl + accessKey;

    /// <summary>
    /// Example: Cancelled gives "DANFSe-2.0-portal.3+CANCELADA", while None gives the bare Version.
    /// </summary>
    private static string Stamp(DanfseWatermark watermark) => watermark switch
    {
        DanfseWatermark.Cancelled => Version + "+CANCELADA",
        DanfseWatermark.Substituted => Version + "+SUBSTITUIDA",
        _ => Version
    };

    /// <summary>
    /// Reads only the first 16 KiB of the file, where the document info entries are expected to be.
    /// An IO or access error counts as current, so a file that cannot be read is kept rather than
    /// re-rendered.
    /// </summary>
    public bool IsCurrent(string pdfPath, DanfseWatermark watermark = DanfseWatermark.None)
    {
        try
        {
            using var f = new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buffer = new byte[16 * 1024];
            var read = f.Read(buffer, 0, buffer.Length);
            // The parentheses match the stamp as a PDF literal string. They make the match exact:
            // searching for "(DANFSe-2.0-portal.3)" does not hit a file stamped
            // "(DANFSe-2.0-portal.3+CANCELADA)", so a watermark change forces a re-render.
            var needle = System.Text.Encoding.ASCII.GetBytes($"({Stamp(watermark)})");
            return buffer.AsSpan(0, read).IndexOf(needle) >= 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    public void Render(ParsedNfse note, string outputPath) => Render(note, outputPath, DanfseWatermark.None);

    public void Render(ParsedNfse note, string outputPath, DanfseWatermark watermark)
    {
        ConfigureFonts();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        // The page is saved to a sibling temp file first, for example "out/a.pdf" becomes
        // "out/a.tmp.pdf". The output path is therefore replaced only after a complete save.
        var temporary = Path.ChangeExtension(outputPath, ".tmp.pdf");
        var content = DanfseContent.From(note);
        using (var document = new PdfDocument())
        {
            document.Info.Title = $"DANFSe {content.NfseNumber} - {note.AccessKey}";
            document.Info.Author = string.IsNullOrWhiteSpace(note.Provider.Name) ? "-" : note.Provider.Name.Trim();
            document.Info.Creator = "PuxaNF";
            // IsCurrent later looks for this stamp in the saved file.
            document.Info.Keywords = Stamp(watermark);
            var page = document.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            using (var graphics = XGraphics.FromPdfPage(page))
            {
                var sheet = new Sheet(graphics);
                sheet.Draw(content);
                if (watermark != DanfseWatermark.None)
                    sheet.DrawWatermark(watermark == DanfseWatermark.Cancelled ? "CANCELADA" : "SUBSTITUÍDA");
            }
            document.Save(temporary);
        }
        File.Move(temporary, outputPath, overwrite: true);
    }

    /// <summary>
    /// The lock and flag make the resolver check run once per process. The resolver is only set if
    /// none is registered yet, so one installed elsewhere is kept.
    /// </summary>
    private static void ConfigureFonts()
    {
        lock (FontLock)
        {
            if (_fontsConfigured) return;
            GlobalFontSettings.FontResolver ??= new WindowsFileFontResolver();
            _fontsConfigured = true;
        }
    }

    /// <summary>
    /// Example: column 2 starts at 8.5 + 2 × 144.575 = 297.65, and column 4 is the right edge.
    /// </summary>
    private static double ColumnX(int column) => Left + column * ColumnWidth;

    /// <summary>
    /// Resolves families to font files in the operating system's fonts folder. The file name serves
    /// as the face name, which GetFont reads back as bytes.
    /// </summary>
    private sealed class WindowsFileFontResolver : IFontResolver
    {
        private static readonly string FontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        private static string? FileFor(string family, bool bold) => family.ToLowerInvariant() switch
        {
            "arial" => bold ? "arialbd.ttf" : "arial.ttf",
            "microsoft sans serif" => "micross.ttf",
            _ => null
        };

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Families other than the two mapped ones fall back to Arial, and italic is ignored.
            var file = FileFor(familyName, isBold) ?? FileFor("arial", isBold);
            return file is null ? null : new FontResolverInfo(file);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(FontsFolder, faceName));
    }

    private sealed class Sheet(XGraphics graphics)
    {
        /// <summary>
        /// The order here is the vertical order on the page: each call takes the previous call's
        /// returned top. A missing destination or intermediary draws a single centred line instead
        /// of a section.
        /// </summary>
        public void Draw(DanfseContent c)
        {
            graphics.DrawRectangle(Thick, 5, 5, 585, 832);
            DrawHeader(c);
            double top = DrawIdentity(c);
            top = DrawSection(c.Provider, top);
            top = DrawSection(c.Taker, top);
            top = c.Destination is null ? DrawNotIdentified(c.DestinationMessage, top) : DrawSection(c.Destination, top);
            top = c.Intermediary is null ? DrawNotIdentified("INTERMEDIÁRIO DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e", top) : DrawSection(c.Intermediary, top);
            top = DrawService(c, top);
            top = DrawSection(c.Municipal, top);
            top = DrawSection(c.Federal, top);
            top = DrawSection(c.IbsCbs, top);
            top = DrawSection(c.Totals, top);
            graphics.DrawLine(Thin, Left, top, Right, top);
            DrawAdditional(c, top);
            DrawFooter(c);
        }

        /// <summary>
        /// The fixed bounds are the A4 page in points. Save and Restore keep the rotation from
        /// affecting anything drawn afterwards.
        /// </summary>
        public void DrawWatermark(string text)
        {
            var bounds = new XRect(0, 0, 595.3, 841.9);
            var font = new XFont("Arial", 80, XFontStyleEx.Bold);
            var brush = new XSolidBrush(XColor.FromArgb(110, 166, 166, 166));
            var state = graphics.Save();
            // Rotates by minus atan(841.9 / 595.3), about -54.7°, around the page centre so the
            // text lies along the diagonal.
            graphics.RotateAtTransform(-Math.Atan2(bounds.Height, bounds.Width) * 180 / Math.PI, new XPoint(bounds.Width / 2, bounds.Height / 2));
            graphics.DrawString(text, font, brush, bounds, XStringFormats.Center);
            graphics.Restore(state);
        }

        private void DrawHeader(DanfseContent c)
        {
            var brush = new XSolidBrush(Gray);
            graphics.DrawRectangle(brush, Left, 5.7, ColumnWidth, 34);
            graphics.DrawRectangle(brush, Left + ColumnWidth, 5.7, 2 * ColumnWidth, 34);
            graphics.DrawRectangle(brush, Left + 3 * ColumnWidth, 5.7, ColumnWidth, 34);
            graphics.DrawLine(Thin, Left, 39.9, Left + 3 * ColumnWidth, 39.9);
            graphics.DrawLine(Thin, Left + 3 * ColumnWidth, 39.9, Right, 39.9);
            if (!DrawLogo(11.9, 10.32, 115.65, 22.92))
                Text("NFS-e", 11.9, 28, Title, extra: 0, ascent: 0.73, bottom: true);
            Centered("DANFSe v2.0", 297.5, 20.77, Title);
            Centered("Documento Auxiliar da NFS-e", 297.5, 31.12, Title);
            if (c.Municipality.Length > 0)
                Text(FitWidth("Município: " + c.Municipality, Medium, Right - 445.61 - 2), 445.61, 18.73, Medium, extra: 0, ascent: .84, bottom: true);
            Text("Ambiente Gerador: " + c.GeneratorEnvironment, 445.61, 25.94, Small, extra: 0, ascent: .69, bottom: true);
            Text("Tipo de Ambiente: " + c.EnvironmentType, 445.61, 32.74, Small, extra: 0, ascent: .69, bottom: true);
            if (c.Homologation)
                Centered("NFS-e SEM VALIDADE JURÍDICA", 297.5, 37.6, new XFont("Arial", 6, XFontStyleEx.Bold), XBrushes.Red);
        }

        private double DrawIdentity(DanfseContent c)
        {
            // The QR code occupies a 45-point square at the top right, next to the fixed
            // explanatory lines below it.
            DrawQr(DanfseRenderer.ConsultationLink(c.AccessKey), 491.99, 44.76, 45);
            string[] lines = ["A autenticidade desta NFS-e pode ser verificada", "pela leitura deste código QR ou pela consulta da", "chave de acesso no portal nacional da NFS-e"];
            for (int i = 0; i < lines.Length; ++i) Text(lines[i], 445.61, 97.41 + i * 6.8, Small, extra: 0, ascent: .69, bottom: true);
            for (int row = 0; row < c.Identity.Count; ++row)
            {
                double rowTop = 44.67 + row * 20.23;
                foreach (var cell in c.Identity[row])
                {
                    double x = ColumnX(cell.Column) + TextInset - .1;
                    if (cell.Shaded) graphics.DrawRectangle(new XSolidBrush(Gray), ColumnX(cell.Column), rowTop - .2, ColumnWidth, 20.03);
                    Text(cell.Label, x, rowTop, SectionTitle, extra: 0, ascent: .905);
                    Text(cell.Value, x, rowTop + 7.82, Value, extra: 0, ascent: .922);
                }
            }
            // The next section starts at a fixed y regardless of how many identity rows were
            // drawn.
            return 125.6;
        }

        /// <summary>
        /// Draws the section's border segments, then a shaded title cell in column 0, then one row
        /// per entry. Each row grows to fit its tallest wrapped cell, and the method returns the y
        /// just below the last row.
        /// </summary>
        private double DrawSection(DanfseSection section, double top)
        {
            foreach (var (column, span) in section.TopLine)
                graphics.DrawLine(Thin, ColumnX(column), top, ColumnX(column + span), top);
            double rowTop = top + SectionOffset;
            graphics.DrawRectangle(new XSolidBrush(Gray), Left, rowTop - .23, ColumnWidth, RowHeight);
            Text(section.Title, 11.9, rowTop, SectionTitle, extra: .03, ascent: .905);
            foreach (var row in section.Rows)
            {
                // Wrap returns at least one line, even for empty text. Example: a row whose
                // longest cell wraps to 3 lines is 19.09 + 2 × 7.93 = 34.95 points tall, and every
                // cell in the row is drawn at that height.
                int lines = row.Max(cell => Wrap(cell.Value, ColumnWidth * cell.Span - CellPadding, 8).Count);
                foreach (var cell in row) DrawCell(cell, rowTop, RowHeight + (lines - 1) * LineHeight);
                rowTop += RowHeight + (lines - 1) * LineHeight;
            }
            return rowTop;
        }

        private void DrawCell(DanfseCell cell, double rowTop, double height)
        {
            double x = ColumnX(cell.Column), width = ColumnWidth * cell.Span;
            if (cell.Shaded) graphics.DrawRectangle(new XSolidBrush(Gray), x, rowTop - .23, width, height);
            Text(cell.Label, x + TextInset, rowTop, Label, extra: 0, ascent: .905);
            double y = rowTop + 6.7;
            foreach (string line in Wrap(cell.Value, width - CellPadding, 8))
            {
                Text(line, x + TextInset, y, Value, extra: 0, ascent: .922);
                y += LineHeight;
            }
        }

        private double DrawNotIdentified(string text, double top)
        {
            graphics.DrawLine(Thin, Left, top, Right, top);
            Centered(text, 297.5, top + 6.7, Value);
            return top + 8.4;
        }

        private double DrawService(DanfseContent c, double top)
        {
            // After the service section come two blocks spanning the full page width: the code
            // description, capped at 2 lines, and the service description, capped at 40 lines.
            double y = DrawSection(c.Service, top), textWidth = 579.3 - 9.5;
            foreach (string line in Wrap(c.ServiceCodeDescription, textWidth, 2))
            {
                Text(line, Left + TextInset, y - .15, Value, extra: 0, ascent: .922);
                y += LineHeight;
            }
            y += 4.3;
            Text("Descrição do Serviço", Left + TextInset, y, Label, extra: 0, ascent: .905);
            y += 6.7;
            foreach (string line in Wrap(c.ServiceDescription, textWidth, 40))
            {
                Text(line, Left + TextInset, y, Value, extra: 0, ascent: .922);
                y += LineHeight;
            }
            return y + 4.5;
        }

        private void DrawAdditional(DanfseContent c, double top)
        {
            Text("INFORMAÇÕES COMPLEMENTARES", 11.9, top + .5, SectionTitle, extra: 0, ascent: .905);
            double y = top + 12.56;
            // The line cap stops the text above the footer boxes. Example: top = 700 gives y =
            // 712.56, and (793 − 712.56) / 7.93 = 10.14 truncates to 10 lines.
            foreach (string line in Wrap(c.Additional, 579.3 - 9.5, (int)((793 - y) / LineHeight)))
            {
                Text(line, 11.9, y, Value, extra: 0, ascent: .922);
                y += LineHeight;
            }
        }

        private void DrawFooter(DanfseContent c)
        {
            // Edges of three side-by-side boxed cells, where box i spans x[i] to x[i + 1].
            double[] x = [9, 153.6, 298.1, 587.3];
            for (int i = 0; i < 3; ++i) graphics.DrawRectangle(Thick, x[i], 796.05, x[i + 1] - x[i], 20.1);
            Text("DATA CIENTIFICAÇÃO:", 12.91, 796.5, Label, extra: 0, ascent: .905);
            Text("IDENTIFICAÇÃO E ASSINATURA", 157.47, 796.5, Label, extra: 0, ascent: .905);
            Text("N° NFS-e / CHAVE NFS-e", 302.04, 796.5, Label, extra: 0, ascent: .905);
            Text($"{c.NfseNumber} / {c.AccessKey}", 302.04, 803.2, Value, extra: 0, ascent: .922);
        }

        /// <summary>
        /// With bottom set, y is the baseline. Otherwise y is the top of the text and the baseline
        /// is derived from it.
        /// </summary>
        private void Text(string text, double x, double y, XFont font, XBrush? brush = null,
            double ascent = 0, double extra = 0, bool bottom = false)
        {
            // Example: for the 7-point Value font with ascent .922, the baseline lands 6.454
            // points below y.
            double baseline = bottom ? y : y + extra + ascent * font.Size;
            graphics.DrawString(text, font, brush ?? XBrushes.Black, new XPoint(x, baseline), BaseLine);
        }

        private void Centered(string text, double centerX, double baseline, XFont font, XBrush? brush = null)
            => Text(text, centerX - graphics.MeasureString(text, font).Width / 2, baseline, font, brush, bottom: true);

        /// <summary>
        /// Shortens the text one character at a time until it plus "..." fits the width. If nothing
        /// fits, the result is just "...".
        /// </summary>
        private string FitWidth(string text, XFont font, double width)
        {
            if (Measure(text, font) <= width) return text;
            int n = text.Length;
            while (n > 0 && Measure(text[..n].TrimEnd() + "...", font) > width) --n;
            return text[..n].TrimEnd() + "...";
        }

        private double Measure(string text, XFont font) => graphics.MeasureString(text, font).Width;

        /// <summary>
        /// Splits on any newline style, then fills each line greedily with words, measuring every
        /// line in the Value font whatever font the caller draws with. An empty paragraph still
        /// yields an empty line.
        /// </summary>
        private List<string> Wrap(string text, double width, int maxLines)
        {
            var lines = new List<string>();
            string normalized = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (string paragraph in normalized.Split('\n'))
            {
                string line = "";
                foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (Measure(candidate, Value) <= width)
                    {
                        line = candidate;
                        continue;
                    }
                    if (line.Length > 0) lines.Add(line);
                    line = word;
                    // A single word wider than the width is cut into the longest prefixes that
                    // fit. Each chunk keeps at least one character, so the loop always advances.
                    while (Measure(line, Value) > width && line.Length > 1)
                    {
                        int n = line.Length - 1;
                        while (n > 1 && Measure(line[..n], Value) > width) --n;
                        lines.Add(line[..n]);
                        line = line[n..];
                    }
                }
                lines.Add(line);
            }
            if (lines.Count <= maxLines) return lines;
            // At least one line is kept even when maxLines is zero or negative. The last kept line
            // is trimmed until "..." fits after it.
            lines = lines.GetRange(0, Math.Max(1, maxLines));
            string last = lines[^1];
            while (last.Length > 0 && Measure(last + "...", Value) > width) last = last[..^1];
            lines[^1] = last.TrimEnd() + "...";
            return lines;
        }

        /// <summary>
        /// Draws the logo from an embedded resource. It returns false when the resource is missing
        /// or the image fails to load, and the header then draws a text title instead.
        /// </summary>
        private bool DrawLogo(double x, double y, double width, double height)
        {
            try
            {
                using var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("IxraNex.Core.Assets.nfse-logo.png");
                if (stream is null) return false;
                using var image = XImage.FromStream(stream);
                graphics.DrawImage(image, x, y, width, height);
                return true;
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException or NotImplementedException)
            {
                return false;
            }
        }

        private void DrawQr(string content, double x, double y, double size)
        {
            using var generator = new QRCodeGenerator();
            // Error correction level M and a fixed QR version 6, which has 41 × 41 modules.
            using var qrData = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M, false, false, QRCodeGenerator.EciMode.Default, 6);
            var matrix = qrData.ModuleMatrix;
            // The module matrix includes a 4-module quiet zone on each side, which is stripped
            // here. The symbol is then drawn with a 2-cell margin: for version 6, the matrix is 49
            // wide, modules = 41, and cell = 45 / 45 = 1 point.
            int modules = matrix.Count - 8;
            double cell = size / (modules + 4);
            var brush = new XSolidBrush(XColors.Black);
            for (int row = 0; row < modules; ++row)
                for (int col = 0; col < modules; ++col)
                    if (matrix[row + 4][col + 4])
                        graphics.DrawRectangle(brush, x + (col + 2) * cell, y + (row + 2) * cell, cell, cell);
        }
    }
}
