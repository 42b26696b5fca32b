/*
 * Fills a copy of an Excel template from a delimited string and returns the package without saving
 * it. data holds records separated by "$", each with five "|"-separated values that go to columns
 * D to H of the worksheet at index 1. Writing starts at row 4 and moves down one row per record.
 */
using System;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.IO;

namespace NORTALIN.RNIS
{
    public class fillRNISRofmExcel
    {
        public static ExcelPackage exportToExcel(string data, string template, string file, FMWork worker)
        {
            ExcelPackage pck = new ExcelPackage(new FileInfo(file), new FileInfo(template));
            try
            {
                ExcelWorksheet ws = pck.Workbook.Worksheets[1];
                
                // A record without exactly five fields still advances the row, so row positions
                // follow record positions. For example, "a|b|c|d|e$x$1|2|3|4|5" fills rows 4 and
                // 6.
                var strs = data.Split(new string[] { "$" }, StringSplitOptions.None);
                int indx = 4;
                foreach (var checked_id in strs)
                {
                    var d = checked_id.Split(new string[] { "|" }, StringSplitOptions.None);
                    if (d.Length != 5)
                    {
                        indx++;
                        continue;
                    }

                    // Empty values leave the template cell unchanged.
                    if(!string.IsNullOrEmpty(d[0]))
                        ws.Cells["D" + indx.ToString()].Value = d[0];
                    
                    if(!string.IsNullOrEmpty(d[1]))
                        ws.Cells["E" + indx.ToString()].Value = d[1];

                    if (!string.IsNullOrEmpty(d[2]))
                        ws.Cells["F" + indx.ToString()].Value = d[2];

                    if (!string.IsNullOrEmpty(d[3]))
                        ws.Cells["G" + indx.ToString()].Value = d[3];

                    if (!string.IsNullOrEmpty(d[4]))
                        ws.Cells["H" + indx.ToString()].Value = d[4];                    

                   
                    indx++;                    
                }
            }
            catch (Exception ex)
            {                
                // On error the package is still returned with whatever was written. The caller
                // owns it and must dispose it.
                worker.AddError("fillRNISRofmExcel export", ex);
            }
            return pck;
        }
    }
}
