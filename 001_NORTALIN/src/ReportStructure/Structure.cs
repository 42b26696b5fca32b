/*
 * Holds one report as a title, a subtitle, an ordered list of table and graph items and a page
 * orientation, and turns it into an Excel workbook, a PDF file or an HTML string. getReportByType
 * fills a fresh Structure by passing it through report builders chosen by a type string, once per
 * object, so each builder appends to the same instance. A table row whose first cell holds inline
 * img markup is rewritten by prepareForSerialize into a "text|img=path" marker. The PDF export
 * turns that marker into a picture cell, while the Excel and HTML exports leave such rows out.
 * SaveToDisk and LoadFromDisk move the serialized text to and from a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Drawing.Printing;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using iTextSharp.text;
using iTextSharp.text.pdf;
using NORTALIN.Base;
using IxmeTec;
using NORTALIN.Event;
using NORTALIN;
using NORTALIN.Web;
using NORTALIN.Reference;
using NORTALIN.Alarms;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Drawing.Chart;
using Newtonsoft.Json;
using Font = iTextSharp.text.Font;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Serializable report model: the DataMember fields below are what gets serialized, and the
    /// static export methods read them without changing them (only prepareForSerialize rewrites
    /// cell data).
    /// </summary>
    [Serializable]
    [DataContract]
    public class Structure
    {
        /// <summary>
        /// Report title: written to Excel cell A1, used as the PDF title paragraph, and used as
        /// both the HTML title element and the large heading span.
        /// </summary>
        [DataMember]
        public string rep_name = string.Empty;

        /// <summary>
        /// Subtitle line under the title: Excel cell A2, the second centred PDF paragraph, and the
        /// smaller HTML span.
        /// </summary>
        [DataMember]
        public string rep_data = string.Empty;

        /// <summary>
        /// Rendered strictly in list order. Only items whose type is "table" produce output in
        /// every export, and "graph" items produce output only in the PDF export; any other type is
        /// ignored.
        /// </summary>
        [DataMember]
        public List<itemClass> items = new List<itemClass>();

        /// <summary>
        /// Read only by exportToPDF, where it rotates the A4 page and raises the pixel width a
        /// table may lock to from 909 to 1210.
        /// </summary>
        [DataMember]
        public bool land_scape = false;

        /// <summary>
        /// Converts a 1-based column number to Excel letters in bijective base 26, which has no
        /// zero digit. For 28: modulo 27 % 26 = 1 gives "B", dividend (28-1)/26 = 1, then modulo 0
        /// gives "A", so the result is "AB". For 26 it is "Z", and 0 or any negative number gives
        /// "".
        /// </summary>
        private static string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            String columnName = String.Empty;
            while (dividend > 0)
            {
                // Subtracting one first maps 1..26 onto 0..25, so that 26 gives 'Z' instead of
                // rolling over into a new letter.
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                // Removing the digit just emitted before dividing keeps the division exact, so no
                // rounding can shift the next letter.
                dividend = (int)((dividend - modulo) / 26);
            }
            return columnName;
        }

        /// <summary>
        /// Writes the serialized text to a file. It returns "" on success and the full exception
        /// text on failure, so callers test for an empty string rather than catch.
        /// </summary>
        public static string SaveToDisk(string json, string filename)
        {
            try
            {
                // Backslashes in the stored path are turned into the platform separator, so
                // Windows-style paths also work where the separator is '/'.
                File.WriteAllText(filename.Replace('\\', Path.DirectorySeparatorChar), json);
            }
            catch (Exception exc)
            {
                return exc.ToString();
            }
            return "";
        }
        /// <summary>
        /// Reads a saved report back as text. Any read failure is reported as "", which callers
        /// cannot tell apart from an empty file.
        /// </summary>
        public static string LoadFromDisk(string filename)
        {
            try
            {
                // Collapses each doubled backslash into a single one in the loaded text: a file
                // containing a\\b comes back as a\b.
                return File.ReadAllText(filename.Replace('\\', Path.DirectorySeparatorChar)).Replace("\\\\", "\\");
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Builds a single-sheet workbook named "Report". It merges title rows across the widest
        /// type-1 table, then places each table in a grid: tables of rising table_type go side by
        /// side to the right, and a table whose type is not higher than the previous one starts a
        /// new block of rows below. Any exception is swallowed, and the workbook is returned as far
        /// as it got.
        /// </summary>
        public static ExcelPackage exportToExcel(Structure rpp)
        {
            ExcelPackage excel = new ExcelPackage();
            try
            {
                // addPos is the tallest row count in the current block, additionalRow is the sheet
                // row where that block starts (row 3, below the two title rows), and colLimit[t-1]
                // is the first column for a table of type t. Column 1 is reserved for type 1.
                int addPos = 0;
                List<int> colLimit = new List<int>();
                colLimit.Add(1);
                int additionalRow = 3;
                
                ExcelWorksheet worksheet = excel.Workbook.Worksheets.Add("Report");
                // Type of the last table placed. Starting at 0 lets the first table (type 1 or
                // more) join the initial block at row 3 without skipping rows.
                int prevTableType = 0;
                int maxCell = 0;
                // First pass: finds the largest row width among type-1 tables only, which sets how
                // far the title and subtitle merges reach.
                for (int i = 0; i < rpp.items.Count; i++)
                {
                    if (rpp.items[i].type == "table")
                    {
                        if (rpp.items[i].table.table_type == 1)
                        {
                            for (int j = 0; j < rpp.items[i].table.rows.Count; j++)
                            {
                                if (rpp.items[i].table.rows[j].cells.Count > maxCell) maxCell = rpp.items[i].table.rows[j].cells.Count;
                            }
                        }
                    }
                }
                // Title and subtitle are merged from column A to the column found above and
                // centred. With maxCell 5 the ranges are A1:E1 and A2:E2.
                worksheet.Cells["A1"].Value = rpp.rep_name;
                worksheet.Cells["A2"].Value = rpp.rep_data;
                // Convert.ToByte throws OverflowException above 255 columns. The outer catch
                // swallows it and the workbook is returned without the tables.
                string left = GetExcelColumnName(Convert.ToByte(maxCell));
                worksheet.Cells["A1:" + left + "1"].Merge = true;
                worksheet.Cells["A2:" + left + "2"].Merge = true;
                worksheet.Cells["A1"].Style.Font.SetFromFont(new System.Drawing.Font("Times New Roman", 30, FontStyle.Bold));
                worksheet.Cells["A2"].Style.Font.SetFromFont(new System.Drawing.Font("Times New Roman", 14, FontStyle.Bold));
                // These two hex colours are the same RGB values the PDF export uses for its title
                // (54,124,209) and subtitle (76,76,76).
                worksheet.Cells["A1"].Style.Font.Color.SetColor(ColorTranslator.FromHtml("#367cd1"));
                worksheet.Cells["A2"].Style.Font.Color.SetColor(ColorTranslator.FromHtml("#4c4c4c"));
                worksheet.Cells["A1"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                worksheet.Cells["A2"].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                // Second pass: writes every table. Tables are stacked in blocks, and column
                // placement depends on table_type, so the order of items decides the layout.
                for (int i = 0; i < rpp.items.Count; i++)
                {
                    if (rpp.items[i].type == "table")
                    {
                        // Addresses covered by a merged span in this table. Cells placed later
                        // skip over them, and the list is reset for every table.
                        List<string> lockedCell = new List<string>();
                        Table tbl = rpp.items[i].table;
                        
                        // A table with no rows, or whose rows all have no cells, is skipped
                        // without touching addPos or prevTableType, so it does not affect where
                        // the next table goes.
                        if (tbl.rows.Count == 0)
                        {
                            continue;
                        }
                        // The first row with the most cells sets both the column count and the
                        // column widths for this table.
                        int maxCells = 0;
                        int id_with_max = 0;
                        for (int j = 0; j < tbl.rows.Count; j++)
                        {
                            if (tbl.rows[j].cells.Count > maxCells)
                            {
                                maxCells = tbl.rows[j].cells.Count;
                                id_with_max = j;
                            }
                        }
                        if (maxCells == 0)
                        {
                            continue;
                        }
                        // Excel widths are set from the pixel width of each cell in the widest
                        // row, times 0.146; a 100 px cell gives width 14.6. A later table starting
                        // at the same columns overwrites these widths.
                        for (int j = 0; j < tbl.rows[id_with_max].cells.Count; j++)
                        {
                            worksheet.Column(j + colLimit[tbl.table_type - 1]).Width = 0.146 * tbl.rows[id_with_max].cells[j].style.width;
                        }
                        // Records where a table of the next type starts: this table's start plus
                        // its column count plus one blank column. A type-1 table with 4 columns
                        // starting at column 1 sets colLimit[1] = 6, so a type-2 table begins at
                        // column F. A table of type t needs colLimit[t-1] to exist, so a table of
                        // type t-1 must have come first.
                        if (colLimit.Count <= tbl.table_type)
                        {
                            colLimit.Add(colLimit[tbl.table_type - 1] + 1 + maxCells);
                        }
                        else
                        {
                            colLimit[tbl.table_type] = colLimit[tbl.table_type - 1] + 1 + maxCells;

                        }

                        // A table whose type is not higher than the previous one starts a new
                        // block: it moves down by the tallest table of the last block plus one
                        // blank row. If the first block started at row 3 and held 4 rows, the next
                        // block starts at row 8.
                        if (prevTableType >= rpp.items[i].table.table_type)
                        {
                            additionalRow += (addPos + 1);
                            addPos = 0;
                        }
                        // Table-level font size, weight and colour are the defaults each cell
                        // starts from. Font size is parsed with Convert.ToInt32, so a non-numeric
                        // value throws and ends the export through the outer catch.
                        int tblFontSize = 10;
                        if (tbl.style.font_size != "") tblFontSize = Convert.ToInt32(tbl.style.font_size);
                        FontStyle tblFontBold = FontStyle.Regular;
                        if (tbl.style.font_bold) tblFontBold = FontStyle.Bold;
                        Color tblColor = Color.Black;
                        if (tbl.style.font_color != "") tblColor = ColorTranslator.FromHtml(tbl.style.font_color);

                        // Sheet row for row j is j + additionalRow. Rows keep their index even
                        // when they are not written, so the table keeps its row count.
                        for (int j = 0; j < tbl.rows.Count; j++)
                        {
                            if (tbl.rows[j].cells[0].data.Contains("|img="))
                            {
                            }
                            else
                            {
                                // Counts sheet columns used in this row, including locked ones. It
                                // can therefore run ahead of k when spans from earlier cells
                                // occupy positions.
                                int curCell = 0;
                                for (int k = 0; k < tbl.rows[j].cells.Count; k++)
                                {
                                    string curName = "";
                                    // Advances past every address already covered by a merge, so a
                                    // cell lands in the next free column of this row.
                                    do
                                    {
                                        // With colLimit start 1, curCell 0 and row j 0 in a block
                                        // starting at row 3, the first cell goes to A3. curCell is
                                        // left one past the cell just placed.
                                        curName = GetExcelColumnName(Convert.ToByte(curCell + colLimit[tbl.table_type - 1])) + (j + additionalRow).ToString();
                                        curCell++;
                                    } while (lockedCell.Contains(curName));                                    
                                    worksheet.Cells[curName].Value = tbl.rows[j].cells[k].data;

                                    // Cell text wraps inside the fixed column width instead of
                                    // spilling into the next cell.
                                    worksheet.Cells[curName].Style.WrapText = true;
                                    // A cell can only switch bold on. A false cell flag keeps the
                                    // table's setting, so a bold table cannot have a regular cell.
                                    FontStyle fs = tblFontBold;
                                    if (tbl.rows[j].cells[k].style.font_bold) fs = FontStyle.Bold;
                                    int fz = tblFontSize;
                                    if (tbl.rows[j].cells[k].style.font_size != "") fz = Convert.ToInt32(tbl.rows[j].cells[k].style.font_size);
                                    worksheet.Cells[curName].Style.Font.SetFromFont(new System.Drawing.Font("Times New Roman", fz, fs));
                                    Color color = tblColor;
                                    if (tbl.rows[j].cells[k].style.font_color != "") color = ColorTranslator.FromHtml(tbl.rows[j].cells[k].style.font_color);
                                    worksheet.Cells[curName].Style.Font.Color.SetColor(color);
                                    if (tbl.rows[j].cells[k].style.bg_color != "")
                                    {
                                        worksheet.Cells[curName].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        worksheet.Cells[curName].Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml(tbl.rows[j].cells[k].style.bg_color));
                                    }
                                    // Spans are stored as extra cells beyond the first, so colspan
                                    // or rowspan values of 0 and 1 both mean no merge.
                                    int row_span = 0;
                                    int col_span = 0;
                                    if (tbl.rows[j].cells[k].style.colspan > 1) col_span = tbl.rows[j].cells[k].style.colspan - 1;
                                    if (tbl.rows[j].cells[k].style.rowspan > 1) row_span = tbl.rows[j].cells[k].style.rowspan - 1;
                                    if (row_span > 0 || col_span > 0)
                                    {
                                        // Merge end address: the cell's own column (curCell - 1 +
                                        // start) plus col_span, and its row plus row_span. A cell
                                        // at A3 with colspan 2 and rowspan 2 merges A3:B4 and
                                        // locks B3, then A4 and B4.
                                        string Val = GetExcelColumnName(Convert.ToByte(curCell - 1 + colLimit[tbl.table_type - 1] + col_span)) + (j + additionalRow + row_span).ToString();
                                        // Locks the rest of the current row that the span covers,
                                        // starting right after the placed cell.
                                        for (int a = 0; a < col_span; a++) lockedCell.Add(GetExcelColumnName(Convert.ToByte(curCell + colLimit[tbl.table_type - 1] + a)) + (j + additionalRow).ToString());
                                        // Locks every covered cell in the rows below, including
                                        // the span's first column, so those rows skip the merged
                                        // area.
                                        for (int a = 0; a < row_span; a++) for (int b = 0; b <= col_span; b++) lockedCell.Add(GetExcelColumnName(Convert.ToByte(curCell + colLimit[tbl.table_type - 1] - 1 + b)) + (j + additionalRow + a + 1).ToString());
                                        worksheet.Cells[curName + ":" + Val].Merge = true;
                                    }
                                    // Any align value other than these three leaves Excel's
                                    // default alignment.
                                    switch (tbl.rows[j].cells[k].style.align)
                                    {
                                        case "center": worksheet.Cells[curName].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center; break;
                                        case "right": worksheet.Cells[curName].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right; break;
                                        case "left": worksheet.Cells[curName].Style.HorizontalAlignment = ExcelHorizontalAlignment.Left; break;
                                    }
                                }

                            }
                        }

                        // Keeps the tallest table in the current block, so the next block clears
                        // all tables that sit side by side.
                        if (tbl.rows.Count > addPos) addPos = tbl.rows.Count;
                        prevTableType = rpp.items[i].table.table_type;
                    }
                }


            }
            catch
            {
            }
            // The ExcelPackage is disposable and belongs to the caller, who must save and dispose
            // it.
            return excel;
        }

        /// <summary>
        /// Converts screen pixels to PDF points assuming 110 pixels per inch and 72 points per
        /// inch: 110 px gives 72 pt, and 220 px gives 144 pt.
        /// </summary>
        public static float PixelsToPoints(float value)
        {
            int dpi_ratio = 110;
            return (float)value / (float)dpi_ratio * 72;
        }



        /// <summary>
        /// Writes the report as a PDF at the given path: the logo, the title, the subtitle, then
        /// each table as a PdfPTable and each graph as a rendered chart image. It returns "" on
        /// success or the exception text on any failure, and the file may then be left incomplete.
        /// </summary>
        public static string exportToPDF(Structure rpp, string rootDirectory, string filename)
        {
            string Res = string.Empty;
            try
            {
                string rep_name = rpp.rep_name;
                string rep_data = rpp.rep_data;

                // A4 page with 10 pt margins except at the bottom. max_width is the widest table,
                // in pixels, that keeps its own width; wider tables are stretched to the full
                // page.
                Document doc = new Document(PageSize.A4, 10, 10, 10, 0);
                int max_width = 909;
                if (rpp.land_scape)
                {
                    doc.SetPageSize(iTextSharp.text.PageSize.A4.Rotate());
                    max_width = 1210;
                }
                // FileMode.Create overwrites any existing file at this path.
                PdfWriter writer = PdfWriter.GetInstance(doc, new FileStream(filename, FileMode.Create));
                // Fonts are loaded from rootDirectory with IDENTITY_H encoding so Unicode text can
                // be shown. If arialuni.ttf exists, it replaces the times font for all text and is
                // embedded in the file.
                BaseFont arial = BaseFont.CreateFont(rootDirectory + "/ARIAL.TTF",
                                           BaseFont.IDENTITY_H, BaseFont.NOT_EMBEDDED);
                BaseFont times = BaseFont.CreateFont(rootDirectory + "/times.ttf",
                                           BaseFont.IDENTITY_H, BaseFont.NOT_EMBEDDED);

                string fnt = rootDirectory + "/arialuni.ttf";
                if (File.Exists(fnt)) times = BaseFont.CreateFont(fnt, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);

                Font arial18 = new Font(arial, 18);
                FontFactory.Register(rootDirectory + "/ARIALUNI.TTF");

                iTextSharp.text.html.simpleparser.StyleSheet ST = new iTextSharp.text.html.simpleparser.StyleSheet();
                ST.LoadTagStyle("body", "face", "Arial Unicode MS");
                ST.LoadTagStyle("body", "encoding", iTextSharp.text.pdf.BaseFont.IDENTITY_H);
                ST.LoadTagStyle("body", "font-size", "6");
                doc.Open();
                // The logo is required: if img/logo.png is missing, GetInstance throws and the
                // method returns the error text. It is scaled from pixels to points, so a 220 px
                // wide logo becomes 144 pt.
                iTextSharp.text.Image jpg = iTextSharp.text.Image.GetInstance(rootDirectory + "/img/logo.png");
                jpg.ScaleAbsolute(PixelsToPoints(jpg.Width), PixelsToPoints(jpg.Height));
                doc.Add(jpg);
                // The title and subtitle both use the times font variable, which is the Unicode
                // font when it is available.
                Font arial20 = new Font(times, 20, Font.BOLD, new BaseColor(54, 124, 209));
                Paragraph title = new Paragraph(rep_name, arial20);
                title.Alignment = Element.ALIGN_CENTER;
                doc.Add(title);
                Font arial10 = new Font(times, 10, Font.BOLD, new BaseColor(76, 76, 76));
                Paragraph subtitle = new Paragraph(rep_data, arial10);
                subtitle.Alignment = Element.ALIGN_CENTER;
                subtitle.SpacingAfter = 10;
                doc.Add(subtitle);

                // Items are added in list order. Anything not marked "table" or "graph" is
                // skipped.
                for (int i = 0; i < rpp.items.Count; i++)
                {
                    if (rpp.items[i].type == "table")
                    {
                        Table tbl = rpp.items[i].table;
                        if (tbl.rows.Count == 0)
                        {
                            continue;
                        }
                        // The PDF column count is the cell count of the widest row, and that row's
                        // pixel widths become the column widths.
                        int maxCells = 0;
                        int id_with_max = 0;
                        for (int j = 0; j < tbl.rows.Count; j++)
                        {
                            if (tbl.rows[j].cells.Count > maxCells)
                            {
                                maxCells = tbl.rows[j].cells.Count;
                                id_with_max = j;
                            }
                        }
                        if (maxCells == 0)
                        {
                            continue;
                        }
                        PdfPTable res = new PdfPTable(maxCells);
                        List<float> widths = new List<float>();
                        // SetWidths uses these values as relative proportions, so converting to
                        // points changes only their ratio, not the table's total width.
                        for (int j = 0; j < tbl.rows[id_with_max].cells.Count; j++) widths.Add(PixelsToPoints((float)tbl.rows[id_with_max].cells[j].style.width));
                        res.SetWidths(widths.ToArray());
                        int pix_width = 0;
                        // A width that does not parse as an integer leaves pix_width at 0, which
                        // selects full page width.
                        Int32.TryParse(tbl.width, out pix_width);

                        // Only a width between 1 and max_width is kept exactly. "500" becomes
                        // about 327.3 pt and is locked, while "1000" on a portrait page becomes
                        // 100% of the page width.
                        if ((pix_width != 0) && (pix_width < max_width))
                        {
                            res.TotalWidth = PixelsToPoints(pix_width);
                            res.LockedWidth = true;
                        }
                        else
                            res.WidthPercentage = 100;
                        // These leading rows repeat at the top of each page when the table breaks
                        // across pages.
                        if (tbl.header > 0) res.HeaderRows = tbl.header;
                        int tblFontSize = 10;
                        if (tbl.style.font_size != "") tblFontSize = Convert.ToInt32(tbl.style.font_size);
                        int tblFontBold = Font.NORMAL;
                        if (tbl.style.font_bold) tblFontBold = Font.BOLD;
                        BaseColor tblColor = BaseColor.BLACK;
                        if (tbl.style.font_color != "") tblColor = new BaseColor(ColorTranslator.FromHtml(tbl.style.font_color));
                        // Only a four-part space-separated margin is used: part 0 sets the spacing
                        // before the table and part 2 the spacing after it, both converted from
                        // pixels.
                        if (tbl.style.margin != "")
                        {
                            string[] margins = tbl.style.margin.Split(' ');
                            if (margins.Length == 4)
                            {
                                int left = Convert.ToInt32(margins[0]);
                                int top = Convert.ToInt32(margins[2]);
                                res.SpacingAfter = PixelsToPoints(top);
                                res.SpacingBefore = PixelsToPoints(left);
                            }
                        }
                        for (int j = 0; j < tbl.rows.Count; j++)
                        {
                            // Normal rows: each cell becomes a PdfPCell with the table font
                            // defaults overridden by the cell's own size, bold flag and colour.
                            if (!tbl.rows[j].cells[0].data.Contains("|img="))
                            {
                                for (int k = 0; k < tbl.rows[j].cells.Count; k++)
                                {
                                    int fz = tblFontSize;
                                    if (tbl.rows[j].cells[k].style.font_size != "") fz = Convert.ToInt32(tbl.rows[j].cells[k].style.font_size);
                                    int fb = tblFontBold;
                                    if (tbl.rows[j].cells[k].style.font_bold) fb = Font.BOLD;
                                    BaseColor color = tblColor;
                                    if (tbl.rows[j].cells[k].style.font_color != "") color = new BaseColor(ColorTranslator.FromHtml(tbl.rows[j].cells[k].style.font_color));
                                    Font cellFont = new Font(times, fz, fb,color);
                                    PdfPCell text = new PdfPCell(new Phrase(tbl.rows[j].cells[k].data, cellFont));
                                    text.VerticalAlignment = Element.ALIGN_MIDDLE;
                                    switch (tbl.rows[j].cells[k].style.align)
                                    {
                                        case "center": text.HorizontalAlignment = Element.ALIGN_CENTER; break;
                                        case "right": text.HorizontalAlignment = Element.ALIGN_RIGHT; break;
                                        case "left": text.HorizontalAlignment = Element.ALIGN_LEFT; break;
                                    }
                                    if (tbl.rows[j].cells[k].style.bg_color != "") text.BackgroundColor = new BaseColor(ColorTranslator.FromHtml(tbl.rows[j].cells[k].style.bg_color));                                    
                                    // PdfPTable fills columns left to right, so colspan and
                                    // rowspan use up positions of the maxCells columns in
                                    // following cells and rows.
                                    if (tbl.rows[j].cells[k].style.colspan > 1) text.Colspan = tbl.rows[j].cells[k].style.colspan;
                                    if (tbl.rows[j].cells[k].style.rowspan > 1) text.Rowspan = tbl.rows[j].cells[k].style.rowspan;
                                    res.AddCell(text);
                                }

                            }
                            else
                            {
                                // Rows from prepareForSerialize carry "caption|img=path" in their
                                // first cell. Only that first cell is used, and a marker that does
                                // not split into exactly two parts drops the row.
                                string[] parts = tbl.rows[j].cells[0].data.Split(new string[] { "|img=" }, StringSplitOptions.None);
                                if (parts.Length == 2)
                                {
                                    try
                                    {
                                        int k = 0;
                                        int fz = tblFontSize;
                                        if (tbl.rows[j].cells[k].style.font_size != "") fz = Convert.ToInt32(tbl.rows[j].cells[k].style.font_size);
                                        int fb = tblFontBold;
                                        if (tbl.rows[j].cells[k].style.font_bold) fb = Font.BOLD;
                                        BaseColor color = tblColor;
                                        if (tbl.rows[j].cells[k].style.font_color != "") color = new BaseColor(ColorTranslator.FromHtml(tbl.rows[j].cells[k].style.font_color));
                                        Font cellFont = new Font(times, fz, fb, color);
                                        // The image path is relative to rootDirectory, with '/'
                                        // turned into the platform separator. A missing or
                                        // unreadable file throws into the empty catch, and the row
                                        // adds nothing.
                                        System.Drawing.Image img = System.Drawing.Image.FromFile(rootDirectory + parts[1].Replace('/', Path.DirectorySeparatorChar));
                                        if (img != null)
                                        {
                                            // Image size comes from its pixel size converted to
                                            // points, so a 330 px wide picture is drawn 216 pt
                                            // wide.
                                            int ImageWidth = (int)PixelsToPoints(img.Width);
                                            int ImageHeight = (int)PixelsToPoints(img.Height);
                                            iTextSharp.text.Image im = iTextSharp.text.Image.GetInstance(img, BaseColor.WHITE);
                                            im.Alignment = iTextSharp.text.Image.ALIGN_CENTER;
                                            im.ScaleAbsolute(ImageWidth, ImageHeight);
                                            PdfPCell picture = new PdfPCell(im);
                                            picture.VerticalAlignment = Element.ALIGN_MIDDLE;
                                            switch (tbl.rows[j].cells[k].style.align)
                                            {
                                                case "center": picture.HorizontalAlignment = Element.ALIGN_CENTER; break;
                                                case "right": picture.HorizontalAlignment = Element.ALIGN_RIGHT; break;
                                                case "left": picture.HorizontalAlignment = Element.ALIGN_LEFT; break;
                                            }
                                            if (tbl.rows[j].cells[k].style.bg_color != "") picture.BackgroundColor = new BaseColor(ColorTranslator.FromHtml(tbl.rows[j].cells[k].style.bg_color));
                                            if (tbl.rows[j].cells[k].style.colspan > 1) picture.Colspan = tbl.rows[j].cells[k].style.colspan;
                                            if (tbl.rows[j].cells[k].style.rowspan > 1) picture.Rowspan = tbl.rows[j].cells[k].style.rowspan;
                                            // The picture cell and the caption cell that follows
                                            // have no border, so the pair looks like one captioned
                                            // image.
                                            picture.Border = 0;
                                            res.AddCell(picture);
                                        }
                                        // The caption is added as its own cell after the picture
                                        // and takes the next table position, using the first
                                        // cell's alignment, colour and spans.
                                        PdfPCell text = new PdfPCell(new Phrase(parts[0], cellFont));
                                        text.VerticalAlignment = Element.ALIGN_MIDDLE;
                                        switch (tbl.rows[j].cells[k].style.align)
                                        {
                                            case "center": text.HorizontalAlignment = Element.ALIGN_CENTER; break;
                                            case "right": text.HorizontalAlignment = Element.ALIGN_RIGHT; break;
                                            case "left": text.HorizontalAlignment = Element.ALIGN_LEFT; break;
                                        }
                                        if (tbl.rows[j].cells[k].style.bg_color != "") text.BackgroundColor = new BaseColor(ColorTranslator.FromHtml(tbl.rows[j].cells[k].style.bg_color));
                                        if (tbl.rows[j].cells[k].style.colspan > 1) text.Colspan = tbl.rows[j].cells[k].style.colspan;
                                        if (tbl.rows[j].cells[k].style.rowspan > 1) text.Rowspan = tbl.rows[j].cells[k].style.rowspan;
                                        text.Border = 0;
                                        res.AddCell(text);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        if (res != null) doc.Add(res);
                    }
                    // Graph items are rendered to a bitmap and added as a centred image sized from
                    // the graph's pixel dimensions. A graph without curves produces nothing.
                    if (rpp.items[i].type == "graph")
                    {
                        Graph grp = rpp.items[i].graph;
                        int ImageWidth = (int)PixelsToPoints(grp.width);
                        int ImageHeight = (int)PixelsToPoints(grp.height);
                        System.Drawing.Image img = getImageFromGraph(grp);
                        if (img != null)
                        {
                            iTextSharp.text.Image im = iTextSharp.text.Image.GetInstance(img, BaseColor.WHITE);
                            im.Alignment = iTextSharp.text.Image.ALIGN_CENTER;
                            im.ScaleAbsolute(ImageWidth, ImageHeight);
                            doc.Add(im);
                        }

                    }
                }

                // Closing the document finishes writing the PDF to the file. It is skipped if
                // anything above threw.
                doc.Close();

            }
            catch (Exception exc)
            {
                Res = exc.ToString();
            }
            return Res;
        }

        /// <summary>
        /// Draws all curves of a graph into one chart image at the graph's pixel size. It returns
        /// null when there are no curves, which the PDF export treats as nothing to add.
        /// </summary>
        public static System.Drawing.Image getImageFromGraph(Graph grp)
        {
            if (grp.curves.Count == 0) return null;
            reportChart chart = new reportChart(grp.width, grp.height);
            System.Drawing.Image img = null;
            for (int i = 0; i < grp.curves.Count; i++)
            {
                List<object> Xs = new List<object>();
                List<double> Ys = new List<double>();
                for(int j =0;j< grp.curves[i].points.Length; j++)
                {
                    // For date axes, X values are milliseconds since 1970-01-01 00:00: 86400000
                    // becomes 1970-01-02 00:00. The DateTime is created without a time zone kind.
                    if (grp.XAxisType == "date") 
                        Xs.Add(new DateTime(1970, 1, 1, 0, 0, 0).AddMilliseconds(grp.curves[i].points[j][0]));
                    else Xs.Add(grp.curves[i].points[j][0]);
                    // Each point is read as [x, y]: index 0 is the X value and index 1 the Y
                    // value.
                    Ys.Add(grp.curves[i].points[j][1]);
                }
                string s = "";
                // Each curve gets its own label and colour, and the axis names are passed again
                // for every curve. The colour string must be a valid HTML colour, or
                // ColorTranslator throws.
                chart.addCurve(grp.XAxisType == "date", Xs, Ys, grp.YAxisName, grp.curves[i].label, grp.XAxisName,out s, ColorTranslator.FromHtml(grp.curves[i].color));                    
            }
            img = chart.getImage(false, "");
            return img;
        }
        /// <summary>
        /// Builds the report as HTML: the title block, then one centred bordered table per table
        /// item. With fullHTML false only the body fragment is returned, for embedding in a page.
        /// Any exception text is returned in place of the HTML.
        /// </summary>
        public string toHTMLString(bool fullHTML)
        {
            string HTML = string.Empty;
            try
            {
                StringBuilder sb = new StringBuilder();
                if (fullHTML)
                {
                    sb.Append("<html>");
                    sb.Append("<head>");
                    sb.Append(string.Format("<title>{0}</title>", rep_name));
                    sb.Append("</head>");
                    sb.Append("<body>");
                }
                sb.Append("<div align=\"center\">");
                // The heading colours match the Excel and PDF title and subtitle colours.
                string output = "<span style=\"font-size:30px !important; color:#367cd1\">" + rep_name + "</span><br />";
                sb.Append(output);
                output = "<span style=\"font-size:14px !important; color:#4c4c4c\">" + rep_data + "</span>";
                sb.Append(output);
                sb.Append("</div>");
                sb.Append("<br>");
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].type == "table")
                    {
                        // The table style always sets collapsed borders and a grey text colour. A
                        // table margin string is passed through unchanged as CSS.
                        string style = "color:#4C4C4C;border-collapse:collapse;";
                        Table tbl = items[i].table;
                        string tbl_font_color = items[i].table.style.font_color;
                        string tbl_font_size = items[i].table.style.font_size;
                        string tbl_font_bold = items[i].table.style.font_bold.ToString();
                        if (items[i].table.style.margin != "") style += " margin:" + items[i].table.style.margin + ";";
                        // The to-print class and the raw tbl.width value are written into the
                        // table tag exactly as stored.
                        output = "<div align=\"center\"><table class=\"to-print\" border=\"1\" width=\"" + tbl.width + "\" cellspacing=\"0\" style=\"" + style + "\">";
                        for (int j = 0; j<tbl.rows.Count; j++)
                        {
                            // Rows already converted to the "|img=" marker are left out of the
                            // HTML. Unconverted rows still carry their img markup, which the
                            // browser renders.
                            if (tbl.rows[j].cells[0].data.Contains("|img="))
                            {
                            }
                            else
                            {
                                TableRow rw = tbl.rows[j];
                                output += "<tr";
                                output += ">";
                                for (int k = 0; k < rw.cells.Count; k++)
                                {
                                    TableCell cell = rw.cells[k];
                                    output += "<td";
                                    if (cell.style.colspan > 1) output += " colspan=\"" + cell.style.colspan + "\"";
                                    if (cell.style.rowspan > 1) output += " rowspan=\"" + cell.style.rowspan + "\"";
                                    if (cell.style.align != "") output += " align=\"" + cell.style.align + "\"";
                                    if (cell.style.bg_color != "") output += " bgcolor=\"" + cell.style.bg_color + "\"";
                                    // Column widths are written only on the first row's cells,
                                    // which is enough for the browser to size the columns.
                                    if (j == 0) output += " width=\"" + cell.style.width + "\"";
                                    string style2 = "";
                                    // Each cell starts from the table's font colour, size and bold
                                    // text, then takes any non-empty cell values over them.
                                    string curFontColor = tbl_font_color;
                                    string curFontSize = tbl_font_size;
                                    string curFontBold = tbl_font_bold;
                                    if (cell.style.font_color != "") curFontColor = cell.style.font_color;
                                    if (cell.style.font_bold) curFontBold = "true";
                                    if (cell.style.font_size != "") curFontSize = cell.style.font_size;
                                    if (curFontColor != "") style2 += "color:" + curFontColor + "; ";
                                    if (curFontBold == "true") style2 += " font-weight:bold;";
                                    // Font sizes are written in points, which matches the point
                                    // sizes used by the Excel and PDF exports.
                                    if (curFontSize != "") style2 += " font-size:" + curFontSize + "pt;";
                                    if (style2 != "") output += " style=\"" + style2 + "\"";
                                    output += ">";
                                    // Cell data is appended as markup, so tags inside the data,
                                    // such as img or br, become part of the HTML.
                                    output += rw.cells[k].data;
                                    output += "</td>";

                                }
                                output += "</tr>";
                            }
                        }
                        output += "</table></div>";
                        sb.Append(output);
                    }

                }
                if (fullHTML)
                {
                    sb.Append("</body>");
                    sb.Append("</html>");
                }
                HTML = sb.ToString();
            }
            catch (Exception exc)
            {
                HTML = exc.ToString();
            }

            return HTML;
        }

        /// <summary>
        /// Rewrites first cells holding inline image markup into the "caption|img=path" form that
        /// exportToPDF reads. Any exception stops all further rewriting, but cells already changed
        /// stay changed.
        /// </summary>
        public void prepareForSerialize()
        {
            //work with emfedded img
            try
            {
                for (int r = 0; r < items.Count; r++)
                {
                    // Graph items have no table and are skipped.
                    if (items[r].table == null) continue;
                    for (int i = 0; i < items[r].table.rows.Count; i++)
                    {
                        // Only the first cell of a row is checked, and only that cell is
                        // rewritten.
                        if (items[r].table.rows[i].cells[0].data.Contains("img src="))
                        {
                            // Trace: from <img src="/img/a.png" ...><br>Speed, els[0] minus the
                            // prefix becomes /img/a.png" ...>, it is cut just after .png", the
                            // quotes are removed, and the cell becomes Speed|img=/img/a.png. It
                            // needs at least one <br>, or els[1] throws.
                            string [] els = items[r].table.rows[i].cells[0].data.Split(new string[] { "<br>" }, StringSplitOptions.None);
                            string img = els[0].Replace("<img src=\"","");
                            img = img.Substring(0, img.IndexOf(".png\"") + ".png\"".Length).Replace("\"", "");
                            items[r].table.rows[i].cells[0].data = els[1] + "|img=" + img;
                        }                        
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a report by type for the given objects and period. It returns null if anything
        /// throws, and the error is logged. Each matching branch passes the same Structure through
        /// a builder once per object, and each call returns the updated report.
        /// </summary>
        public static Structure getReportByType(FMWork fmworkGlobal,   List<ulong> obj_uids, DateTime from, DateTime to, string rep_type, fmSession fmsessGlobal)
        {
            Structure res = null;
            try
            {                
                Structure report = new Structure();
                // The end of the period is clamped to the current UTC time, so no builder asks for
                // future data.
                if (to > DateTime.UtcNow) to = DateTime.UtcNow;
                // A log entry is opened before building. Its id is closed by updateReportLogInfo
                // only after a successful build.
                ulong id = WebStatic.addReportLogInfo(fmworkGlobal, from, to, obj_uids.Count, rep_type, fmsessGlobal.Id_user);
                // One ObjectsManager for all objects is shared by every builder call below.
                ObjectsManager OM = new ObjectsManager(fmworkGlobal, obj_uids, fmsessGlobal.Lang);
                OM.SetWorkReports();
                // Lower-casing makes the fixed type names below match case-insensitively. The
                // prefixed "constr-" and "templ-" forms keep their numeric ids.
                rep_type = rep_type.ToLower();
                // The branches are separate if statements, not an else chain. Each compares
                // against a different literal, so one type string selects one branch.
                if (rep_type == "stops")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        // The fixed stops report uses a 300 second (5 minute) threshold. The
                        // template path reaches the same value from its default of 5 minutes times
                        // 60.
                        report = WebStatic.getStopsReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, 300, report, OM);
                    }
                }
                if (rep_type == "mileage")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        MileageReport.MileageReportObjectsData od = new MileageReport.MileageReportObjectsData();
                        // The per-object mileage data returned through od is dropped here. Only
                        // the template path collects it for a consolidated table.
                        report = WebStatic.getMileageReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, true, report, OM, out od);
                    }
                }
                if (rep_type == "routes")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getRoutesReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, true, true, 0, report, OM, true);
                    }
                }
                if (rep_type == "motohours")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getMotohoursReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, true, report, OM, false);
                    }
                }
                if (rep_type == "fuel")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getFuelReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, false, true, false, report, OM, false, false);
                    }
                }
                if (rep_type == "normafuel")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getNormalFuelReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, true, report, OM);
                    }
                }
                if (rep_type == "speed")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getSpeedAlarmsReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, true, 0, 0, report, OM,0);
                    }
                }
                if (rep_type == "devstatus")
                {
                    // Counts objects whose status call reported true, and passes that count with
                    // the object total to addTotal for the summary.
                    int n = 0;
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        bool res_b = false;
                        report = WebStatic.getDeviceStatusReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, out res_b, 72, report, OM);
                        if (res_b) n++;
                    }
                    report = DeviceStatusReport.addTotal(fmsessGlobal, obj_uids.Count, n, report);
                }
                if (rep_type == "extdevstatus")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        // i + 1 passes a 1-based position for each object.
                        report = WebStatic.getExtendedDeviceStatusReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, 72, true, i + 1, report, OM);
                    }
                }
                if (rep_type == "worktime")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getWorkTimeReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, true, report, OM);
                    }
                }
                if (rep_type == "shifts")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getShiftsReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, true, report, OM);
                    }
                }
                if (rep_type == "geozonescontrol")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getGeoZonesControlReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, report, OM);
                    }
                }
                if (rep_type == "termo")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getThermoReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, true, report, OM);
                    }
                }
                if (rep_type == "actions")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getActionsReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, 300, report, OM);
                    }
                }
                if (rep_type == "sos")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getSosReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, report, OM);
                    }
                }
                if (rep_type == "shake")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = ShakeReport2.getReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, report, OM, true);
                    }
                }
                if (rep_type == "agro")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getAgroReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, false, report, OM, false, 0, false);
                    }
                }
                if (rep_type == "idents")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getIdentsReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, report, OM);
                    }
                }
                if (rep_type == "task")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getTaskReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, report, OM, true, true);
                    }
                }
                if (rep_type == "addequip")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getAdditionalEquipmentReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, report, OM, true,true, 5);
                    }
                }
                if (rep_type == "consolidzones")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getConsolidateZonesReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, report, OM);
                    }
                }
                if (rep_type == "fueldistribution")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getFuelDistributionReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, report, OM, false, false, false, false, false, false);
                    }
                }

                // Report-constructor reports carry their stored id after the prefix: "constr-42"
                // loads constructor 42. A non-numeric suffix throws, so null is returned.
                if (rep_type.Contains("constr-"))
                {
                    UInt64 in_id = Convert.ToUInt64(rep_type.Replace("constr-", ""));
                    reportConstructor RC = reportConstructor.load(fmworkGlobal, in_id);
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = RC.getReportForWeb(ref report, fmworkGlobal, from, to, obj_uids[i], fmsessGlobal.Time_zone, fmsessGlobal.Lang, OM);
                    }
                }
                if (rep_type == "weight")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = WebStatic.getWeightReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, true, true, report, OM);
                    }
                }
                if (rep_type == "platon")
                {
                    for (int i = 0; i < obj_uids.Count; i++)
                    {
                        report = PlatonReport.getReport(fmworkGlobal, from, to, obj_uids[i], fmsessGlobal, report, OM,50, 1.53);
                    }
                }

                // Template reports load their settings by id from the "templ-" suffix. They use
                // the template's own selectedObjects, not the obj_uids passed in, while the log
                // entry still counts obj_uids.
                if (rep_type.Contains("templ-"))
                {
                    UInt64 in_id = Convert.ToUInt64(rep_type.Replace("templ-", ""));
                    reportTemplate templ = reportTemplate.loadById(fmworkGlobal, in_id);
                    string str_val = "";
                    #region parameters
                    // templ.repType is matched case-sensitively as stored, so the fuel-norm
                    // template needs "normaFuel" while the fixed path uses "normafuel". A missing
                    // parameter keeps the default set before it. A value that does not parse makes
                    // Convert throw, so null is returned.
                    switch (templ.repType)
                    {
                        case "stops":
                            // Stop time is stored in minutes and passed in seconds: the default 5
                            // becomes 300.
                            str_val = templ.GetParamValueByName("time_stopping");
                            uint timeStopping= 5;
                            if (!string.IsNullOrEmpty(str_val)) timeStopping = Convert.ToUInt32(str_val);
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getStopsReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, timeStopping * 60, report, OM);
                            }
                            break;
                        case "mileage":
                            bool groupByDay= false;
                            str_val = templ.GetParamValueByName("group_by_day");
                            if (!string.IsNullOrEmpty(str_val)) groupByDay = Convert.ToBoolean(str_val);
                            // Per-object mileage data is collected so it can be summarised across
                            // all objects when show_consolid_table is true.
                            List<MileageReport.MileageReportObjectsData> mileagesObjectsRecords = new List<MileageReport.MileageReportObjectsData>();
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                MileageReport.MileageReportObjectsData od = new MileageReport.MileageReportObjectsData();
                                report = WebStatic.getMileageReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, groupByDay, report, OM, out od);
                                mileagesObjectsRecords.Add(od);
                            }
                            str_val = templ.GetParamValueByName("show_consolid_table");
                            bool show_consolid_table = false;
                            if (!string.IsNullOrEmpty(str_val)) show_consolid_table = Convert.ToBoolean(str_val);
                            if (show_consolid_table) report = MileageReport.AddConsolidTable(report, mileagesObjectsRecords, fmsessGlobal.Lang);
                            break;
                        case "geozones":
                            str_val = templ.GetParamValueByName("min_location");
                            uint time_geozone = 5;
                            if (!string.IsNullOrEmpty(str_val)) time_geozone = Convert.ToUInt32(str_val);
                            str_val = templ.GetParamValueByName("group_zones_by_obj");
                            bool group_zones_by_obj = true;
                            if (!string.IsNullOrEmpty(str_val)) group_zones_by_obj = Convert.ToBoolean(str_val);
                            // Grouped by object, each vehicle gets its own section. Otherwise the
                            // loop runs over the zones in additionalUids, and each zone is
                            // reported against all selected objects.
                            if (group_zones_by_obj)
                            {
                                for (int i = 0; i < templ.selectedObjects.Count; i++)
                                {
                                    report = WebStatic.getGeoZonesReportByObject(fmworkGlobal, from, to, templ.selectedObjects[i],fmsessGlobal, time_geozone * 60, report, OM, templ.additionalUids);
                                }
                            }
                            else
                            {
                                str_val = templ.GetParamValueByName("show_unvisited");
                                bool show_unvisited = false;
                                if (!string.IsNullOrEmpty(str_val)) show_unvisited = Convert.ToBoolean(str_val);
                                str_val = templ.GetParamValueByName("not_show_visited");
                                bool not_show_visited = false;
                                if (!string.IsNullOrEmpty(str_val)) not_show_visited = Convert.ToBoolean(str_val);
                                // The same Hashtable is passed by ref to every per-zone call, so
                                // the calls can share per-object state across zones.
                                Hashtable hstByOb = new Hashtable();
                                for (int i = 0; i < templ.additionalUids.Count; i++)
                                {                                    
                                    report = GeoZonesEntrancesReport.getReportByZone(fmworkGlobal, from, to, templ.additionalUids[i], fmsessGlobal, time_geozone * 60, report, OM, templ.selectedObjects, ref  hstByOb, show_unvisited, not_show_visited);
                                }
                            }
                            break;
                        case "routes":
                            str_val = templ.GetParamValueByName("min_location");
                            int interval_routes= 5;
                            if (!string.IsNullOrEmpty(str_val)) interval_routes = Convert.ToInt32(str_val);
                            str_val = templ.GetParamValueByName("show_incomplete");
                            bool show_incomplete= false;
                            if (!string.IsNullOrEmpty(str_val)) show_incomplete = Convert.ToBoolean(str_val);
                            str_val = templ.GetParamValueByName("show_geozones_entrances");
                            bool show_geozones_entrances = false;
                            if (!string.IsNullOrEmpty(str_val)) show_geozones_entrances = Convert.ToBoolean(str_val);
                            str_val = templ.GetParamValueByName("group_by_routes");
                            bool group_by_routes = false;
                            if (!string.IsNullOrEmpty(str_val)) group_by_routes = Convert.ToBoolean(str_val);

                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getRoutesReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, show_incomplete, show_geozones_entrances,interval_routes * 60, report, OM, group_by_routes);
                            }
                            break;
                        case "motohours":
                            bool group_by_day = false;
                            str_val = templ.GetParamValueByName("group_by_day");
                            if (!string.IsNullOrEmpty(str_val)) group_by_day = Convert.ToBoolean(str_val);

                            bool show_details = false;
                            str_val = templ.GetParamValueByName("showDetails");
                            if (!string.IsNullOrEmpty(str_val)) show_details = Convert.ToBoolean(str_val);

                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getMotohoursReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, group_by_day, report, OM, show_details);
                            }
                            break;
                        case "fuel":
                            bool group_by_shifts = false;
                            str_val = templ.GetParamValueByName("group_by_shifts");
                            if (!string.IsNullOrEmpty(str_val)) group_by_shifts = Convert.ToBoolean(str_val);

                            bool subtract_drain = false;
                            str_val = templ.GetParamValueByName("subtract_drain");
                            if (!string.IsNullOrEmpty(str_val)) subtract_drain = Convert.ToBoolean(str_val);

                            bool show_fuel_chart = false;
                            str_val = templ.GetParamValueByName("show_fuel_chart");
                            if (!string.IsNullOrEmpty(str_val)) show_fuel_chart = Convert.ToBoolean(str_val);

                            bool source_sensor_data = false;
                            str_val = templ.GetParamValueByName("source_sensor_data");
                            if (!string.IsNullOrEmpty(str_val)) source_sensor_data = Convert.ToBoolean(str_val);

                            bool compar_chart = false;
                            str_val = templ.GetParamValueByName("compar_chart");
                            if (!string.IsNullOrEmpty(str_val)) compar_chart = Convert.ToBoolean(str_val);

                            bool speed_chart = false;
                            str_val = templ.GetParamValueByName("speed_chart");
                            if (!string.IsNullOrEmpty(str_val)) speed_chart = Convert.ToBoolean(str_val);

                            bool ign_chart = false;
                            str_val = templ.GetParamValueByName("ign_chart");
                            if (!string.IsNullOrEmpty(str_val)) ign_chart = Convert.ToBoolean(str_val);

                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = FuelReport.getReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, subtract_drain, show_fuel_chart, source_sensor_data, report, OM, compar_chart, speed_chart, false, group_by_shifts, ign_chart);
                            }

                            break;
                        case "normaFuel":
                            bool group_normaFuel_by_day = false;
                            str_val = templ.GetParamValueByName("group_by_day");
                            if (!string.IsNullOrEmpty(str_val)) group_normaFuel_by_day = Convert.ToBoolean(str_val);
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getNormalFuelReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, group_normaFuel_by_day, report, OM);
                            }
                            break;
                        case "speed":
                            bool use_from_speed_refer = false;
                            str_val = templ.GetParamValueByName("use_from_speed_refer");
                            if (!string.IsNullOrEmpty(str_val)) use_from_speed_refer = Convert.ToBoolean(str_val);
                            str_val = templ.GetParamValueByName("min_speed");
                            int min_spd = 0;
                            if (!string.IsNullOrEmpty(str_val)) min_spd = Convert.ToInt32(str_val);
                            str_val = templ.GetParamValueByName("time_alarm");
                            int time_sp = 0;
                            if (!string.IsNullOrEmpty(str_val)) time_sp = Convert.ToInt32(str_val);
                            str_val = templ.GetParamValueByName("min_allowed_speed");
                            int min_al_spd = 0;
                            if (!string.IsNullOrEmpty(str_val)) min_al_spd = Convert.ToInt32(str_val);
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getSpeedAlarmsReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, use_from_speed_refer, min_spd, time_sp, report, OM, min_al_spd);
                            }
                            break;
                        case "worktime":
                            bool group_worktime_by_day = false;
                            str_val = templ.GetParamValueByName("group_by_day");
                            if (!string.IsNullOrEmpty(str_val)) group_worktime_by_day = Convert.ToBoolean(str_val);
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getWorkTimeReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, group_worktime_by_day, report, OM);
                            }
                            break;
                        case "shifts":
                            bool group_shifts_by_day = false;
                            str_val = templ.GetParamValueByName("group_by_day");
                            if (!string.IsNullOrEmpty(str_val)) group_shifts_by_day = Convert.ToBoolean(str_val);
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getShiftsReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, group_shifts_by_day, report, OM);
                            }
                            break;
                        case "geozonescontrol":
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getGeoZonesControlReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM);
                            }
                            break;
                        case "termo":
                            bool show_chart = false;
                            str_val = templ.GetParamValueByName("show_chart");
                            if (!string.IsNullOrEmpty(str_val)) show_chart = Convert.ToBoolean(str_val);

                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getThermoReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, show_chart, report, OM);
                            }
                            break;
                        case "actions":
                            str_val = templ.GetParamValueByName("time_stopping");
                            uint store_time = 5;
                            if (!string.IsNullOrEmpty(str_val)) store_time = Convert.ToUInt32(str_val);
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getActionsReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, store_time * 60, report, OM);
                            }
                            break;
                        case "sos":
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getSosReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM);
                            }
                            break;
                        case "shake":
                            bool show_shake_alarms = false;
                            str_val = templ.GetParamValueByName("show_alarms");
                            if (!string.IsNullOrEmpty(str_val)) show_shake_alarms = Convert.ToBoolean(str_val);
                            // Shake periods from all objects are gathered first. The report is
                            // then built once from the whole set so it can be grouped by driver.
                            List<ShakeReport2.driverPeriodInfo> periods_for_group = new List<ShakeReport2.driverPeriodInfo>();
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                List<ShakeReport2.driverPeriodInfo> periods = ShakeReport2.getReportInfo(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, OM, show_shake_alarms);
                                if ((periods != null)&& (periods.Count>0))
                                    periods_for_group.AddRange(periods);
                            }                            
                            bool group_shake_by_driver = false;
                            str_val = templ.GetParamValueByName("group_shake_by_driver");
                            if (!string.IsNullOrEmpty(str_val)) group_shake_by_driver = Convert.ToBoolean(str_val);
                            // This assignment replaces the report with a new one built from the
                            // collected periods.
                            report = ShakeReport2.getReport(fmworkGlobal, from, to, fmsessGlobal, show_shake_alarms, periods_for_group, group_shake_by_driver);
                            break;
                        case "agro":
                            bool group_agro_by_shifts = false;
                            str_val = templ.GetParamValueByName("group_by_shifts");
                            if (!string.IsNullOrEmpty(str_val)) group_agro_by_shifts = Convert.ToBoolean(str_val);
                            bool disable_agro_track_overlay = false;
                            str_val = templ.GetParamValueByName("disable_agro_track_overlay");
                            if (!string.IsNullOrEmpty(str_val)) disable_agro_track_overlay = Convert.ToBoolean(str_val);
                            str_val = templ.GetParamValueByName("min_agro_work_area");
                            int min_agro_area= 5;
                            if (!string.IsNullOrEmpty(str_val)) min_agro_area = Convert.ToInt32(str_val);
                            bool show_agro_alarms = false;
                            str_val = templ.GetParamValueByName("show_alarms");
                            if (!string.IsNullOrEmpty(str_val)) show_agro_alarms = Convert.ToBoolean(str_val);
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getAgroReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, group_agro_by_shifts, report, OM, disable_agro_track_overlay, min_agro_area, show_agro_alarms);
                            }
                            break;
                        case "idents":
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getIdentsReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM);
                            }
                            break;
                        case "task":
                            bool show_visits = false;
                            str_val = templ.GetParamValueByName("show_visits");
                            if (!string.IsNullOrEmpty(str_val)) show_visits = Convert.ToBoolean(str_val);
                            bool show_task_alarms = false;
                            str_val = templ.GetParamValueByName("show_alarms");
                            if (!string.IsNullOrEmpty(str_val)) show_task_alarms = Convert.ToBoolean(str_val);
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getTaskReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM, show_task_alarms, show_visits);
                            }
                            break;
                        case "addequip":  
                            bool group_addequip_by_day = false;
                            str_val = templ.GetParamValueByName("group_by_day");
                            if (!string.IsNullOrEmpty(str_val)) group_addequip_by_day = Convert.ToBoolean(str_val);

                            bool show_stops_work = false;
                            str_val = templ.GetParamValueByName("show_stops_work");
                            if (!string.IsNullOrEmpty(str_val)) show_stops_work = Convert.ToBoolean(str_val);

                            str_val = templ.GetParamValueByName("time_stopping");
                            int time_stops_alarm_addequip = 5;
                            if (!string.IsNullOrEmpty(str_val)) time_stops_alarm_addequip = Convert.ToInt32(str_val);

                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getAdditionalEquipmentReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM, group_addequip_by_day,show_stops_work, time_stops_alarm_addequip*60);
                            }
                            break;
                        case "consolidzones":                            
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getConsolidateZonesReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM);
                            }
                            break;
                        case "fueldistribution":
                            bool compar_chart_fueldistribution = false;
                            str_val = templ.GetParamValueByName("compar_chart");
                            if (!string.IsNullOrEmpty(str_val)) compar_chart_fueldistribution = Convert.ToBoolean(str_val);

                            bool speed_chart_fueldistribution = false;
                            str_val = templ.GetParamValueByName("speed_chart");
                            if (!string.IsNullOrEmpty(str_val)) speed_chart_fueldistribution = Convert.ToBoolean(str_val);

                            bool ign_chart_fueldistribution = false;
                            str_val = templ.GetParamValueByName("ign_chart");
                            if (!string.IsNullOrEmpty(str_val)) ign_chart_fueldistribution = Convert.ToBoolean(str_val);

                            bool group_by_sensors = false;
                            str_val = templ.GetParamValueByName("group_by_sensors");
                            if (!string.IsNullOrEmpty(str_val)) group_by_sensors = Convert.ToBoolean(str_val);

                            bool control_recipient = false;
                            str_val = templ.GetParamValueByName("control_recipient");
                            if (!string.IsNullOrEmpty(str_val)) control_recipient = Convert.ToBoolean(str_val);

                            bool show_sensor_info = false;
                            str_val = templ.GetParamValueByName("show_sensor_info");
                            if (!string.IsNullOrEmpty(str_val)) show_sensor_info = Convert.ToBoolean(str_val);

                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getFuelDistributionReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM,compar_chart_fueldistribution, speed_chart_fueldistribution, ign_chart_fueldistribution, group_by_sensors, control_recipient, show_sensor_info);
                            }
                            break;

                        case "weight":
                            bool show_weight_chart = false;
                            str_val = templ.GetParamValueByName("show_chart");
                            if (!string.IsNullOrEmpty(str_val)) show_weight_chart = Convert.ToBoolean(str_val);
                            bool group_by_day_weight = false;
                            str_val = templ.GetParamValueByName("group_by_day");
                            if (!string.IsNullOrEmpty(str_val)) group_by_day_weight = Convert.ToBoolean(str_val);

                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getWeightReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, show_weight_chart, group_by_day_weight, report, OM);
                            }
                            break;
                        case "taho":
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = WebStatic.getTahoReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM);
                            }
                            break;
                        case "taho_driver":
                            // Only drivers visible to the user's group are considered. Ids in
                            // additionalUids that are not among them are skipped silently.
                            List<fmDriver> dr = NORTALIN.Web.WebStatic.getVisibleDrivers(fmworkGlobal, fmsessGlobal.Id_group_user);
                            for (int i = 0; i < templ.additionalUids.Count; i++)
                            {
                                fmDriver cur_dr = dr.FirstOrDefault(x => x.Uid == templ.additionalUids[i]);
                                if (cur_dr == null) continue;
                                report = NORTALIN.Web.WebStatic.getTahoDriverReport(fmworkGlobal, from, to, cur_dr, fmsessGlobal, report);
                            }
                            break;
                        case "events":
                            str_val = templ.GetParamValueByName("group_events_by_obj");
                            bool group_events_by_obj = true;
                            if (!string.IsNullOrEmpty(str_val)) group_events_by_obj = Convert.ToBoolean(str_val);
                            str_val = templ.GetParamValueByName("min_inactivity_minutes");
                            int time_events_min = 0;
                            if (!string.IsNullOrEmpty(str_val)) time_events_min = Convert.ToInt32(str_val);
                            str_val = templ.GetParamValueByName("min_inactivity_seconds");
                            int time_events_sec = 0;
                            if (!string.IsNullOrEmpty(str_val)) time_events_sec = Convert.ToInt32(str_val);
                            
                            // The inactivity threshold combines two parameters: 2 minutes and 30
                            // seconds give 150 seconds. When grouping by object, the per-event
                            // reports only collect alarms, and the final report is rebuilt from
                            // all of them together.
                            if (group_events_by_obj)
                            {
                                List<fmAlarm> allAlarms = new List<fmAlarm>();
                                for (int i = 0; i < templ.additionalUids.Count; i++)
                                {
                                    fmEvent ev = fmEvent.Load(fmworkGlobal, templ.additionalUids[i]);
                                    List<fmAlarm> current_alarm_list = new List<fmAlarm>();
                                    report = EventsReport.getReportByEvent(fmworkGlobal, from, to, ev, fmsessGlobal, report, templ.selectedObjects, time_events_min * 60 + time_events_sec, out current_alarm_list, true, false);
                                    allAlarms.AddRange(current_alarm_list);
                                }
                                // This assignment replaces the report built by the per-event calls
                                // above.
                                report = EventsReport.getReportByObject(fmworkGlobal, from, to, fmsessGlobal, allAlarms, false);
                            }
                            else
                            {
                                for (int i = 0; i < templ.additionalUids.Count; i++)
                                {
                                    fmEvent ev = fmEvent.Load(fmworkGlobal, templ.additionalUids[i]);
                                    List<fmAlarm> current_alarm_list = new List<fmAlarm>();
                                    report = EventsReport.getReportByEvent(fmworkGlobal, from, to, ev, fmsessGlobal, report, templ.selectedObjects, time_events_min * 60 + time_events_sec, out current_alarm_list, false, false);
                                }
                            }
                            break;
                        case "device_work":
                            str_val = templ.GetParamValueByName("min_duration_gps");
                            int time_gps = 5;
                            if (!string.IsNullOrEmpty(str_val)) time_gps = Convert.ToInt32(str_val);
                            str_val = templ.GetParamValueByName("gps_check");
                            bool gps_check = true;
                            if (!string.IsNullOrEmpty(str_val)) gps_check = Convert.ToBoolean(str_val);
                            // A disabled check sets its time to -1, which reaches the builder as
                            // -60 seconds after the conversion below. The same applies to GSM and
                            // external power.
                            if (!gps_check) time_gps = -1;
                            str_val = templ.GetParamValueByName("min_duration_gsm");
                            int time_gsm = 5;
                            if (!string.IsNullOrEmpty(str_val)) time_gsm = Convert.ToInt32(str_val);
                            str_val = templ.GetParamValueByName("gsm_check");
                            bool gsm_check = true;
                            if (!string.IsNullOrEmpty(str_val)) gsm_check = Convert.ToBoolean(str_val);
                            if (!gsm_check) time_gsm = -1;
                            str_val = templ.GetParamValueByName("min_duration_extpwr");
                            int time_extpwr = 5;
                            if (!string.IsNullOrEmpty(str_val)) time_extpwr = Convert.ToInt32(str_val);
                            str_val = templ.GetParamValueByName("pwr_check");
                            bool pwr_check = true;
                            if (!string.IsNullOrEmpty(str_val)) pwr_check = Convert.ToBoolean(str_val);
                            if (!pwr_check) time_extpwr = -1;
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = DeviceWorkReport.getReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM, time_gps * 60, time_extpwr * 60, time_gsm*60,false);
                            }
                            break;

                        case "alarms":
                            str_val = templ.GetParamValueByName("min_inactivity_minutes");
                            // The alarm report takes this value as stored, without the
                            // minutes-to-seconds conversion used by other templates. The default
                            // is 60.
                            int time_maed_stop = 60;
                            if (!string.IsNullOrEmpty(str_val)) time_maed_stop = Convert.ToInt32(str_val);
                            str_val = templ.GetParamValueByName("gps_check");
                            bool gps_check_maed = true;
                            if (!string.IsNullOrEmpty(str_val)) gps_check_maed = Convert.ToBoolean(str_val);
                            str_val = templ.GetParamValueByName("show_only_alarms");
                            bool show_only_maed_alarms = false;
                            if (!string.IsNullOrEmpty(str_val)) show_only_maed_alarms = Convert.ToBoolean(str_val);
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = AlarmReport.getReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, time_maed_stop, gps_check_maed, report, OM, show_only_maed_alarms);
                            }
                            break;

                        case "platon":
                            double cost = 1.9;
                            str_val = templ.GetParamValueByName("cost");
                            if (!string.IsNullOrEmpty(str_val)) cost = WebStatic.StrToDbl(str_val);
                            // A cost that parses to NaN or to 0 falls back to 1.9. The fixed
                            // "platon" path passes 1.53 instead.
                            if ((Double.IsNaN(cost))|| (cost==0)) cost = 1.9;
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = PlatonReport.getReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM, 50, cost);
                            }
                            break;
                        case "extdevstatus":
                            str_val = templ.GetParamValueByName("min_inactivity_days");
                            int time_days = 60;
                            if (!string.IsNullOrEmpty(str_val)) time_days = Convert.ToInt32(str_val);
                            str_val = templ.GetParamValueByName("min_inactivity_hours");
                            int time_hours = 60;
                            if (!string.IsNullOrEmpty(str_val)) time_hours = Convert.ToInt32(str_val);                            
                            str_val = templ.GetParamValueByName("show_sensors");
                            bool show_sensors_extdevstatus = true;
                            if (!string.IsNullOrEmpty(str_val)) show_sensors_extdevstatus = Convert.ToBoolean(str_val);
                            str_val = templ.GetParamValueByName("show_only_alarms");
                            bool show_only_alarms_extdevstatus = true;
                            if (!string.IsNullOrEmpty(str_val)) show_only_alarms_extdevstatus = Convert.ToBoolean(str_val);

                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                // The status threshold is in hours: days times 24 plus hours. With
                                // both defaults at 60 this is 60 × 24 + 60 = 1500.
                                report = ExtendedDeviceStatusReport.getReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, time_days * 24 + time_hours, show_sensors_extdevstatus, i + 1, report, OM, show_only_alarms_extdevstatus);
                            }
                            break;

                        case "addequipaction":
                            string type_addequipaction = "none";
                            bool add_isval = false;
                            str_val = templ.GetParamValueByName("split_day");
                            if (!string.IsNullOrEmpty(str_val)) add_isval = Convert.ToBoolean(str_val);
                            // Splitting by shifts is checked second, so when both flags are true
                            // the type ends up as "shifts".
                            if (add_isval)type_addequipaction = "day";
                            add_isval = false;
                            str_val = templ.GetParamValueByName("split_shifts");
                            if (!string.IsNullOrEmpty(str_val)) add_isval = Convert.ToBoolean(str_val);
                            if (add_isval) type_addequipaction = "shifts";
                            for (int i = 0; i < templ.selectedObjects.Count; i++)
                            {
                                report = AdditionalEquipmentActionReport.getReport(fmworkGlobal, from, to, templ.selectedObjects[i], fmsessGlobal, report, OM, type_addequipaction);
                            }
                            break;

                        case "system":
                            bool show_system_sensors = false;
                            bool show_system_alarms= false;
                            str_val = templ.GetParamValueByName("show_sensors");
                            if (!string.IsNullOrEmpty(str_val)) show_system_sensors = Convert.ToBoolean(str_val);
                            str_val = templ.GetParamValueByName("show_alarms");
                            if (!string.IsNullOrEmpty(str_val)) show_system_alarms = Convert.ToBoolean(str_val);
                            // The system report does not use the selected objects and replaces
                            // whatever the report held.
                            report = SystemInfoReport.getReport(fmworkGlobal, from, to, fmsessGlobal, show_system_sensors, show_system_alarms);
                            break;
                        #endregion
                    }
                }               
                // The literals are lower-cased to match the lower-cased rep_type. These reports
                // take the whole object list in one call instead of looping.
                if (rep_type == "cGuardZonesReport".ToLower())
                {
                    report = cGuardZonesReport.getReport(fmworkGlobal, from, to, obj_uids, fmsessGlobal,true);
                }
                if (rep_type == "cGuardOutZonesReport".ToLower())
                {
                    report = cGuardZonesReport.getReport(fmworkGlobal, from, to, obj_uids, fmsessGlobal,false);
                }
                if (rep_type == "cGuardLocationReport".ToLower())
                {
                    report = cGuardLocationReport.getReport(fmworkGlobal, obj_uids, fmsessGlobal);
                }
                // res is assigned only after every branch has finished, so any exception leaves it
                // null.
                res = report;
                WebStatic.updateReportLogInfo(fmworkGlobal,  id);
            }
            catch (Exception exc)
            {
                fmworkGlobal.AddError(string.Format("getReportByType in Api.cs. {0}: {1}-{2}", rep_type, from, to), exc);
            }
            return res;            
        }

        /// <summary>
        /// Formats a time zone offset as an explicit sign plus whole hours: 3 gives " (UTC +3)", -5
        /// gives " (UTC -5)" and 0 gives " (UTC 0)".
        /// </summary>
        public static string GetGMTStringForReport(double timeZone)
        {
            return " (UTC " + timeZone.ToString("+#;-#;0") + ")";
        }
    }
}
