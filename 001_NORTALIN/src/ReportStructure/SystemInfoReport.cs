/*
 * Builds the system statistics report. getByPeriod loads one statistic row per day for a date
 * range and, when asked, extended diagnostics for a single day. getReport turns that data into a
 * Structure whose items list receives, in order: a current-status table, two trend graphs, an
 * optional protocol comparison table and a high-traffic objects table. When extended info is on,
 * it then adds tables for objects with bad sensors, log lines per module and retranslations with
 * errors. The static width lists set each table kind's column count and widths, and header
 * colspans come from their Count.
 */
using System;
using System.Collections.Generic;
using NORTALIN.Web;
using NORTALIN.Reference;
using System.Drawing;
using Newtonsoft.Json;
using System.Linq;
using NORTALIN.Base;
using System.Data;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Holds the parsed days of a period. days keeps every parsed day in the order the query
    /// returned them, current ends as the last of them and first as the first, so with a single
    /// parsed day both refer to the same object.
    /// </summary>
    public class SystemInfoReport
    {
        public List<SystemDayInf> days = new List<SystemDayInf>();
        /// <summary>
        /// Starts as an empty SystemDayInf rather than null, so getReport can read current.stat_day
        /// and the counters even when no row was parsed.
        /// </summary>
        public SystemDayInf current = new SystemDayInf();
        /// <summary>
        /// Stays null when no row parses; getReport relies on this to leave out the protocols
        /// comparison.
        /// </summary>
        public SystemDayInf first = null;
        /// <summary>
        /// Filled only by getByPeriod when showExtendedInfo is true, and left null if building it
        /// throws.
        /// </summary>
        public ExtendedSystemInfo extendedInfo = null;


        /// <summary>
        /// Four columns used by the current-status and protocols tables; getReport also sums them,
        /// 340+110+340+110 = 900, to size the graphs.
        /// </summary>
        public static List<int> table1_widths = new List<int>() { 340, 110, 340, 110 };
        /// <summary>
        /// Six columns of the high-traffic objects table: object, IMEI, company and three daily
        /// packet counts.
        /// </summary>
        public static List<int> table3_widths = new List<int>() { 180, 120, 180, 120, 120, 120 };
        /// <summary>
        /// Five columns of the logs table: an empty lead cell, time, message, descr and extend.
        /// </summary>
        public static List<int> tableLogsWidths = new List<int>() { 180, 120, 170, 170, 220 };
        /// <summary>
        /// Four columns of the retranslations table: ID, name, URL and error.
        /// </summary>
        public static List<int> tableRetransWidths = new List<int>() { 50, 150, 220, 440 };
        public static List<int> tableBadObjWidths = new List<int>() { 50, 150, 120, 150, 300 };
        
        /// <summary>
        /// Both bounds are cut to their date and compared inclusively on stat_day, so a start late
        /// on one day and a stop early the next still select two day rows. A null table yields an
        /// empty report. Any exception is logged and also yields an empty report, dropping days
        /// already parsed.
        /// </summary>
        public static SystemInfoReport getByPeriod(FMWork worker, DateTime start, DateTime stop, bool showExtendedInfo, string lang)
        {
            var res = new SystemInfoReport();
            try
            {
                DataTable table = worker.SelectTable(SystemDayInf.table_name, string.Format("stat_day>={0} and stat_day<={1}", worker.GetDateTime(start.Date), worker.GetDateTime(stop.Date)));
                if (table == null) return new SystemInfoReport();
                foreach (DataRow row in table.Rows)
                {
                    // Rows that parse to null are skipped, so they neither enter days nor move
                    // current or first.
                    SystemDayInf day = SystemDayInf.parse(row, worker);
                    if (day == null) continue;
                    res.days.Add(day);
                    // Overwritten on every parsed row, so current is the last row in the order the
                    // table returned them; no sorting is done here.
                    res.current = day;
                    if (res.first == null) res.first = day;
                }

                if (showExtendedInfo)
                {
                    // The extended window starts at the last parsed day. The check below falls
                    // back to start's date when that stat_day is DateTime.MinValue.
                    DateTime dtExtended = res.current.stat_day;
                    if (dtExtended == DateTime.MinValue)
                    {
                        dtExtended = start.Date;
                    }
                    // The window is exactly one day long: from dtExtended to dtExtended plus one
                    // day.
                    res.extendedInfo = new ExtendedSystemInfo(worker, dtExtended, dtExtended.AddDays(1), lang);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getByPeriod in SystemInfoReport", ex);
                // Replaces the partly filled report so callers never see a half-loaded day list.
                res = new SystemInfoReport();
            }
            return res;
        }

        /// <summary>
        /// Never returns null. On an exception the error is logged and the Structure built so far
        /// is returned, so a failure midway yields a report missing its later items. sess supplies
        /// the language and the hour offset used for display.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, fmSession sess, bool showProtocols, bool showExtendedInfo)
        {
            Structure res = new Structure();
            // The bounds are shifted by sess.Time_zone hours only for this caption; the data query
            // below uses the unshifted start and stop.
            res.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang)
                + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
            res.rep_name = WebStatic.lang.translate("SystemReport", sess.Lang);
            // Extended info adds wide tables, so the report switches to landscape.
            if (showExtendedInfo) res.land_scape = true;
            int table1_width = 0;
            // table1_width becomes 900, and the graphs below are drawn 50 narrower, at 850.
            foreach (int width in table1_widths) table1_width += width;
            try
            {
                // rep is never null; on failure it is an empty report whose current is a blank
                // SystemDayInf.
                SystemInfoReport rep = getByPeriod(worker, start, stop, showExtendedInfo, sess.Lang);


                Table current = new Table();
                current.style.font_color = "#4c4c4c";
                CSSStyle TDstyle = new CSSStyle();
                // TDstyle spans the whole table width and carries the header look; it is reused
                // for the protocols and objects headers further down.
                TDstyle.colspan = SystemInfoReport.table1_widths.Count;
                TDstyle.bg_color = "#D7E4F2";
                TDstyle.font_size = "14";
                TDstyle.font_bold = true;
                TableRow cur_head = new TableRow(new List<string> { WebStatic.lang.translate("CurrentStatus", sess.Lang) + worker.GetCultureDateTimeShort(rep.current.stat_day, sess.Lang) }, TDstyle);
                cur_head.cells[0].style.colspan = SystemInfoReport.table1_widths.Count;
                // The cell's own style gets the full colspan again and its background cleared.
                cur_head.cells[0].style.bg_color = "";
                current.rows.Add(cur_head);
                // The table is added to items while it only holds its header; setWidthToCells is
                // called again after the value rows are appended so they get widths too.
                current.setWidthToCells(SystemInfoReport.table1_widths);
                res.items.Add(new itemClass(current));

                // Each value row holds two label/value pairs: labels in cells 0 and 2 are left
                // aligned, the numbers in cells 1 and 3 centred. The same layout repeats for the
                // next four rows.
                TableRow cur_values_row = new TableRow(new List<string> { WebStatic.lang.translate("CountObjects", sess.Lang), rep.current.obj_all.ToString(), 
                        WebStatic.lang.translate("UnblockCount", sess.Lang), rep.current.obj_act.ToString() }, new CSSStyle());
                cur_values_row.cells[1].style.align = "center";
                cur_values_row.cells[3].style.align = "center";
                cur_values_row.cells[0].style.align = "left";
                cur_values_row.cells[2].style.align = "left";
                current.rows.Add(cur_values_row);
                cur_values_row = new TableRow(new List<string> { WebStatic.lang.translate("SendingDataObjects", sess.Lang), rep.current.obj_data.ToString(), 
                        WebStatic.lang.translate("AvgConnectingObjects", sess.Lang), rep.current.obj_conn.ToString() }, new CSSStyle());
                cur_values_row.cells[1].style.align = "center";
                cur_values_row.cells[3].style.align = "center";
                cur_values_row.cells[0].style.align = "left";
                cur_values_row.cells[2].style.align = "left";
                current.rows.Add(cur_values_row);
                cur_values_row = new TableRow(new List<string> { WebStatic.lang.translate("TotalCompaniesCount", sess.Lang), rep.current.cmp_all.ToString(), 
                        WebStatic.lang.translate("TotalUsersCount", sess.Lang), rep.current.usr_all.ToString() }, new CSSStyle());
                cur_values_row.cells[1].style.align = "center";
                cur_values_row.cells[3].style.align = "center";
                cur_values_row.cells[0].style.align = "left";
                cur_values_row.cells[2].style.align = "left";
                current.rows.Add(cur_values_row);
                cur_values_row = new TableRow(new List<string> { WebStatic.lang.translate("UnblockUsersCount", sess.Lang), rep.current.usr_act.ToString(), 
                        WebStatic.lang.translate("ActiveUsersCount", sess.Lang), rep.current.usr_conn.ToString() }, new CSSStyle());
                cur_values_row.cells[1].style.align = "center";
                cur_values_row.cells[3].style.align = "center";
                cur_values_row.cells[0].style.align = "left";
                cur_values_row.cells[2].style.align = "left";
                current.rows.Add(cur_values_row);
                cur_values_row = new TableRow(new List<string> { WebStatic.lang.translate("AllPackets", sess.Lang), rep.current.pkts_all.ToString(), 
                        WebStatic.lang.translate("AvgPacketsCount", sess.Lang), rep.current.pkts_minute.ToString() }, new CSSStyle());
                cur_values_row.cells[1].style.align = "center";
                cur_values_row.cells[3].style.align = "center";
                cur_values_row.cells[0].style.align = "left";
                cur_values_row.cells[2].style.align = "left";
                current.rows.Add(cur_values_row);
                current.setWidthToCells(SystemInfoReport.table1_widths);

                Graph graph1 = new Graph();
                graph1.height = 300;
                // Both graphs use 900 - 50 = 850 for the drawing width and the style width.
                graph1.width = table1_width - 50;
                graph1.style.width = table1_width - 50;
                graph1.style.margin = "20 0 0 0";
                graph1.name = "";
                GraphCurve curve1 = new GraphCurve();
                curve1.color = "#000000";
                curve1.label = WebStatic.lang.translate("CountObjects", sess.Lang);
                TimeSpan ts = new TimeSpan((int)sess.Time_zone, 0, 0);
                for (int c = 0; c < rep.days.Count; c++)
                {
                    // X is stat_day in milliseconds since 1970-01-01, so a stat_day of 1970-01-02
                    // gives 86,400,000. No time-zone shift is applied to the points.
                    curve1.points_list.Add(new GraphPoint((rep.days[c].stat_day - new DateTime(1970, 1, 1)).TotalMilliseconds, rep.days[c].obj_all));
                }
                // The first graph gets four curves, one per object counter, each with one point
                // per entry of days in list order.
                graph1.addCurve(curve1);
                curve1 = new GraphCurve();
                curve1.color = "#0000FF";
                curve1.label = WebStatic.lang.translate("UnblockCount", sess.Lang);
                for (int c = 0; c < rep.days.Count; c++)
                {
                    curve1.points_list.Add(new GraphPoint((rep.days[c].stat_day - new DateTime(1970, 1, 1)).TotalMilliseconds, rep.days[c].obj_act));
                }
                graph1.addCurve(curve1);
                curve1 = new GraphCurve();
                curve1.color = "#00FF00";
                curve1.label = WebStatic.lang.translate("SendingDataObjects", sess.Lang);
                for (int c = 0; c < rep.days.Count; c++)
                {
                    curve1.points_list.Add(new GraphPoint((rep.days[c].stat_day - new DateTime(1970, 1, 1)).TotalMilliseconds, rep.days[c].obj_data));
                }
                graph1.addCurve(curve1);
                curve1 = new GraphCurve();
                curve1.color = "#00FFFF";
                curve1.label = WebStatic.lang.translate("AvgConnectingObjects", sess.Lang);
                for (int c = 0; c < rep.days.Count; c++)
                {
                    curve1.points_list.Add(new GraphPoint((rep.days[c].stat_day - new DateTime(1970, 1, 1)).TotalMilliseconds, rep.days[c].obj_conn));
                }
                graph1.addCurve(curve1);
                res.items.Add(new itemClass(graph1));

                // The second graph repeats the layout with three curves for the user counters.
                graph1 = new Graph();
                graph1.height = 300;
                graph1.width = table1_width - 50;
                graph1.style.width = table1_width - 50;
                graph1.style.margin = "20 0 0 0";
                graph1.name = "";
                curve1 = new GraphCurve();
                curve1.color = "#000000";
                curve1.label = WebStatic.lang.translate("TotalUsersCount", sess.Lang);
                for (int c = 0; c < rep.days.Count; c++)
                {
                    curve1.points_list.Add(new GraphPoint((rep.days[c].stat_day - new DateTime(1970, 1, 1)).TotalMilliseconds, rep.days[c].usr_all));
                }
                graph1.addCurve(curve1);
                curve1 = new GraphCurve();
                curve1.color = "#0000FF";
                curve1.label = WebStatic.lang.translate("UnblockUsersCount", sess.Lang);
                for (int c = 0; c < rep.days.Count; c++)
                {
                    curve1.points_list.Add(new GraphPoint((rep.days[c].stat_day - new DateTime(1970, 1, 1)).TotalMilliseconds, rep.days[c].usr_act));
                }
                graph1.addCurve(curve1);
                curve1 = new GraphCurve();
                curve1.color = "#00FF00";
                curve1.label = WebStatic.lang.translate("ActiveUsersCount", sess.Lang);
                for (int c = 0; c < rep.days.Count; c++)
                {
                    curve1.points_list.Add(new GraphPoint((rep.days[c].stat_day - new DateTime(1970, 1, 1)).TotalMilliseconds, rep.days[c].usr_conn));
                }
                graph1.addCurve(curve1);
                res.items.Add(new itemClass(graph1));
                // Needs at least one parsed day. With exactly one day, first and current are the
                // same object, so every row compares equal counts and stays uncoloured.
                if (showProtocols && rep.first != null)
                {
                    Table protocols = new Table();
                    protocols.style.font_color = "#4c4c4c";
                    protocols.style.margin = "20 0 0 0";
                    // Added to items before its rows, like the status table.
                    res.items.Add(new itemClass(protocols));
                    cur_head = new TableRow(new List<string> { WebStatic.lang.translate("ProtocolsInfo", sess.Lang) }, TDstyle);
                    cur_head.cells[0].style.colspan = SystemInfoReport.table1_widths.Count;
                    cur_head.cells[0].style.bg_color = "";
                    protocols.rows.Add(cur_head);
                    protocols.setWidthToCells(SystemInfoReport.table1_widths);
                    // Two date cells, each spanning two columns, head the first day's pair of
                    // columns and the current day's pair.
                    cur_values_row = new TableRow(new List<string> { worker.GetCultureDateTimeShort(rep.first.stat_day, sess.Lang), worker.GetCultureDateTimeShort(rep.current.stat_day, sess.Lang) }, new CSSStyle(true));
                    cur_values_row.cells[0].style.align = "center";
                    cur_values_row.cells[0].style.colspan = 2;
                    cur_values_row.cells[1].style.align = "center";
                    cur_values_row.cells[1].style.colspan = 2;
                    protocols.rows.Add(cur_values_row);
                    cur_values_row = new TableRow(new List<string> { WebStatic.lang.translate("ProtocolType", sess.Lang), WebStatic.lang.translate("CountObjects", sess.Lang), 
                        WebStatic.lang.translate("ProtocolType", sess.Lang), WebStatic.lang.translate("CountObjects", sess.Lang)}, new CSSStyle(true));
                    cur_values_row.cells[1].style.align = "center";
                    cur_values_row.cells[3].style.align = "center";
                    cur_values_row.cells[0].style.align = "center";
                    cur_values_row.cells[2].style.align = "center";
                    protocols.rows.Add(cur_values_row);
                    // The two protocol lists are compared by position, not matched by name. The
                    // loop runs to the longer list's length, and the shorter side shows empty
                    // cells past its end.
                    int max_count = rep.first.protocols.Count;
                    if (rep.current.protocols.Count > max_count) max_count = rep.current.protocols.Count;
                    for (int c = 0; c < max_count; c++)
                    {
                        int first_count = 0;
                        int current_count = 0;
                        string first_type = "";
                        string current_type = "";
                        if (rep.first.protocols.Count > c)
                        {
                            first_count = rep.first.protocols[c].count;
                            first_type = rep.first.protocols[c].proto_name;
                        }
                        if (rep.current.protocols.Count > c)
                        {
                            current_count = rep.current.protocols[c].count;
                            current_type = rep.current.protocols[c].proto_name;
                        }
                        // A row is skipped only when both counts are zero, which also covers a
                        // padded position whose only entry has count 0.
                        if (first_count == current_count && first_count == 0) continue;

                        string cur_color = "";
                        // A higher current count gives light green and a lower one light coral;
                        // for example, first 10 and current 12 colour the current count green.
                        if (current_count > first_count) cur_color = CSSStyle.colorToHex(Color.LightGreen);
                        if (current_count < first_count) cur_color = CSSStyle.colorToHex(Color.LightCoral);

                        cur_values_row = new TableRow(new List<string> { rep.first.protocols.Count > c ? rep.first.protocols[c].proto_name : "",
                        rep.first.protocols.Count > c ? rep.first.protocols[c].count.ToString() : "", 
                        rep.current.protocols.Count > c ? rep.current.protocols[c].proto_name : "",
                        rep.current.protocols.Count > c ? rep.current.protocols[c].count.ToString() : "" }, new CSSStyle(false));
                        cur_values_row.cells[1].style.align = "center";
                        cur_values_row.cells[3].style.align = "center";
                        cur_values_row.cells[0].style.align = "left";
                        cur_values_row.cells[2].style.align = "left";
                        if (cur_color != "")
                        {
                            // The colour goes on the current count cell only when both lists hold
                            // the same protocol name at this position. Positions where the names
                            // differ stay uncoloured even if the counts differ.
                            if (first_type == current_type) cur_values_row.cells[3].style.bg_color = cur_color;
                        }
                        protocols.rows.Add(cur_values_row);
                    }
                    protocols.setWidthToCells(SystemInfoReport.table1_widths);
                }

                DateTime dt_obj_stat = stop;
                // When stop falls on today's local date (DateTime.Now), the table uses the day
                // before, so it covers finished days.
                if (stop.Date == DateTime.Now.Date) dt_obj_stat = stop.AddDays(-1);
                // Passed to getDayStat and printed in the table title as "> 20000".
                int CountPoints = 20000;
                List<objPointsInfo> obj_points = objPointsInfo.getDayStat(worker, dt_obj_stat, CountPoints);
                if (obj_points.Count > 0)
                {
                    Table obj_points_table = new Table();
                    obj_points_table.style.font_color = "#4c4c4c";
                    obj_points_table.style.margin = "20 0 0 0";
                    obj_points_table.header = 2;
                    res.items.Add(new itemClass(obj_points_table));
                    cur_head = new TableRow(new List<string> { WebStatic.lang.translate("AllPackets", sess.Lang) + " > " + CountPoints.ToString() }, TDstyle);
                    cur_head.cells[0].style.colspan = SystemInfoReport.table3_widths.Count;
                    cur_head.cells[0].style.bg_color = "";
                    obj_points_table.rows.Add(cur_head);
                    // The first three headings span two rows and AllPackets spans three columns.
                    // With the date row below, these rows fill the six table3 columns.
                    cur_head = new TableRow(new List<string> { WebStatic.lang.translate("Object", sess.Lang), WebStatic.lang.translate("IMEI", sess.Lang), WebStatic.lang.translate("Company", sess.Lang),
                    WebStatic.lang.translate("AllPackets", sess.Lang)}, new CSSStyle(true));
                    cur_head.cells[0].style.rowspan = 2;
                    cur_head.cells[1].style.rowspan = 2;
                    cur_head.cells[2].style.rowspan = 2;
                    cur_head.cells[3].style.colspan = 3;
                    obj_points_table.rows.Add(cur_head);
                    // The three date headings are two days before, one day before and on
                    // dt_obj_stat, matching the three count cells of each object row.
                    cur_head = new TableRow(new List<string> { worker.GetCultureDateTimeShort(dt_obj_stat.AddDays(-2), sess.Lang),
                    worker.GetCultureDateTimeShort(dt_obj_stat.AddDays(-1), sess.Lang), worker.GetCultureDateTimeShort(dt_obj_stat, sess.Lang)}, new CSSStyle());
                    obj_points_table.rows.Add(cur_head);
                    for (int cobj = 0; cobj < obj_points.Count; cobj++)
                    {
                        // Each listed object costs two further point-count queries, for two days
                        // and one day before dt_obj_stat. The third count comes from the points
                        // value that getDayStat already returned.
                        int cc1 = objPointsInfo.getObjectPointsCount(worker, dt_obj_stat.AddDays(-2), obj_points[cobj].oid);
                        int cc2 = objPointsInfo.getObjectPointsCount(worker, dt_obj_stat.AddDays(-1), obj_points[cobj].oid);
                        // The per-minute rate divides a day's count by 24*60 = 1440 minutes and
                        // uses Math.Round's default to-even rule: 28800 gives 20, 2160 (1.5) gives
                        // 2 and 3600 (2.5) also gives 2.
                        TableRow obj_points_value = new TableRow(new List<string> { obj_points[cobj].name, obj_points[cobj].imei, obj_points[cobj].cmp_name,
                    cc1+" ("+ Math.Round((double)cc1/24/60,0) +" p/m)", cc2+" (" + Math.Round((double)cc2 / 24 / 60, 0) + " p/m)",
                    obj_points[cobj].points + " (" + Math.Round((double)obj_points[cobj].points / 24 / 60, 0) + " p/m)"}, new CSSStyle());
                        obj_points_table.rows.Add(obj_points_value);
                    }
                    obj_points_table.setWidthToCells(SystemInfoReport.table3_widths);
                }

                if (showExtendedInfo && rep.extendedInfo != null)
                {
                    // Bad objects
                    if (rep.extendedInfo.BadObjects.Count > 0)
                    {
                        // Built only when some object has errors. Each object row, shaded, is
                        // followed by one row per entry in its sensorManager.BadSensors, reusing
                        // three columns for sensor id, name and reason. Unlike the earlier tables,
                        // it is added to items only after it is filled.
                        Table bad_obj_table = new Table();
                        bad_obj_table.style.font_color = "#4c4c4c";
                        bad_obj_table.style.margin = "10 0 0 0";
                        CSSStyle tdStyleBadObj = new CSSStyle();
                        tdStyleBadObj.colspan = tableBadObjWidths.Count;
                        tdStyleBadObj.bg_color = "#D7E4F2";
                        tdStyleBadObj.font_size = "14";
                        tdStyleBadObj.font_bold = true;
                        TableRow banList1 = new TableRow(new List<string> { WebStatic.lang.translate("Objects", sess.Lang) + " " + WebStatic.lang.translate("WithErrors", sess.Lang).ToLower() }, tdStyleBadObj);
                        banList1.cells[0].style.colspan = tableBadObjWidths.Count;
                        banList1.cells[0].style.bg_color = "";
                        bad_obj_table.rows.Add(banList1);
                        banList1 = new TableRow(new List<string> { "Id", WebStatic.lang.translate("NameObject", sess.Lang) + " / " + WebStatic.lang.translate("NameSensor", sess.Lang), "IMEI / " + WebStatic.lang.translate("Error", sess.Lang) }, new CSSStyle(true));
                        bad_obj_table.rows.Add(banList1);
                        foreach (FObject obj in rep.extendedInfo.BadObjects)
                        {
                            banList1 = new TableRow(new List<string> { obj.oid.ToString(), obj.object_name, obj.IMEI },
                                new CSSStyle(true) { bg_color = "#D7E4F2" });
                            bad_obj_table.rows.Add(banList1);
                            foreach (BadSensorItem bsi in obj.sensorManager.BadSensors)
                            {
                                banList1 = new TableRow(new List<string> { bsi.sensorId.ToString(), bsi.sensorName, bsi.reason },
                                    new CSSStyle());
                                bad_obj_table.rows.Add(banList1);
                            }
                        }
                        bad_obj_table.setWidthToCells(tableBadObjWidths);
                        res.items.Add(new itemClass(bad_obj_table));
                    }

                    // Logs table
                    Table logs_table = new Table();
                    logs_table.style.font_color = "#4c4c4c";
                    logs_table.style.margin = "10 0 0 0";
                    CSSStyle tdlogName = new CSSStyle();
                    tdlogName.colspan = tableLogsWidths.Count;
                    tdlogName.bg_color = "#D7E4F2";
                    tdlogName.font_size = "14";
                    tdlogName.font_bold = true;
                    // The title uses the last parsed day, which is also the day the extended info
                    // was loaded for, unless the MinValue fallback to start's date applied.
                    TableRow logsList1 = new TableRow(new List<string> { WebStatic.lang.translate("LogsWork", sess.Lang) + ": " + worker.GetCultureDateTimeShort(rep.current.stat_day, sess.Lang) }, tdlogName);
                    logsList1.cells[0].style.colspan = tableLogsWidths.Count;
                    logsList1.cells[0].style.bg_color = "";
                    logs_table.rows.Add(logsList1);
                    // The total row shows ErrorsCount, with its value cell spanning the remaining
                    // four columns.
                    TableRow logsDescr = new TableRow(new List<string> { WebStatic.lang.translate("InTotal", sess.Lang), rep.extendedInfo.ErrorsCount.ToString()}, new CSSStyle(true));
                    logsDescr.cells[1].style.colspan = tableLogsWidths.Count - 1;
                    logs_table.rows.Add(logsDescr);
                    foreach (var module in WebStatic.getModulesForLog())
                    {
                        // StartsWith matches by prefix, so a log line is counted under every
                        // module name that its module string begins with. The query is deferred,
                        // so it scans logsLines once for Count() and again for the loop below.
                        var logsMdioduleCount = rep.extendedInfo.logsLines.Where(x => x.module.StartsWith(module));
                        logsDescr = new TableRow(new List<string> { module, logsMdioduleCount.Count().ToString() }, new CSSStyle(true));
                        logsDescr.cells[1].style.colspan = tableLogsWidths.Count - 1;
                        // The chained assignment shades both summary cells and also sets bg_color
                        // on TDstyle, the style object shared with the earlier header rows.
                        TDstyle.bg_color = logsDescr.cells[0].style.bg_color = logsDescr.cells[1].style.bg_color = "#D7E4F2";
                        logs_table.rows.Add(logsDescr);
                        // Translator gets only its count row; its individual lines are never
                        // listed.
                        if(module == "Translator")
                        {
                            continue;
                        }
                        foreach (var log in logsMdioduleCount)
                        {
                            // Detail rows leave the first column blank under the module row and
                            // show the log time converted through sess.GetLocalTime.
                            logsDescr = new TableRow(new List<string> { "", worker.GetCultureDateTime(sess.GetLocalTime(log.time), sess.Lang), log.message,
                          log.descr, log.extend }, new CSSStyle());
                            logsDescr.cells[4].style.align = "left";
                            logs_table.rows.Add(logsDescr);
                        }
                    }
                    logs_table.setWidthToCells(tableLogsWidths);
                    res.items.Add(new itemClass(logs_table));

                    // Retranslations table
                    Table rt_Table = new Table();
                    rt_Table.style.font_color = "#4c4c4c";
                    rt_Table.style.margin = "10 0 0 0";
                    CSSStyle rt_mainStyle = new CSSStyle();
                    // As with the other titles, the colspan comes from the width list, here four
                    // columns.
                    rt_mainStyle.colspan = SystemInfoReport.tableRetransWidths.Count;
                    rt_mainStyle.bg_color = "#D7E4F2";
                    rt_mainStyle.font_size = "14";
                    rt_mainStyle.font_bold = true;
                    TableRow rt_trHeader = new TableRow(new List<string> { WebStatic.lang.translate("Retranslations", sess.Lang) }, rt_mainStyle);
                    rt_trHeader.cells[0].style.colspan = tableRetransWidths.Count;
                    rt_trHeader.cells[0].style.bg_color = "";
                    rt_Table.rows.Add(rt_trHeader);
                    TableRow rt_descr = new TableRow(new List<string> { WebStatic.lang.translate("InTotal", sess.Lang), rep.extendedInfo.RetranslationsCount.ToString(), }, new CSSStyle(true));
                    // Each summary row puts its label across two columns and its value across the
                    // remaining two of the four.
                    rt_descr.cells[0].style.colspan = 2;
                    rt_descr.cells[1].style.colspan = tableRetransWidths.Count - 2;
                    rt_Table.rows.Add(rt_descr);
                    rt_descr = new TableRow(new List<string> { WebStatic.lang.translate("Active", sess.Lang), rep.extendedInfo.RetranslationsActive.ToString(), }, new CSSStyle(true));
                    rt_descr.cells[0].style.colspan = 2;
                    rt_descr.cells[1].style.colspan = tableRetransWidths.Count - 2;
                    rt_Table.rows.Add(rt_descr);
                    // The list of retranslations with errors is used twice: for its count in the
                    // summary and for the detail rows.
                    var rt_withErrors = rep.extendedInfo.RetranslationsListWithErrors;
                    rt_descr = new TableRow(new List<string> { WebStatic.lang.translate("WithErrors", sess.Lang), rt_withErrors.Count().ToString(), }, new CSSStyle(true));
                    rt_descr.cells[0].style.colspan = 2;
                    rt_descr.cells[1].style.colspan = tableRetransWidths.Count - 2;
                    rt_Table.rows.Add(rt_descr);
                    rt_descr = new TableRow(new List<string> { "ID", WebStatic.lang.translate("Name", sess.Lang), "URL", WebStatic.lang.translate("Error", sess.Lang)},
                        new CSSStyle(true));
                    rt_Table.rows.Add(rt_descr);
                    foreach(fmRetranslation rt in rt_withErrors)
                    {
                        // Status passes through LogInfo.EscapeString before entering the table;
                        // the other fields are used as they are.
                        rt_descr = new TableRow(new List<string> { rt.Uid.ToString(), rt.Name, rt.URL, LogInfo.EscapeString(rt.Status)},
                           new CSSStyle());
                        rt_Table.rows.Add(rt_descr);
                    }

                    rt_Table.setWidthToCells(tableRetransWidths);
                    res.items.Add(new itemClass(rt_Table));
                }
            }
            catch (Exception ex)
            {
                // Logs the error but keeps res, so the items already added are still returned.
                worker.AddError("getReport in SystemInfoReport", ex);
            }
            return res;
        }
    }
}
