/*
 * Builds or extends a table of stops for one object over a time range and returns the Structure
 * passed in. The first call on an empty report adds the header, the period text and the report
 * name. Each call then appends the object-name row, one numbered row per stop and, when there is
 * more than one stop, a totals row. Stops, durations, distances and addresses come from the
 * object's reports manager, requested with the minimum stop time and the session time zone, and
 * the result is then filtered by that minimum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using NORTALIN;
using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.Sensors;

namespace NORTALIN.ReportStructure
{
    public class StopsReport
    {
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess,
            uint time_stopping, Structure report, ObjectsManager OM)
        {
            // Widths of the seven columns; their count is the colspan of the name row and the last
            // clickData value.
            List<int> s = new List<int>() { 50, 150, 150, 105, 100, 120, 250 };
            try
            {
                // Ширина колонок
                int width = 0;
                foreach (int w in s) width += w;

                // Создание таблицы
                if (report.items.Count == 0)
                {
                    Table table = new Table();
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;

                    CSSStyle sH = new CSSStyle();
                    sH.font_color = "#4c4c4c";
                    sH.font_bold = true;
                    sH.width = width;
                    TableRow hRow = new TableRow(new List<string>() { 
                        "#",
                        WebStatic.lang.translate("TimeStoppingBeg",sess.Lang), 
                        WebStatic.lang.translate("TimeStoppingEnd",sess.Lang),
                        WebStatic.lang.translate("DurationTime",sess.Lang),
                        WebStatic.lang.translate("TotalProbeg",sess.Lang),
                        WebStatic.lang.translate("Probeg",sess.Lang),
                        WebStatic.lang.translate("Address",sess.Lang) }, sH);
                    table.rows.Add(hRow);

                    report.items.Add(new itemClass(table));

                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " +
                                        worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang)
                                        + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " +
                                        worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang)
                                        + Structure.GetGMTStringForReport(sess.Time_zone);

                    report.rep_name = WebStatic.lang.translate("StopsReport", sess.Lang);
                }


                FObject obj = OM.getObject(obj_uid);

                if (obj == null) return report;

                FMAclient FMA = new FMAclient(worker, sess.Current_company, sess.Lang);

                RepStops rep = new RepStops();

                Fsensor gps = obj.reports_manager.getSensor4Report("gps");

                CSSStyle style = new CSSStyle();
                style.colspan = s.Count;
                style.bg_color = "#D7E4F2";
                style.font_size = "14";
                report.items[0].table.rows.Add(new TableRow(new List<string>() { obj.object_name }, style));

                style.font_size = String.Empty;

                if (gps == null)
                {
                    style.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("no_GPS", sess.Lang) }, style));
                    return report;
                }

                obj.reports_manager.FMA = FMA;
                // A zero minimum stop time is raised to 1, so the request key and the filter below
                // never get 0.
                if (time_stopping == 0) time_stopping = 1;

                // The request key carries both the minimum stop time and the time zone, for
                // example "repstops=300;dtz=3".
                rep = (RepStops)obj.reports_manager.getReportData(start, stop, "repstops", 
                    "repstops=" + time_stopping.ToString() + ";dtz=" + sess.Time_zone.ToString());

                if (rep == null || rep.stops == null)
                {
                    CSSStyle cs = new CSSStyle();
                    // This message row spans six columns, while the table has seven.
                    cs.colspan = 6;
                    cs.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoData", sess.Lang) }, cs));
                    return report;
                }
                // The fetched stops are filtered by time_stopping before any row is built. Row
                // numbers, counts and the totals row all use the filtered list.
                rep.filterByMinTime(time_stopping);
                long total_duration = 0;
                int stop_index = 1;

                foreach (RepStopPoint stop_point in rep.stops)
                {
                    // Sum of the listed stops' durations. It is used in the totals row only when
                    // the FM2server property is "1".
                    total_duration += stop_point.duration;

                    TableRow nRow = new TableRow(new List<string>() {
                                stop_index.ToString() ,
                                worker.GetCultureDateTime(stop_point.dt_from.AddHours(sess.Time_zone), sess.Lang) , 
                                worker.GetCultureDateTime(stop_point.dt_end.AddHours(sess.Time_zone), sess.Lang) ,
                                WebStatic.ToStringTime(Convert.ToInt64(stop_point.duration), sess.Lang) ,
                                Math.Round(stop_point.tatalprobeg / 1000, 1).ToString(),
                                Math.Round(stop_point.probeg / 1000, 1).ToString(),
                                stop_point.address },
                        new CSSStyle());
                    // Map data for the row, with longitude before latitude. Each coordinate is
                    // rounded to five decimals but printed with six using the en-US culture, so
                    // the separator is a dot: 37.1234567 becomes "37.123460".
                    nRow.clickData = String.Format("'parking','{0}','{1}','{2}','{3}'", obj_uid, 
                        Math.Round(stop_point.lon,5).ToString("0.000000",new System.Globalization.CultureInfo("en-US")),
                        Math.Round(stop_point.lat,5).ToString("0.000000",new System.Globalization.CultureInfo("en-US")), s.Count);

                    report.items[0].table.rows.Add(nRow);
                    stop_index++;
                }

                // A totals row appears only for two or more stops; a single stop gets none.
                if (rep.stops.Count > 1)
                {
                    CSSStyle cTitle = new CSSStyle();
                    cTitle.font_bold = true;
                    // By default the total is the duration reported by the stops data. If reading
                    // the server property throws, the error is swallowed and this default stays.
                    long total =  rep.StopDuration;


                    try
                    {
                        string flag = worker.SelectField("f_server_properties", "value", "key=FM2server", "");
                       
                        // Для работы NORTALIN поставить в 1
                        if (flag == "1")
                        {
                            total = total_duration;
                        }
                    }
                    catch
                    {                        
                    }

                    TableRow rTitle = new TableRow(new List<string>() { 
                        WebStatic.lang.translate("InTotal",sess.Lang)+": "+rep.stops.Count.ToString(),
                        WebStatic.ToStringTime(Convert.ToInt64(total),sess.Lang),
                        Math.Round(rep.TotalProbeg/1000,1).ToString(),"",""},
                        cTitle);
                    // The first cell spans the index and both time columns, so the total duration
                    // sits under DurationTime and the total distance under TotalProbeg.
                    rTitle.cells[0].style.colspan = 3;

                    report.items[0].table.rows.Add(rTitle);
                }

                // A list that is empty after filtering ends with a pink NoData row and returns
                // before the column widths are applied.
                if (rep.stops.Count == 0)
                {
                    CSSStyle cs = new CSSStyle();
                    cs.colspan = s.Count;
                    cs.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() {
                        WebStatic.lang.translate("NoData", sess.Lang) },
                        cs));
                    return report;
                }

            }
            catch (Exception ex)
            {
                // The exception is logged with the object uid, and the report built so far is
                // returned.
                worker.AddError("getStopsReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            if (report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(s);
            }
            return report;
        }
    }
}
