/*
 * Lists every RFID identification in the window for one object, one row per period start. Each row
 * shows the driver name, the card id and, when the object has a GPS sensor, the address of the
 * first GPS fix from that moment. Periods from all RFID sensors are merged and sorted by start
 * time before the rows are written. Each row carries click data with the fix coordinates, and
 * driver names are looked up once per card id. Errors are logged and the report is returned as
 * built.
 */
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace NORTALIN.ReportStructure
{
    public class IdentsReport
    {
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM)
        {
            // Four widths summing to 910, used for the table style width and for the cells.
            List<int> widths = new List<int> { 170, 150, 150, 440 };

            try
            {
                int summary_width = 0;
                foreach (int x in widths)
                    summary_width += x;

                report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                report.rep_name = WebStatic.lang.translate("IdentsReport", sess.Lang);

                FObject obj = OM.getObject(obj_uid);
                if (obj == null)
                    return report;

                Table maintbl = new Table();
                // The caption row is added only when the report has no items yet, so when several
                // objects share one report only the first table carries captions. They sit above
                // its object-name row.
                if (report.items.Count == 0)
                    fillFirstTableCaptions(ref maintbl, sess.Lang);

                List<Fsensor> sensors = obj.reports_manager.getSensorList4Report("rfid");

                maintbl.style.font_color = "#4c4c4c";
                maintbl.header = 1;
                maintbl.style.width = summary_width;
                CSSStyle browncs = new CSSStyle();
                browncs.colspan = widths.Count;
                browncs.bg_color = "#D7E4F2";
                browncs.font_size = "14";
                maintbl.rows.Add(new TableRow(new List<string> { obj.object_name }, browncs));
                maintbl.setWidthToCells(widths);
                report.items.Add(new itemClass(maintbl));
                browncs.font_size = string.Empty;

                if (sensors == null || sensors.Count == 0)
                {
                    browncs.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    maintbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("No_rfid", sess.Lang) }, browncs));

                    return report;
                }

                FMAclient FMA = new FMAclient(worker, sess.Current_company, sess.Lang);
                Fsensor gpssensor = obj.reports_manager.getSensor4Report("gps");
                if (gpssensor != null)
                    obj.reports_manager.FMA = FMA;

                // Company id of the object, used to resolve driver names from card ids.
                ulong cid = WebStatic.getCompanyIdByObjectId(worker, obj.oid);
                Hashtable drvrfids = new Hashtable();

                List<RFIDPeriods> lstprds = new List<RFIDPeriods>();

                foreach (Fsensor rsens in sensors)
                {
                    List<RFIDPeriods> prds = (List<RFIDPeriods>)obj.reports_manager.getReportData(start, stop, "periods", "periods", rsens);
                    if (prds == null)
                        continue;

                    if (prds.Count == 0)
                        continue;

                    for (int idx = 0; idx < prds.Count; idx++)
                    {
                        string address = "";
                        string fio = "";
                        if (gpssensor != null)
                        {
                            // First GPS fix between the period start and the end of the report
                            // window.
                            GPSinfo gps = (GPSinfo)obj.reports_manager.getReportData(prds[idx].start, stop, "firstgpsinfo", "firstgpsinfo");
                            if (gps != null)
                            {
                                address = obj.reports_manager.FMA.getAddress(gps.lat, gps.lon);
                                // The fio field carries the row's click data rather than a name:
                                // the object uid, then longitude and latitude rounded to five
                                // decimals and printed with six in en-US format (37.123456 becomes
                                // "37.123460"), then a fixed 4.
                                fio = string.Format("'parking','{0}','{1}','{2}','{3}'", new object[] { obj_uid, Math.Round(gps.lon, 5).ToString("0.000000", new CultureInfo("en-US")), Math.Round(gps.lat, 5).ToString("0.000000", new CultureInfo("en-US")), 4 });
                            }
                        }
                        else
                            address = WebStatic.lang.translate("no_GPS", sess.Lang);

                        // A fresh period keeps only the start, the rfid, the address (in obj_name)
                        // and the click data; the stop is not copied.
                        RFIDPeriods prd = new RFIDPeriods();
                        prd.fio = fio;
                        prd.start = prds[idx].start;
                        prd.rfid = prds[idx].rfid;
                        prd.obj_name = address;
                        lstprds.Add(prd);
                    }
                }

                lstprds = lstprds.OrderBy(x => x.start).ToList();
                foreach (RFIDPeriods prd in lstprds)
                {
                    string drvname = "";
                    // The Hashtable caches names by card id, so getNameByRFID runs once per
                    // distinct rfid.
                    if (drvrfids.ContainsKey(prd.rfid))
                        drvname = drvrfids[prd.rfid].ToString();
                    else
                    {
                        drvname = NORTALIN.Reference.fmDriver.getNameByRFID(worker, prd.rfid, cid, false);
                        drvrfids[prd.rfid] = drvname;
                    }

                    TableRow tr = new TableRow(new List<string> { worker.GetCultureDateTime(prd.start.AddHours(sess.Time_zone), sess.Lang), drvname, prd.rfid, prd.obj_name }, new CSSStyle());
                    tr.clickData = prd.fio;
                    maintbl.rows.Add(tr);
                }

                maintbl.setWidthToCells(widths);

                // This notice comes after setWidthToCells and is reached only when no sensor
                // returned any period.
                if (lstprds.Count == 0)
                {
                    browncs.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    maintbl.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoIdents", sess.Lang) }, browncs));

                    return report;
                }
            }
            catch (Exception ex) { worker.AddError("IdentsReport", ex); }

            return report;
        }

        internal static void fillFirstTableCaptions(ref Table tbl, string Lang)
        {
            tbl.style.font_color = "#4c4c4c";
            CSSStyle tabs = new CSSStyle();
            tabs.font_color = "#4c4c4c";
            tabs.font_bold = true;
            TableRow headrow1 = new TableRow(new List<string> { WebStatic.lang.translate("Time", Lang), WebStatic.lang.translate("Driver", Lang), WebStatic.lang.translate("Ident", Lang), WebStatic.lang.translate("Address", Lang) }, tabs);
            tbl.rows.Add(headrow1);
            tbl.style.margin = "20 0 0 0";
        }
    }
}
