/*
 * Builds an engine-hours report table for one object per call and places its rows in a shared
 * Structure. Depending on showDetailTable, it either builds a fresh main table on each call or
 * reuses report.items[0] after the first call. After checking for GPS and engine-hours sensors, it
 * fetches trip data, engine-on periods and stops for the period. Through the object's reports
 * manager it derives from them, per day and in total, the engine hours and a moving duration. With
 * showDetailTable, a second table listing each engine-on period is appended after the main one.
 */
using NORTALIN.Sensors;
using NORTALIN.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using NORTALIN.Web;
using NORTALIN;
using NORTALIN.Sensors;
using NORTALIN.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    public class MotohoursReport
    {

        /// <summary>
        /// Табличный отчет по моточасам
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="obj_uid"></param>
        /// <param name="sess"></param>
        /// <param name="group_by_day"></param>
        /// <param name="report"></param>
        /// <param name="OM"></param>
        /// <param name="showDetailTable"></param>
        /// <returns></returns>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, NORTALIN.Base.fmSession sess, bool group_by_day, Structure report, ObjectsManager OM, bool showDetailTable = false)
        {
            // Seven columns matching the seven titles; w sums to 880.
            var cells_width = new List<int>() { 110, 100, 150, 150, 130, 150, 90 };
            try
            {
                var o = OM.getObject(obj_uid);
                // For an unknown object the method returns at once, before any table is created
                // for this call.
                if (o == null) return report;
                int w = 0;
                foreach (var c in cells_width)
                    w += c;


                // True means a new main table is built and added. This happens on the first call
                // without detail tables and on every call with them, so in that mode each object
                // gets its own main table followed by its detail table.
                bool table_header_exist = false;
                if (showDetailTable == false && report.items.Count == 0) table_header_exist = true;
                if (showDetailTable == true) table_header_exist = true;

                Table worktable = new Table();
                RepProbeg rpt = new RepProbeg();
                int report_type = 0;
                if (group_by_day) report_type = 1;
                if (table_header_exist)
                {
                    worktable.style.font_color = "#4c4c4c";
                    worktable.header = 1;
                    var header_style = new CSSStyle() { font_color = "#4c4c4c", font_bold = true, width = w };


                    var header = new TableRow(new List<string>() { WebStatic.lang.translate("Date", sess.Lang),
                                    WebStatic.lang.translate("MotoHours", sess.Lang),
                                    WebStatic.lang.translate("TimeDriving", sess.Lang),
                                    WebStatic.lang.translate("EngineRunnigParkingTime", sess.Lang),
                                    WebStatic.lang.translate("SpeedAvg", sess.Lang),
                                    WebStatic.lang.translate("SpeedMax", sess.Lang),
                                    WebStatic.lang.translate("Mileage", sess.Lang),
                    }, header_style);
                    worktable.rows.Add(header);

                    report.items.Add(new itemClass(worktable));

                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("MotohoursReport", sess.Lang);
                    worktable.setWidthToCells(cells_width);
                }
                else
                    worktable = report.items[0].table;

                var gsens = o.reports_manager.getSensor4Report("gps");
                // The name row spans all seven columns, and the same style object is reused for
                // the pink message rows below.
                var obj_header = new CSSStyle() { colspan = cells_width.Count, bg_color = "#D7E4F2", font_size = "14" };
                worktable.rows.Add(new TableRow(new List<string>() { o.object_name }, obj_header));
                obj_header.font_size = string.Empty;
                // Each missing prerequisite ends the call after one pink message row: first no GPS
                // sensor, then no engine-hours sensor, then no trip data.
                if (gsens == null)
                {
                    obj_header.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    worktable.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("no_GPS", sess.Lang) }, obj_header));
                    return report;
                }


                var s = o.reports_manager.getSensor4Report("motohours");
                if (s == null)
                {
                    obj_header.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    worktable.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("No_ign", sess.Lang) }, obj_header));
                    return report;
                }


                // Same trip query as the mileage report: per-day data when report_type is 1, with
                // the time zone given in hours.
                rpt = (RepProbeg)o.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=" + report_type + ";dtz=" + sess.Time_zone);
                if (rpt.data == null)
                {
                    obj_header.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    worktable.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoMove", sess.Lang) }, obj_header));
                    return report;
                }


                // Engine-on periods for the whole range; the day and total figures are all cut
                // from this one result by date bounds rather than fetched again.
                var motors = (ApiRepDI)o.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone);
                // Minimum stop length in seconds, 300 by default; the object property is in
                // minutes, so "10" gives 600. If reading or converting the property throws, 300
                // stays.
                int min_stop_duration = 300;
                try
                {
                    min_stop_duration = Convert.ToInt32(o.ObjectProperties["min_stop_time"]) * 60;
                }
                catch { }
                var stops = (ApiStops)o.reports_manager.getReportData(start, stop, "stops", "stops=" + min_stop_duration);


                // Sum of the per-day moving durations, used only in the total row under the server
                // switch below.
                long moveTimeForTotal = 0;
                if (group_by_day)
                {
                    foreach (var rptd in rpt.data)
                    {
                        // Engine hours for this day only, computed from the full-period engine
                        // data within the day's bounds.
                        var motohours = o.reports_manager.getMotohours(rptd.dt_from, rptd.dt_end, motors);

                        // Combines the engine-on periods with the stops inside the day; the
                        // duration taken with true fills the fourth column.
                        var idle_move_times = o.reports_manager.getIdleMoveTimes(rptd.dt_from, rptd.dt_end, motors, stops);
                        var duration_in_moving = o.reports_manager.getIdleMoveDuration(idle_move_times, true);
                        long duration_in_moving_seconds = (long)duration_in_moving.TotalSeconds;
                        moveTimeForTotal += duration_in_moving_seconds;

                        var row = new TableRow(new List<string>() {
                        worker.GetCultureDateTimeShort(rptd.dt_from.AddHours(sess.Time_zone),sess.Lang),
                        WebStatic.ToStringTime((long)motohours.TotalSeconds, WebStatic.lang, sess.Lang),
                        WebStatic.ToStringTime(Convert.ToInt64(rptd.duration), WebStatic.lang, sess.Lang),
                        WebStatic.ToStringTime(duration_in_moving_seconds,WebStatic.lang, sess.Lang),
                        Math.Round(rptd.avg_speed,1).ToString(),
                        Math.Round(rptd.max_speed,1).ToString(),
                        Math.Round((rptd.probeg/1000.0),1).ToString(),
                                                                   }, new CSSStyle());
                        // Clicking the row opens the track for the day's range; the last argument
                        // is the column count, 7.
                        row.clickData = String.Format("'track','{0}','{1}','{2}','{3}'",
                                                       obj_uid,
                                                        rptd.dt_from.ToString(WebStatic.datePatt),
                                                       rptd.dt_end.ToString(WebStatic.datePatt), cells_width.Count);
                        worktable.rows.Add(row);
                    }
                }
                bool show_total = true;
                // Per-day reports that cover a single local date skip the total row, because their
                // one day row already covers the period.
                if (start.AddHours(sess.Time_zone).Date == stop.AddHours(sess.Time_zone).Date & group_by_day) show_total = false;
                if (rpt.Total != null & show_total)
                {

                    var rptd = rpt.Total;

                    // Total engine hours over the whole trip range, computed directly rather than
                    // summed from the day rows.
                    TimeSpan motohoursInt = o.reports_manager.getMotohours(rptd.dt_from, rptd.dt_end, motors);
                    var row_style = new CSSStyle() { font_bold = true };

                    var idle_move_time = o.reports_manager.getIdleMoveTimes(rptd.dt_from, rptd.dt_end, motors, stops);
                    var duration_in_moving = o.reports_manager.getIdleMoveDuration(idle_move_time, true);

                    var duration_at_a_stop = o.reports_manager.getIdleMoveDuration(idle_move_time, false);

                    long moveTimeForTotalInSeconds = (long)duration_in_moving.TotalSeconds;
                    try
                    {
                        // When the server property FM2server is "1" and there were trip rows, the
                        // fourth total column uses the sum of the day figures instead of the
                        // whole-range figure. Any failure reading the property keeps the
                        // whole-range figure.
                        var server = worker.SelectField("f_server_properties", "value", "key=FM2server");
                        if (server == "1")
                        {
                            if (rpt.data.Count > 0)
                                moveTimeForTotalInSeconds = moveTimeForTotal;
                        }
                    }
                    catch { }
                    var row = new TableRow(new List<string>() {
                            WebStatic.lang.translate("InTotal",sess.Lang),
                            WebStatic.ToStringTime(Convert.ToInt64(motohoursInt.TotalSeconds), WebStatic.lang, sess.Lang)  ,
                            WebStatic.ToStringTime(Convert.ToInt64(rptd.duration), WebStatic.lang, sess.Lang),
                            WebStatic.ToStringTime(moveTimeForTotalInSeconds,WebStatic.lang, sess.Lang),

                            Math.Round(rptd.avg_speed,1).ToString(),
                             Math.Round(rptd.max_speed,1).ToString(),
                             Math.Round((rptd.probeg/1000.0),1).ToString(),
                    }, row_style);
                    // Only whole-period totals get a track link.
                    if (group_by_day == false)
                    {
                        row.clickData = String.Format("'track','{0}','{1}','{2}','{3}'",
                                                       obj_uid,
                                                        rptd.dt_from.ToString(WebStatic.datePatt),
                                                       rptd.dt_end.ToString(WebStatic.datePatt), cells_width.Count);
                    }
                    worktable.rows.Add(row);


                }
                // Widths are set on whichever table was used, whether new or shared.
                worktable.setWidthToCells(cells_width);


                // The detail table is added only when it is requested and there is at least one
                // engine-on period.
                if (showDetailTable && motors.Igns.Count > 0)
                {
                    List<int> cells_width_2 = new List<int>() { 200, 200, 150 };

                    Table t = new Table();
                    var header = new CSSStyle() { colspan = cells_width_2.Count, bg_color = "#D7E4F2", font_size = "14" };
                    t.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("MotohoursPeriods", sess.Lang) }, header));
                    t.style.font_color = "#4c4c4c";
                    t.header = 1;
                    t.style.margin = "10 0 10 0";
                    // Column titles for the detail table: start, end and duration of each period.
                    var header_style_2 = new CSSStyle() { font_color = "#4c4c4c", font_bold = true, width = w };
                    var header_t = new TableRow(new List<string>() { WebStatic.lang.translate("BeginPeriod", sess.Lang),
                                    WebStatic.lang.translate("EndPeriod", sess.Lang),
                                    WebStatic.lang.translate("Duration", sess.Lang)
                                    }, header_style_2);
                    t.rows.Add(header_t);
                    // Added after the main table, so with several objects each object's main table
                    // is followed by its own detail table.
                    report.items.Add(new itemClass(t));
                    foreach (var ign in motors.Igns)
                    {
                        // The end time is the start plus the duration in seconds, so 08:00 plus
                        // 5400 gives 09:30. Both are shown in local time, while the click link
                        // uses the unshifted times.
                        var tr = new TableRow(new List<string>() {
                                               worker.GetCultureDateTime(ign.dt.AddHours(sess.Time_zone),sess.Lang),
                                               worker.GetCultureDateTime(ign.dt.AddHours(sess.Time_zone).AddSeconds(ign.ign_duration),sess.Lang),
                                               WebStatic.ToStringTime(Convert.ToInt64(ign.ign_duration), WebStatic.lang, sess.Lang)
                                                                   }, new CSSStyle());
                        tr.clickData = String.Format("'track','{0}','{1}','{2}','{3}'",
                             obj_uid,
                              ign.dt.ToString(WebStatic.datePatt),
                             ign.dt.AddSeconds(ign.ign_duration).ToString(WebStatic.datePatt), cells_width_2.Count);
                        t.rows.Add(tr);
                    }
                    t.setWidthToCells(cells_width_2);
                }


            }
            catch (Exception ex)
            {
                // Errors are logged with the object id, and any rows already added stay in the
                // returned report.
                worker.AddError("getMotohoursReport. obj_uid=" + obj_uid, ex);

            }
            return report;
        }

    }
}
