/*
 * Appends, for one object, a section of SOS alarm periods to a three-column table shared across
 * calls: start time, duration and address. The first call on an empty report creates the header,
 * the period text and the title. For each sos sensor it fetches on-periods and writes one row per
 * period. Each row gets an address from the first GPS fix in that period, plus map click data. A
 * count and total duration close each sensor's block. Objects without sos sensors, and sensors
 * without periods, get coloured message rows.
 */
using System;
using System.Collections.Generic;
using NORTALIN.Sensors;
using NORTALIN.Base;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    public class SosReport
    {
        /// <summary>
        /// Returns the passed report with rows appended. Exceptions are logged with the object uid,
        /// and the finally block sets column widths even when the try returns early.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM)
        {
            // Widths of the three columns; their sum, 900, becomes the table width.
            List<int> widths = new List<int> { 190, 170, 540 };
            try
            {
                //prepare header
                int all_width = 0;
                foreach (int w in widths)
                    all_width += w;
                if (report.items.Count == 0)
                {
                    Table table = new Table();
                    table.width = all_width.ToString();
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;
                    CSSStyle ths = new CSSStyle();
                    ths.font_color = "#4c4c4c";
                    ths.font_bold = true;
                    ths.width = all_width;
                    TableRow tr = new TableRow(new List<string> { WebStatic.lang.translate("TimeSosStart", sess.Lang), WebStatic.lang.translate("Duration", sess.Lang), WebStatic.lang.translate("Address", sess.Lang) }, ths);
                    table.rows.Add(tr);
                    report.items.Add(new itemClass(table));
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("SosReport", sess.Lang);
                }
                FObject obj = OM.getObject(obj_uid);
                if (obj == null) return report;
                FMAclient aclient = new Base.FMAclient(worker, sess.Current_company, sess.Lang);
                RepStops rs = new RepStops();
                // One style object is reused for the object, sensor and message rows, with its
                // colour and size changed between rows. Colspan 3 makes each such row span the
                // whole table.
                CSSStyle csstop = new CSSStyle();
                csstop.colspan = 3;
                csstop.bg_color = "#D7E4F2";
                csstop.font_size = "14";
                report.items[0].table.rows.Add(new TableRow(new List<string> { obj.object_name }, csstop));
                csstop.font_size = String.Empty;
                //выбор сенсоров типа sos
                List<Fsensor> sensorsList = obj.reports_manager.getSensorList4Report("sos");
                if (sensorsList == null || sensorsList.Count == 0)
                {
                    csstop.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("No_sos", sess.Lang) }, csstop));
                    return report;
                }
                Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                for (int si = 0; si < sensorsList.Count; si++)
                {
                    csstop.bg_color = "#E1F5E6";
                    report.items[0].table.rows.Add(new TableRow(new List<string> { sensorsList[si].SensorName }, csstop));
                    //выборка данных
                    ApiRepDI res = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "periods", "periods", sensorsList[si]);
                    // A sensor with no periods gets a yellow notice, and the loop moves on to the
                    // next sensor.
                    if (res == null || res.Igns.Count == 0)
                    {
                        csstop.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightGoldenrodYellow);
                        report.items[0].table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoSosAlarm", sess.Lang) }, csstop));
                        continue;
                    }
                    int count_alarms = 0;
                    int duration = 0;
                    foreach (RepDIon rdi in res.Igns)
                    {
                        count_alarms++;
                        duration += rdi.ign_duration;
                        // The address stays No_gps when the object has no gps sensor. It becomes
                        // NoData when a gps sensor exists but yields no fix in the period.
                        string gps_addr = WebStatic.lang.translate("No_gps", sess.Lang); // "GPS нет";
                        string clickData = "";
                        if (gps_sensor != null)
                        {
                            // The GPS window is the alarm period itself, from its start to start
                            // plus ign_duration seconds.
                            GPSinfo gps = (GPSinfo)obj.reports_manager.getReportData(rdi.dt, rdi.dt.AddSeconds(rdi.ign_duration), "firstgpsinfo", "firstgpsinfo");
                            if (gps != null)
                            {
                                gps_addr = aclient.getAddress(gps.lat, gps.lon);
                                // Coordinates are rounded to five decimals and printed with six in
                                // en-US culture, so the separator is a dot whatever the session
                                // language; 37.1234567 becomes 37.123460. Longitude comes before
                                // latitude, and rows without a fix keep empty click data.
                                clickData = String.Format("'parking','{0}','{1}','{2}','{3}'", obj_uid, Math.Round(gps.lon, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), Math.Round(gps.lat, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), 3);
                            }
                            else gps_addr = WebStatic.lang.translate("NoData", sess.Lang);
                        }
                        TableRow tr = new TableRow(new List<string> { 
                                        worker.GetCultureDateTime(rdi.dt.AddHours(sess.Time_zone), sess.Lang), WebStatic.ToStringTime(Convert.ToInt64(rdi.ign_duration), WebStatic.lang, sess.Lang), 
                                        gps_addr }, new CSSStyle());
                        tr.clickData = clickData;
                        report.items[0].table.rows.Add(tr);
                    }
                    //пишем сводку
                    CSSStyle bolds = new CSSStyle(true);
                    bolds.colspan = 3;

                    // The summary duration is the raw sum of ign_duration in seconds, while each
                    // row shows it through ToStringTime; periods of 60 and 45 give a count of 2
                    // and 105 sec.
                    string information = WebStatic.lang.translate("InTotal", sess.Lang) + ": " + WebStatic.lang.translate("SosCount", sess.Lang) + " = " + count_alarms + ". " + WebStatic.lang.translate("Duration", sess.Lang) + " = " + duration + " " + WebStatic.lang.translate("sec", sess.Lang);
                    report.items[0].table.rows.Add(new TableRow(new List<string> { information }, bolds));
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getSosReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            finally
            {
                if (report.items.Count > 0)
                {
                    report.items[0].table.setWidthToCells(widths);
                }
            }
            return report;
        }
    }
}
