// Stand-in for iTextSharp (the PDF library that FMCode_CS/ReportStructure/Structure.cs exportToPDF uses).
// The registry's port iTextSharp.LGPLv2.Core lacks Image.GetInstance(System.Drawing.Image, BaseColor)
// and html.simpleparser.StyleSheet, so this holds only the members Structure.cs calls and writes a
// real PDF: paragraphs, tables (column widths, colspan/rowspan, header rows repeated on each page,
// borders, background colours, alignment, text wrapped in cells) and images (JPEG). Text is drawn
// with the TrueType file given to BaseFont.CreateFont, embedded whole (Identity-H, with ToUnicode).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;

namespace iTextSharp.text
{
    /// <summary>
    /// Document queues the elements added to it, PdfWriter.GetInstance hands it the output stream,
    /// and Close lays out and writes everything at once through PdfOut. PdfOut fills pages from the
    /// top margin downward with a running y. It starts a new page when the next block would cross
    /// the bottom margin, unless the page is still empty. It records each font and image it draws
    /// so that Write can emit them once, as resources shared by every page. Write numbers the
    /// objects from 1, keeping 1 for the catalog and 2 for the page tree, and then appends a
    /// cross-reference table of byte offsets.
    /// </summary>
    public interface IElement { }

    public static class Element
    {
        public const int ALIGN_LEFT = 0, ALIGN_CENTER = 1, ALIGN_RIGHT = 2, ALIGN_TOP = 4, ALIGN_MIDDLE = 5;
    }

    public class Rectangle
    {
        public float Width, Height;
        public Rectangle(float width, float height) { Width = width; Height = height; }
        public Rectangle Rotate() { return new Rectangle(Height, Width); }
    }

    public static class PageSize
    {
        public static readonly Rectangle A4 = new Rectangle(595, 842);
    }

    public class BaseColor
    {
        public static readonly BaseColor BLACK = new BaseColor(0, 0, 0), WHITE = new BaseColor(255, 255, 255);
        public int R, G, B;
        public BaseColor(int red, int green, int blue) { R = red; G = green; B = blue; }
        public BaseColor(System.Drawing.Color color) : this(color.R, color.G, color.B) { }
        internal string Pdf { get { return PdfOut.N(R / 255f) + " " + PdfOut.N(G / 255f) + " " + PdfOut.N(B / 255f); } }
    }

    public class Font
    {
        public const int NORMAL = 0, BOLD = 1;
        public BaseFont BaseFont;
        public float Size;
        public int Style;
        public BaseColor Color = BaseColor.BLACK;
        public Font(BaseFont bf, float size) { BaseFont = bf; Size = size; }
        public Font(BaseFont bf, float size, int style, BaseColor color) { BaseFont = bf; Size = size; Style = style; Color = color; }
    }

    public static class FontFactory
    {
        // шрифты по имени здесь не ищут: вывод идёт шрифтом, переданным в Font
        public static void Register(string path) { }
    }

    public class Phrase : IElement
    {
        public string Content;
        public Font Font;
        public Phrase(string text, Font font) { Content = text ?? ""; Font = font; }
    }

    public class Paragraph : Phrase
    {
        public int Alignment = Element.ALIGN_LEFT;
        public float SpacingAfter;
        public Paragraph(string text, Font font) : base(text, font) { }
    }

    public class Image : IElement
    {
        public const int ALIGN_CENTER = 1;
        public int Alignment;
        public float Width, Height, ScaledWidth, ScaledHeight;
        internal byte[] Jpeg;

        /// <summary>
        /// Every image is redrawn and stored as JPEG, so PNG or GIF sources become lossy here,
        /// whereas iTextSharp stores such images losslessly.
        /// </summary>
        public static Image GetInstance(string filename)
        {
            using (System.Drawing.Image img = System.Drawing.Image.FromFile(filename)) return GetInstance(img, BaseColor.WHITE);
        }

        // прозрачные места закрашиваются цветом color, как в iTextSharp
        public static Image GetInstance(System.Drawing.Image image, BaseColor color)
        {
            Image im = new Image { Width = image.Width, Height = image.Height, ScaledWidth = image.Width, ScaledHeight = image.Height };
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(image.Width, image.Height))
            using (MemoryStream ms = new MemoryStream())
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.FromArgb(color.R, color.G, color.B));
                    g.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                im.Jpeg = ms.ToArray();
            }
            return im;
        }

        public void ScaleAbsolute(float newWidth, float newHeight) { ScaledWidth = newWidth; ScaledHeight = newHeight; }
    }

    public class Document
    {
        internal Rectangle page;
        internal float left, right, top, bottom;
        internal Stream os;
        readonly List<IElement> items = new List<IElement>();

        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            page = pageSize; left = marginLeft; right = marginRight; top = marginTop; bottom = marginBottom;
        }

        public void SetPageSize(Rectangle pageSize) { page = pageSize; }
        public void Open() { }
        /// <summary>
        /// Elements are only queued here, and nothing is laid out until Close, whereas iTextSharp
        /// writes each element as it is added.
        /// </summary>
        public bool Add(IElement element) { items.Add(element); return true; }

        public void Close()
        {
            PdfOut pdf = new PdfOut(this);
            foreach (IElement e in items) pdf.Add(e);
            pdf.Write(os);
            os.Close();
        }
    }
}

namespace iTextSharp.text.html.simpleparser
{
    public class StyleSheet
    {
        readonly Dictionary<string, Dictionary<string, string>> tags = new Dictionary<string, Dictionary<string, string>>();
        public void LoadTagStyle(string tag, string key, string value)
        {
            if (!tags.ContainsKey(tag)) tags[tag] = new Dictionary<string, string>();
            tags[tag][key] = value;
        }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfWriter
    {
        public static PdfWriter GetInstance(Document document, Stream os) { document.os = os; return new PdfWriter(); }
    }

    public class BaseFont
    {
        public const string IDENTITY_H = "Identity-H";
        public const bool EMBEDDED = true, NOT_EMBEDDED = false;
        internal byte[] Data;
        internal string Name;
        internal Dictionary<int, char> Used = new Dictionary<int, char>();
        int unitsPerEm, numMetrics, hmtx, cmap4;
        internal short[] BBox = new short[4];
        internal short Ascent, Descent;

        // TrueType-файл целиком: таблицы head, hhea, hmtx и cmap (формат 4)
        public static BaseFont CreateFont(string name, string encoding, bool embedded)
        {
            BaseFont bf = new BaseFont { Data = File.ReadAllBytes(name) };
            bf.Name = new string(Path.GetFileNameWithoutExtension(name).Where(char.IsLetterOrDigit).ToArray());
            int tables = bf.U16(4), head = 0, hhea = 0, cmap = 0;
            for (int i = 0; i < tables; i++)
            {
                int rec = 12 + 16 * i;
                string tag = Encoding.ASCII.GetString(bf.Data, rec, 4);
                int off = (int)bf.U32(rec + 8);
                if (tag == "head") head = off;
                if (tag == "hhea") hhea = off;
                if (tag == "hmtx") bf.hmtx = off;
                if (tag == "cmap") cmap = off;
            }
            bf.unitsPerEm = bf.U16(head + 18);
            for (int i = 0; i < 4; i++) bf.BBox[i] = (short)(bf.S16(head + 36 + 2 * i) * 1000 / bf.unitsPerEm);
            bf.Ascent = (short)(bf.S16(hhea + 4) * 1000 / bf.unitsPerEm);
            bf.Descent = (short)(bf.S16(hhea + 6) * 1000 / bf.unitsPerEm);
            bf.numMetrics = bf.U16(hhea + 34);
            for (int i = 0; i < bf.U16(cmap + 2); i++)
            {
                int rec = cmap + 4 + 8 * i, sub = cmap + (int)bf.U32(rec + 4);
                if (bf.U16(sub) == 4 && (bf.U16(rec) == 0 || (bf.U16(rec) == 3 && bf.U16(rec + 2) == 1))) bf.cmap4 = sub;
            }
            return bf;
        }

        int U16(int o) { return (Data[o] << 8) | Data[o + 1]; }
        int S16(int o) { return (short)U16(o); }
        uint U32(int o) { return ((uint)U16(o) << 16) | (uint)U16(o + 2); }

        internal int Gid(char c)
        {
            if (cmap4 == 0) return 0;
            int segs = U16(cmap4 + 6) / 2, ends = cmap4 + 14, starts = ends + 2 * segs + 2;
            int deltas = starts + 2 * segs, ranges = deltas + 2 * segs;
            for (int i = 0; i < segs; i++)
            {
                if (c > U16(ends + 2 * i)) continue;
                int start = U16(starts + 2 * i), delta = U16(deltas + 2 * i), ro = U16(ranges + 2 * i);
                if (c < start) return 0;
                if (ro == 0) return (c + delta) & 0xFFFF;
                int g = U16(ranges + 2 * i + ro + 2 * (c - start));
                return g == 0 ? 0 : (g + delta) & 0xFFFF;
            }
            return 0;
        }

        internal int Advance(int gid) { return U16(hmtx + 4 * Math.Min(gid, numMetrics - 1)) * 1000 / unitsPerEm; }

        internal float Width(string s, float size) { return s.Sum(c => Advance(Gid(c))) * size / 1000f; }

        internal string Encode(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                int g = Gid(c);
                Used[g] = c;
                sb.Append(g.ToString("X4"));
            }
            return sb.ToString();
        }
    }

    public class PdfPCell
    {
        public Phrase Phrase;
        public Image Image;
        public int VerticalAlignment = Element.ALIGN_TOP, HorizontalAlignment = Element.ALIGN_LEFT;
        public BaseColor BackgroundColor;
        /// <summary>
        /// Any non-zero Border draws all four sides here, whereas iTextSharp reads Border as bit
        /// flags for the top, bottom, left and right sides.
        /// </summary>
        public int Colspan = 1, Rowspan = 1, Border = 15;
        public PdfPCell(Phrase phrase) { Phrase = phrase; }
        public PdfPCell(Image image) { Image = image; }
    }

    public class PdfPTable : IElement
    {
        public int NumberOfColumns;
        internal float[] Widths;
        internal List<PdfPCell> Cells = new List<PdfPCell>();
        public float TotalWidth, WidthPercentage = 80, SpacingAfter, SpacingBefore;
        public bool LockedWidth;
        public int HeaderRows;
        public PdfPTable(int numColumns) { NumberOfColumns = numColumns; Widths = Enumerable.Repeat(1f, numColumns).ToArray(); }
        public void SetWidths(float[] relativeWidths) { Widths = relativeWidths; }
        public void AddCell(PdfPCell cell) { Cells.Add(cell); }
    }

    // Раскладка по страницам и запись файла PDF
    internal class PdfOut
    {
        const float Pad = 2;
        readonly Document doc;
        readonly List<StringBuilder> pages = new List<StringBuilder>();
        readonly List<BaseFont> fonts = new List<BaseFont>();
        readonly List<Image> images = new List<Image>();
        StringBuilder cur;
        float y;

        internal PdfOut(Document doc) { this.doc = doc; NewPage(); }

        float Avail { get { return doc.page.Width - doc.left - doc.right; } }
        void NewPage() { cur = new StringBuilder(); pages.Add(cur); y = doc.page.Height - doc.top; }
        bool Full(float h) { return y - h < doc.bottom && y < doc.page.Height - doc.top; }

        internal static string N(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }

        static float Lead(Font f) { return f.Size * 1.5f; }

        /// <summary>
        /// Lines break only at spaces, so a word wider than the width stays whole and overflows,
        /// whereas iTextSharp breaks such a word.
        /// </summary>
        static List<string> Wrap(string text, Font f, float width)
        {
            List<string> lines = new List<string>();
            foreach (string para in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in para.Split(' '))
                {
                    string t = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && f.BaseFont.Width(t, f.Size) > width) { lines.Add(line); line = word; }
                    else line = t;
                }
                lines.Add(line);
            }
            return lines;
        }

        static float Offset(int align, float room, float used)
        {
            if (align == Element.ALIGN_CENTER || align == Element.ALIGN_MIDDLE) return (room - used) / 2;
            return align == Element.ALIGN_RIGHT ? room - used : 0;
        }

        void Text(string s, Font f, float x, float lineBottom)
        {
            if (s.Length == 0) return;
            if (!fonts.Contains(f.BaseFont)) fonts.Add(f.BaseFont);
            bool bold = (f.Style & Font.BOLD) != 0;
            cur.Append("BT /F").Append(fonts.IndexOf(f.BaseFont)).Append(' ').Append(N(f.Size)).Append(" Tf ")
               .Append(f.Color.Pdf).Append(" rg ").Append(f.Color.Pdf).Append(" RG ").Append(bold ? "2" : "0").Append(" Tr ")
               .Append(N(f.Size / 30)).Append(" w ").Append(N(x)).Append(' ').Append(N(lineBottom + f.Size * 0.4f))
               .Append(" Td <").Append(f.BaseFont.Encode(s)).Append("> Tj ET\n");
        }

        void Picture(Image im, float x, float bottom)
        {
            if (!images.Contains(im)) images.Add(im);
            cur.Append("q ").Append(N(im.ScaledWidth)).Append(" 0 0 ").Append(N(im.ScaledHeight)).Append(' ')
               .Append(N(x)).Append(' ').Append(N(bottom)).Append(" cm /Im").Append(images.IndexOf(im)).Append(" Do Q\n");
        }

        internal void Add(IElement e)
        {
            if (e is Paragraph p)
            {
                foreach (string line in Wrap(p.Content, p.Font, Avail))
                {
                    if (Full(Lead(p.Font))) NewPage();
                    y -= Lead(p.Font);
                    Text(line, p.Font, doc.left + Offset(p.Alignment, Avail, p.Font.BaseFont.Width(line, p.Font.Size)), y);
                }
                y -= p.SpacingAfter;
            }
            else if (e is Image im)
            {
                if (Full(im.ScaledHeight)) NewPage();
                y -= im.ScaledHeight;
                Picture(im, doc.left + Offset(im.Alignment, Avail, im.ScaledWidth), y);
            }
            else if (e is PdfPTable t) Add(t);
        }

        class Placed { public PdfPCell cell; public int col, span; }

        void Add(PdfPTable t)
        {
            int n = t.NumberOfColumns;
            float tw = t.LockedWidth ? t.TotalWidth : Avail * t.WidthPercentage / 100f;
            float[] cw = t.Widths.Select(w => w * tw / t.Widths.Sum()).ToArray();
            float x0 = doc.left + (Avail - tw) / 2;

            // ячейки по строкам: colspan занимает соседние столбцы, rowspan - столбец в следующих строках
            List<List<Placed>> rows = new List<List<Placed>>();
            List<Placed> row = new List<Placed>();
            int[] busy = new int[n];
            int col = 0;
            foreach (PdfPCell c in t.Cells)
            {
                while (col >= n || busy[col] > 0)
                {
                    if (col >= n) { rows.Add(row); row = new List<Placed>(); col = 0; }
                    else { busy[col]--; col++; }
                }
                int span = Math.Max(1, Math.Min(c.Colspan, n - col));
                row.Add(new Placed { cell = c, col = col, span = span });
                for (int k = col; k < col + span; k++) busy[k] = Math.Max(1, c.Rowspan) - 1;
                col += span;
            }
            if (row.Count > 0) rows.Add(row);

            y -= t.SpacingBefore;
            // A row is never split here, so one taller than the page runs past the bottom margin.
            // A Rowspan cell is drawn within its first row alone, that row grows to fit it, and
            // its columns in the rows below are left blank. iTextSharp instead splits rows and
            // stretches spanned cells over all their rows.
            for (int i = 0; i < rows.Count; i++)
            {
                if (Full(RowHeight(rows[i], cw)))
                {
                    NewPage();
                    if (i >= t.HeaderRows) for (int k = 0; k < t.HeaderRows; k++) DrawRow(rows[k], cw, x0);
                }
                DrawRow(rows[i], cw, x0);
            }
            y -= t.SpacingAfter;
        }

        static float CellWidth(Placed p, float[] cw) { return cw.Skip(p.col).Take(p.span).Sum(); }

        static float ContentHeight(Placed p, float[] cw)
        {
            if (p.cell.Image != null) return p.cell.Image.ScaledHeight;
            return Wrap(p.cell.Phrase.Content, p.cell.Phrase.Font, CellWidth(p, cw) - 2 * Pad).Count * Lead(p.cell.Phrase.Font);
        }

        static float RowHeight(List<Placed> row, float[] cw) { return row.Count == 0 ? 0 : row.Max(p => ContentHeight(p, cw)) + 2 * Pad; }

        void DrawRow(List<Placed> row, float[] cw, float x0)
        {
            float h = RowHeight(row, cw);
            y -= h;
            foreach (Placed p in row)
            {
                float x = x0 + cw.Take(p.col).Sum(), w = CellWidth(p, cw);
                if (p.cell.BackgroundColor != null)
                    cur.Append(p.cell.BackgroundColor.Pdf).Append(" rg ").Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re f\n");
                if (p.cell.Border != 0)
                    cur.Append("0 G 0.5 w ").Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re S\n");
                float top = y + h - Pad - Offset(p.cell.VerticalAlignment, h - 2 * Pad, ContentHeight(p, cw));
                if (p.cell.Image != null)
                {
                    Picture(p.cell.Image, x + Pad + Offset(p.cell.HorizontalAlignment, w - 2 * Pad, p.cell.Image.ScaledWidth), top - p.cell.Image.ScaledHeight);
                    continue;
                }
                Font f = p.cell.Phrase.Font;
                foreach (string line in Wrap(p.cell.Phrase.Content, f, w - 2 * Pad))
                {
                    top -= Lead(f);
                    Text(line, f, x + Pad + Offset(p.cell.HorizontalAlignment, w - 2 * Pad, f.BaseFont.Width(line, f.Size)), top);
                }
            }
        }

        // ---- запись файла ----
        readonly List<byte[]> objs = new List<byte[]>();

        static byte[] Bytes(string s) { return Encoding.GetEncoding("ISO-8859-1").GetBytes(s); }

        int Put(string obj) { objs.Add(Bytes(obj)); return objs.Count; }

        int PutStream(string dict, byte[] data, bool zip)
        {
            if (zip) data = Zip(data);
            byte[] head = Bytes("<<" + dict + (zip ? "/Filter/FlateDecode" : "") + "/Length " + data.Length + ">>\nstream\n");
            objs.Add(head.Concat(data).Concat(Bytes("\nendstream")).ToArray());
            return objs.Count;
        }

        // поток zlib: заголовок, deflate, Adler-32
        static byte[] Zip(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (DeflateStream d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            foreach (int shift in new[] { 24, 16, 8, 0 }) ms.WriteByte((byte)((((b << 16) | a) >> shift) & 0xFF));
            return ms.ToArray();
        }

        internal void Write(Stream os)
        {
            objs.Add(null); objs.Add(null); // 1 - каталог, 2 - дерево страниц
            StringBuilder res = new StringBuilder("/Font<<");
            for (int i = 0; i < fonts.Count; i++)
            {
                BaseFont bf = fonts[i];
                int file = PutStream("/Length1 " + bf.Data.Length, bf.Data, true);
                int desc = Put("<</Type/FontDescriptor/FontName/" + bf.Name + "/Flags 32/FontBBox[" + string.Join(" ", bf.BBox) + "]/ItalicAngle 0/Ascent " + bf.Ascent
                    + "/Descent " + bf.Descent + "/CapHeight " + bf.Ascent + "/StemV 80/FontFile2 " + file + " 0 R>>");
                string widths = string.Join(" ", bf.Used.Keys.OrderBy(g => g).Select(g => g + "[" + bf.Advance(g) + "]"));
                int cid = Put("<</Type/Font/Subtype/CIDFontType2/BaseFont/" + bf.Name + "/CIDSystemInfo<</Registry(Adobe)/Ordering(Identity)/Supplement 0>>/FontDescriptor "
                    + desc + " 0 R/CIDToGIDMap/Identity/DW 1000/W[" + widths + "]>>");
                StringBuilder cmap = new StringBuilder("/CIDInit/ProcSet findresource begin 12 dict begin begincmap/CIDSystemInfo<</Registry(Adobe)/Ordering(UCS)/Supplement 0>>def"
                    + "/CMapName/Adobe-Identity-UCS def/CMapType 2 def 1 begincodespacerange<0000><FFFF>endcodespacerange\n");
                foreach (var block in bf.Used.Select((u, k) => new { u, k }).GroupBy(x => x.k / 100))
                {
                    cmap.Append(block.Count()).Append(" beginbfchar\n");
                    foreach (var x in block) cmap.Append('<').Append(x.u.Key.ToString("X4")).Append("><").Append(((int)x.u.Value).ToString("X4")).Append(">\n");
                    cmap.Append("endbfchar\n");
                }
                cmap.Append("endcmap CMapName currentdict/CMap defineresource pop end end");
                int uni = PutStream("", Bytes(cmap.ToString()), true);
                res.Append("/F").Append(i).Append(' ').Append(Put("<</Type/Font/Subtype/Type0/BaseFont/" + bf.Name + "/Encoding/Identity-H/DescendantFonts["
                    + cid + " 0 R]/ToUnicode " + uni + " 0 R>>")).Append(" 0 R");
            }
            res.Append(">>/XObject<<");
            for (int i = 0; i < images.Count; i++)
            {
                string dict = "/Type/XObject/Subtype/Image/Width " + images[i].Width + "/Height " + images[i].Height + "/ColorSpace/DeviceRGB/BitsPerComponent 8/Filter/DCTDecode";
                res.Append("/Im").Append(i).Append(' ').Append(PutStream(dict, images[i].Jpeg, false)).Append(" 0 R");
            }
            res.Append(">>");
            List<int> kids = new List<int>();
            foreach (StringBuilder page in pages)
            {
                int content = PutStream("", Bytes(page.ToString()), true);
                kids.Add(Put("<</Type/Page/Parent 2 0 R/MediaBox[0 0 " + N(doc.page.Width) + " " + N(doc.page.Height) + "]/Resources<<" + res
                    + ">>/Contents " + content + " 0 R>>"));
            }
            objs[0] = Bytes("<</Type/Catalog/Pages 2 0 R>>");
            objs[1] = Bytes("<</Type/Pages/Kids[" + string.Join(" ", kids.Select(k => k + " 0 R")) + "]/Count " + kids.Count + ">>");

            List<long> offsets = new List<long>();
            long pos = 0;
            Action<byte[]> emit = b => { os.Write(b, 0, b.Length); pos += b.Length; };
            emit(Bytes("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n"));
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(pos);
                emit(Bytes((i + 1) + " 0 obj\n"));
                emit(objs[i]);
                emit(Bytes("\nendobj\n"));
            }
            StringBuilder xref = new StringBuilder("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) xref.Append(o.ToString("D10")).Append(" 00000 n \n");
            xref.Append("trailer\n<</Size " + (objs.Count + 1) + "/Root 1 0 R>>\nstartxref\n" + pos + "\n%%EOF\n");
            emit(Bytes(xref.ToString()));
        }
    }
}
