/*
 * Builds mileage report tables inside a shared Structure. getReport is called once per object. The
 * first call adds the header table as report.items[0], and each call then appends that object's
 * name row, per-day rows and/or a total row, and hands back the object's mileage, driving time and
 * stopping time through its out parameter. AddConsolidTable takes a list of such out values and
 * appends a separate one-row summary table. Distances arrive in meters and are shown in kilometers
 * rounded to one decimal.
 */
using NORTALIN.Sensors;
using NORTALIN.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using NORTALIN.Web;
namespace NORTALIN.ReportStructure
{
    public class MileageReport
    {

        /// <summary>
        /// Per-object totals, with mileage in kilometers and times in seconds: getReport fills one
        /// through its out parameter, and AddConsolidTable sums a list of them.
        /// </summary>
        public class MileageReportObjectsData
        {
            public ulong oid;
            public double mileageKm = 0.0;
            public int moveTimeSeconds = 0,parkingTimeSeconds=0;

        }
        /// <summary>
        /// Сводный отчет по пробегу
        /// </summary>
        /// <param name="report"></param>
        /// <param name="data"></param>
        /// <param name="lang"></param>
        /// <returns></returns>
        public static Structure AddConsolidTable(Structure report, List<MileageReportObjectsData> data, String lang)
        {
            // Four equal columns; w is their sum, 680, and is used as the width of the
            // column-title row.
            var cells_width = new List<int>() { 170, 170, 170, 170 };
            int w = 0;
            foreach (var c in cells_width)
                w += c;

            var mt = new Table();
            // The title row spans all four columns through colspan.
            var header = new CSSStyle() { colspan = cells_width.Count, bg_color = "#D7E4F2", font_size = "14" };
            mt.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("ConsolidTable", lang) }, header));

            mt.name = WebStatic.lang.translate("ConsolidTable", lang);
            mt.style.font_color = "#4c4c4c";
            mt.header = 1;

            var row_style = new CSSStyle() { font_color = "#4c4c4c", font_bold = true, width = w };
            var row = new TableRow(new List<string>() { WebStatic.lang.translate("CountObjects", lang),
                    WebStatic.lang.translate("Mileage", lang),
                    WebStatic.lang.translate("TimeDriving", lang),
                    WebStatic.lang.translate("TimeStopping", lang)

            }, row_style);
            mt.rows.Add(row);

            var total = new MileageReportObjectsData();
            // Counts distinct object ids, so two entries with the same oid count as one object;
            // for example, oids 5, 5 and 7 give 2. An empty list gives 0 objects and zero totals.
            var objs = new HashSet<ulong>();
            foreach (var moreport in data)
            {
                total.mileageKm += moreport.mileageKm;
                total.moveTimeSeconds += moreport.moveTimeSeconds;
                total.parkingTimeSeconds += moreport.parkingTimeSeconds;
                if (!objs.Contains(moreport.oid))
                    objs.Add(moreport.oid);
            }
            // Mileage is summed unrounded and rounded only once here, so 12.34 + 0.08 shows as
            // 12.4.
            row = new TableRow(new List<string>() { objs.Count.ToString(), Math.Round(total.mileageKm, 1).ToString(), WebStatic.ToStringTime(Convert.ToInt64(total.moveTimeSeconds), WebStatic.lang, lang),
                    WebStatic.ToStringTime(Convert.ToInt64(total.parkingTimeSeconds), WebStatic.lang, lang) }, new CSSStyle());
            mt.rows.Add(row);

            mt.style.margin = "20 0 0 0";
            mt.setWidthToCells(cells_width);
            // The summary is appended as a new item after any table that getReport added.
            report.items.Add(new itemClass(mt));

            return report;
        }
        /// <summary>
        /// Табличный отчет Пробег
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="obj_uid"></param>
        /// <param name="sess"></param>
        /// <param name="group_by_day"></param>
        /// <param name="report"></param>
        /// <param name="OM"></param>
        /// <returns></returns>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, NORTALIN.Base.fmSession sess, bool group_by_day, Structure report, ObjectsManager OM, out MileageReportObjectsData info)
        {
            // Assigned before the try so the out value exists even on an early return or a caught
            // exception; in those cases it carries only the object id and zeros.
            info = new MileageReportObjectsData() { oid = obj_uid };
            // Eight columns matching the eight titles; w sums to 902.
            var cells_width = new List<int>() { 120, 90, 120, 120, 120, 132, 100, 100 };
            try
            {
                int w = 0;
                foreach (var c in cells_width)
                    w += c;

                // Only the first call on an empty report builds the table and the period text;
                // later calls for other objects append rows to report.items[0].
                if (report.items.Count == 0)
                {
                    var worktable = new Table();
                    worktable.style.font_color = "#4c4c4c";
                    worktable.header = 1;
                    var header_style = new CSSStyle() { font_color = "#4c4c4c", font_bold = true, width = w };
                    var header_row = new TableRow(new List<string>() { WebStatic.lang.translate("Date", sess.Lang),
                                    WebStatic.lang.translate("Mileage", sess.Lang),
                                    WebStatic.lang.translate("TimeDriving", sess.Lang),
                                    WebStatic.lang.translate("TimeStopping", sess.Lang),
                                    WebStatic.lang.translate("SpeedAvg", sess.Lang),
                                    WebStatic.lang.translate("SpeedMax", sess.Lang),
                                    WebStatic.lang.translate("TimeMoveBeg", sess.Lang),
                                    WebStatic.lang.translate("TimeMoveEnd", sess.Lang)
                    }, header_style);
                    worktable.rows.Add(header_row);

                    report.items.Add(new itemClass(worktable));

                    // Start and stop are shifted by the session time zone in hours before display,
                    // and the GMT suffix is added after them.
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("MileageReport", sess.Lang);
                }

                RepProbeg rpt = new RepProbeg();
                int report_type = 0;
                if (group_by_day) report_type = 1;
                // For an unknown object the method returns without adding any row for it.
                var o = OM.getObject(obj_uid);
                if (o == null) return report;

                var gsens = o.reports_manager.getSensor4Report("gps");
                var header = new CSSStyle() { colspan = cells_width.Count , bg_color = "#D7E4F2", font_size = "14" };
                // The object-name row spans all eight columns and is added before any check, so
                // every known object gets a heading.
                report.items[0].table.rows.Add(new TableRow(new List<string>() { o.object_name }, header));
                header.font_size = string.Empty;
                // Without a GPS sensor, only a pink no_GPS row follows the name.
                if (gsens == null)
                {
                    header.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("no_GPS", sess.Lang) }, header));
                    return report;
                }
                // report_type selects per-day (1) or whole-period (0) data; per-day mode with time
                // zone 3 gives the option string "repprobeg=1;dtz=3".
                rpt = (RepProbeg)o.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=" + report_type + ";dtz=" + sess.Time_zone);
                if (rpt.data == null)
                {
                    var nodata = new CSSStyle() { colspan = 8, bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink) };
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoData", sess.Lang) }, nodata));
                    return report;
                }
                // Per-day rows are built only when grouping by day; otherwise only the total row
                // below appears.
                if (group_by_day)
                {
                    foreach (var rptd in rpt.data)
                    {
                        var row = new TableRow(new List<string>() {
                        worker.GetCultureDateTimeShort(rptd.dt_from.AddHours(sess.Time_zone),sess.Lang),
                        Math.Round((rptd.probeg/1000.0),1).ToString(),
                        WebStatic.ToStringTime(Convert.ToInt64(rptd.duration), WebStatic.lang, sess.Lang),
                        WebStatic.ToStringTime(Convert.ToInt64(rptd.stop_duration),WebStatic.lang, sess.Lang),
                        Math.Round(rptd.avg_speed,1).ToString(),
                        Math.Round(rptd.max_speed,1).ToString(),
                        rptd.duration!=0 ? (Convert.ToDateTime(rptd.move_from_time)).AddHours(sess.Time_zone).ToShortTimeString():"",
                        rptd.duration!=0 ? (Convert.ToDateTime(rptd.move_end_time)).AddHours(sess.Time_zone).ToShortTimeString():""
                                                                   }, new CSSStyle());
                        row.clickData = String.Format("'track','{0}','{1}','{2}','{3}'",
                           obj_uid,
                            rptd.dt_from.ToString(WebStatic.datePatt),
                           rptd.dt_end.ToString(WebStatic.datePatt), 8);//8=cells_width.Count
                        report.items[0].table.rows.Add(row);

                        // Sums the day rows into info; this sum is what info holds when the total
                        // row below is skipped.
                        info.mileageKm += rptd.probeg / 1000.0;
                        info.moveTimeSeconds += rptd.duration;
                        info.parkingTimeSeconds += rptd.stop_duration;
                    }

                }
                bool show_total = true;
                // A per-day report whose start and stop fall on the same local date has a single
                // day row, so the total row is suppressed. With zone +3, a range of 00:00 to 20:00
                // UTC becomes 03:00 to 23:00 of one day and gets no total, while a stop at 22:00
                // UTC reaches 01:00 of the next day and keeps the total.
                if (start.AddHours(sess.Time_zone).Date == stop.AddHours(sess.Time_zone).Date & group_by_day) show_total = false;
                if (rpt.Total != null & show_total)
                {

                    var rptd = rpt.Total;
                    var row_style = new CSSStyle() { font_bold = true };
                    var row = new TableRow(new List<string>() {
                            WebStatic.lang.translate("InTotal",sess.Lang),
                            Math.Round((rptd.probeg/1000.0),1).ToString(),
                            WebStatic.ToStringTime(Convert.ToInt64(rptd.duration), WebStatic.lang, sess.Lang),
                            WebStatic.ToStringTime(Convert.ToInt64(rptd.stop_duration),WebStatic.lang, sess.Lang),
                            Math.Round(rptd.avg_speed,1).ToString(),
                             Math.Round(rptd.max_speed,1).ToString(),
                             rptd.duration!=0 ? (Convert.ToDateTime(rptd.move_from_time)).AddHours(sess.Time_zone).ToShortTimeString():"",
                             rptd.duration!=0 ? (Convert.ToDateTime(rptd.move_end_time)).AddHours(sess.Time_zone).ToShortTimeString():""
                                               }, row_style);
                    // The total row opens the track only in whole-period mode; in per-day mode the
                    // day rows are the clickable ones.
                    if (group_by_day == false)
                    {
                        row.clickData = String.Format("'track','{0}','{1}','{2}','{3}'",
                            obj_uid,
                             rptd.dt_from.ToString(WebStatic.datePatt),
                            rptd.dt_end.ToString(WebStatic.datePatt), 8);
                    }
                    report.items[0].table.rows.Add(row);

                    // Replaces the day sums gathered above rather than adding to them, so whenever
                    // the total row is shown, info holds the whole-period figures.
                    info.mileageKm = rptd.probeg / 1000.0;
                    info.moveTimeSeconds = rptd.duration;
                    info.parkingTimeSeconds = rptd.stop_duration;
                }



            }
            catch (Exception ex)
            {
                // Errors are logged with the object id, and the partly built report is still
                // returned.
                worker.AddError("getMileageReport. obj_uid=" + obj_uid, ex);

            }
            // Column widths are applied to the shared table on every call, including after a
            // logged error.
            if (report.items.Count > 0)
            {                        
                report.items[0].table.setWidthToCells(cells_width);
            }
            return report;
        }

    }
}
