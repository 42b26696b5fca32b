/*
 * Builds a table of route visits for one tracked object over a time window and appends it to the
 * first item of a shared report structure. The first call on an empty report creates the table
 * with its header row, period text and report name; every call then adds an object-name row. It
 * then fetches the GPS track and the object's routes, and for each route asks for its visits and
 * attaches duration and fuel figures to each. The rows are written in one of two layouts: grouped
 * under each route, or all visits in start-time order followed by per-route totals. Any exception
 * is logged, and column widths are applied to the table before the same report instance is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Web;

using NORTALIN.Base;
using NORTALIN.ReportStructure;
using NORTALIN.Routes;
using NORTALIN.Sensors;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Static report builder; all working state lives in locals and in the report passed in, so
    /// calls do not share hidden state.
    /// </summary>
    public class RoutesReport
    {

        /// <summary>
        /// Values computed once per kept visit in the first pass and read by both output layouts.
        /// </summary>
        class RouteVisitInfo
        {
            /// <summary>
            /// Source visit from the route; its end_time equal to DateTime.MinValue marks a visit
            /// that has not finished.
            /// </summary>
            public routeVisits visit;
            public string routeName;
            /// <summary>
            /// Seconds between end and start; stays 0 for an unfinished visit.
            /// </summary>
            public long duration = 0;
            /// <summary>
            /// Fuel figures come from the fuel sensor query; they stay 0 when the visit is
            /// unfinished, there is no fuel sensor, or the query returns null.
            /// </summary>
            public double fuel = 0;
            public double start_level = 0;
            public double end_level = 0;
            public double fuel_100_km = 0;
            /// <summary>
            /// Sum of gaps in seconds between consecutive geozone visits inside this visit; it
            /// starts at 0 and is only accumulated while geozone rows are written.
            /// </summary>
            public long prev_zone_duration = 0;

        }

        /// <summary>
        /// Per-route totals; only filled when a route has more than one kept visit, so count stays
        /// 0 otherwise and no total row is written.
        /// </summary>
        class RouteTotalInfo
        {
            public long duration;
            public double dist;
            public double fuel;
            public int count;
        }

        /// <summary>
        /// One route with its kept visits in the order the route returned them.
        /// </summary>
        class RouteInfo
        {
            public string routeName;
            public List<RouteVisitInfo> visits = new List<RouteVisitInfo>();
            public RouteTotalInfo total = new RouteTotalInfo();
        }


        /// <summary>
        /// Appends rows for obj_uid to report and returns the same instance. start and stop are
        /// shown after adding sess.Time_zone hours, min_duration is passed to the visit search, and
        /// groupByRoute picks the layout.
        /// </summary>
        public static Structure getReport(FMWork worker,
            DateTime start, DateTime stop, ulong obj_uid,
            Base.fmSession sess, bool show_incomplete, bool show_geozones, int min_duration, ReportStructure.Structure report, ObjectsManager OM, bool groupByRoute=true)
        {
            // Nine columns normally, ten with geozones; the extra column holds the time since the
            // previous zone. Both width lists add up to 915.
            List<int> col_widths = new List<int>() { 35, 120, 160, 160, 100, 80, 80, 90, 90 };
            if (show_geozones) col_widths = new List<int>() { 35, 120, 120, 120, 100, 80, 80, 80, 90, 90 };
            try
            {
                // Total table width used for the header style: 915 in either layout.
                int full_width = 0;
                foreach (int wid in col_widths)
                    full_width += wid;
                // The header, period and name are created only when the report is still empty, so
                // a later call with the same report adds rows to the existing table without a
                // second header.
                if (report.items.Count == 0)
                {
                    Table t = new Table();
                    t.style.font_color = "#4c4c4c";
                    t.header = 1;
                    
                    CSSStyle style = new CSSStyle();
                    style.font_color = "#4c4c4c";
                    style.font_bold = true;
                    style.width = full_width;

                    List<string> cel_data = new List<string>();
                    cel_data.Add(WebStatic.lang.translate("Index_number_symbol", sess.Lang));
                    cel_data.Add(WebStatic.lang.translate("Geozone", sess.Lang));
                    cel_data.Add(WebStatic.lang.translate("BeginTime", sess.Lang));
                    cel_data.Add(WebStatic.lang.translate("EndTime", sess.Lang));
                    cel_data.Add(WebStatic.lang.translate("DurationTime", sess.Lang));
                    cel_data.Add(WebStatic.lang.translate("Mileage", sess.Lang));
                    cel_data.Add(WebStatic.lang.translate("Consumption_l", sess.Lang));
                    cel_data.Add(WebStatic.lang.translate("Level_l", sess.Lang) + " " + WebStatic.lang.translate("Begin", sess.Lang) + " / " + WebStatic.lang.translate("End", sess.Lang));
                    cel_data.Add(WebStatic.lang.translate("AverageConsumption", sess.Lang));

                    // The nine-column header is built first and replaced when geozones are shown;
                    // the cell order must match col_widths.
                    TableRow r = new TableRow(cel_data, style);


                    if (show_geozones)
                    {
                        // Same headers with TimeFromPrevZone inserted at index 5, which the
                        // geozone branches later fill on each visit row.
                        cel_data = new List<string>();
                        cel_data.Add(WebStatic.lang.translate("Index_number_symbol", sess.Lang));
                        cel_data.Add(WebStatic.lang.translate("Geozone", sess.Lang));
                        cel_data.Add(WebStatic.lang.translate("BeginTime", sess.Lang));
                        cel_data.Add(WebStatic.lang.translate("EndTime", sess.Lang));
                        cel_data.Add(WebStatic.lang.translate("DurationTime", sess.Lang));
                        cel_data.Add(WebStatic.lang.translate("TimeFromPrevZone", sess.Lang));
                        cel_data.Add(WebStatic.lang.translate("Mileage", sess.Lang));
                        cel_data.Add(WebStatic.lang.translate("Consumption_l", sess.Lang));
                        cel_data.Add(WebStatic.lang.translate("Level_l", sess.Lang) + " " + WebStatic.lang.translate("Begin", sess.Lang) + " / " + WebStatic.lang.translate("End", sess.Lang));
                        cel_data.Add(WebStatic.lang.translate("AverageConsumption", sess.Lang));

                        r = new TableRow(cel_data, style);
                    }
                    t.rows.Add(r);
                    report.items.Add(new itemClass(t));
                    // Period text shows start and stop shifted by the session's hour offset,
                    // followed by the GMT suffix for that offset.
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("RoutesReport", sess.Lang);
                    // Widths are also applied again after all rows have been added, at the end of
                    // the method.
                    t.setWidthToCells(col_widths);
                }

                ApiTrack track = new ApiTrack();
                FObject bobj = OM.getObject(obj_uid);
                // Unknown object: returns the report with no rows added for it.
                if (bobj == null) return report;
                Fsensor gpsSens = bobj.reports_manager.getSensor4Report("gps");

                CSSStyle objStyle = new CSSStyle();
                // The object-name row spans every column, so its colspan follows the layout's
                // column count.
                objStyle.colspan = col_widths.Count;
                objStyle.bg_color = "#D7E4F2";
                objStyle.font_size = "14";
                report.items[0].table.rows.Add(new TableRow(new List<string>() { bobj.object_name }, objStyle));
                // objStyle is reused below for the no-GPS row, so the larger font is cleared and
                // only the background changes.
                objStyle.font_size = string.Empty;

                // Without a GPS sensor, a pink no_GPS row follows the object name and nothing else
                // is added.
                if (gpsSens == null)
                {
                    objStyle.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("no_GPS", sess.Lang) }, objStyle));
                    return report;
                }

                // The track is fetched for the whole window; if the returned object is not an
                // ApiTrack, the cast throws and the outer catch logs it.
                track = (ApiTrack)bobj.reports_manager.getReportData(start, stop, "track", "track");
                // A missing or empty track gives a single NoMove row, since visits are derived
                // from the track.
                if (track == null || track.coords == null || track.coords.Count == 0)
                {
                    CSSStyle s = new CSSStyle();
                    s.colspan = col_widths.Count;
                    s.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoMove", sess.Lang) }, s));
                    return report;
                }

                // Routes assigned to this object; when there are none, a NoRoutes row ends the
                // object's section.
                List<fmRoute> origRoutes = WebStatic.getRoutesByObjectId(worker, bobj.oid);
                if( origRoutes.Count == 0 )
                {
                    CSSStyle s = new CSSStyle();
                    s.colspan = col_widths.Count;
                    s.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoRoutes", sess.Lang) }, s));
                    return report;
                }


                // The fuel sensor is optional; without it every fuel column stays 0.
                Fsensor fuelSens = bobj.reports_manager.getSensor4Report("fuel");

                List<RouteInfo> routes = new List<RouteInfo>();
                // The first pass computes all visit data and totals before any row is written, so
                // both layouts read the same figures.
                for(int oRouteIdx=0; oRouteIdx < origRoutes.Count; oRouteIdx++)
                {
                    long total_duration = 0;
                    double total_dist = 0;
                    double total_fuel = 0;

                    RouteInfo thisRoute = new RouteInfo() { routeName = origRoutes[oRouteIdx].Name };
                    // Visits are found by matching the track against the route, with min_duration
                    // passed through.
                    List<routeVisits> visits = origRoutes[oRouteIdx].getRouteVisits(worker, track, min_duration);
                    int num = 1;
                    int rv_count = 0;
                    for (int visitIdx = 0; visitIdx < visits.Count; visitIdx++)
                    {
                        // Unfinished visits are dropped unless show_incomplete is set.
                        if ( visits[visitIdx].end_time == DateTime.MinValue && !show_incomplete )
                            continue;

                        // Counts every kept visit, including unfinished ones; this count decides
                        // later whether a total row appears.
                        rv_count++;

                        long duration = 0;

                        double fuel = 0;
                        double start_level = 0;
                        double end_level = 0;
                        double fuel_100_km = 0;
                        long prev_zone_duration = 0;
                        // Duration and fuel are only computed for finished visits; unfinished ones
                        // keep zeros but still add their distance to the total.
                        if (visits[visitIdx].end_time != DateTime.MinValue)
                        {
                            // Example: start 10:00:00 and end 10:42:30 give 2550 seconds.
                            duration = (long)(visits[visitIdx].end_time - visits[visitIdx].start_time).TotalSeconds; //sec

                            if (fuelSens != null)
                            {
                                // Fuel use, start and end levels, and average consumption are
                                // queried for exactly the visit interval; a null result leaves all
                                // four at 0.
                                ReportsManager.FuelConsumption fc = bobj.reports_manager.getFuelConsumption(fuelSens, visits[visitIdx].start_time, visits[visitIdx].end_time, null, -1d, false, sess.Time_zone, null, null, null, null);
                                if (fc != null)
                                {
                                    fuel = fc.consumption;
                                    start_level = fc.start_value;
                                    end_level = fc.stop_value;
                                    fuel_100_km = fc.moveaverageConsumption;
                                }
                            }
                        }

                        RouteVisitInfo rInfo = new RouteVisitInfo() { visit = visits[visitIdx], duration = duration, fuel = fuel, start_level = start_level, end_level = end_level, fuel_100_km = fuel_100_km, prev_zone_duration = prev_zone_duration, routeName = origRoutes[oRouteIdx].Name };
                        thisRoute.visits.Add(rInfo);

                        // Running totals: an unfinished visit adds its distance but 0 duration and
                        // 0 fuel.
                        total_duration += duration;
                        total_dist += visits[visitIdx].dist;
                        total_fuel += fuel;

                        if (visits[visitIdx].end_time != DateTime.MinValue)
                            num++;
                    }

                    // Totals are stored only for more than one visit. Example: a route with one
                    // kept visit leaves count at 0 and gets no total row.
                    if (rv_count > 1)
                    {
                        thisRoute.total.count = rv_count;
                        thisRoute.total.dist = total_dist;
                        thisRoute.total.duration = total_duration;
                        thisRoute.total.fuel = total_fuel;
                    }

                    routes.Add(thisRoute);
                }
                // Grouped layout: a bold heading per route, then its visits, any geozone rows, and
                // a total row.
                if (groupByRoute)
                {
                    foreach (RouteInfo r_info in routes)
                    {
                        // route name
                        CSSStyle route_style = new CSSStyle();
                        route_style.colspan = col_widths.Count;
                        route_style.font_size = "13";
                        route_style.font_bold = true;
                        // The heading row is written even when the route kept no visits.
                        report.items[0].table.rows.Add(new TableRow(new List<string>() { r_info.routeName }, route_style));

                        // Numbers count finished visits only; unfinished ones show "-". Example:
                        // finished, unfinished, finished gives 1, -, 2.
                        int num = 1;
                        foreach (RouteVisitInfo visit_info in r_info.visits)
                        {
                            List<string> cel_data = new List<string>();
                            cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? num.ToString() : "-");
                            // The geozone column is left blank on a visit row; zone names appear
                            // on the geozone rows below it.
                            cel_data.Add("");
                            cel_data.Add(worker.GetCultureDateTime(visit_info.visit.start_time.AddHours(sess.Time_zone),sess.Lang));
                            cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? worker.GetCultureDateTime(visit_info.visit.end_time.AddHours(sess.Time_zone),sess.Lang) : "");
                            // An unfinished visit shows blank end time and duration cells, because
                            // its duration was never computed.
                            cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? WebStatic.ToStringTime(visit_info.duration, WebStatic.lang, sess.Lang) : "");
                            // Distance is divided by 1000 and rounded to one decimal. Example:
                            // 12345 becomes 12.3.
                            cel_data.Add(Math.Round(visit_info.visit.dist / 1000, 1).ToString());
                            cel_data.Add(Math.Round(visit_info.fuel, 1).ToString());
                            // Start and end fuel levels share one cell, separated by " / ".
                            cel_data.Add(Math.Round(visit_info.start_level, 1).ToString() + " / " + Math.Round(visit_info.end_level, 1).ToString());
                            cel_data.Add(Math.Round(visit_info.fuel_100_km, 1).ToString());

                            TableRow r = new TableRow(cel_data, new CSSStyle(true));
                            // The geozone variant inserts a blank cell at index 5, which is filled
                            // after the zone rows are built.
                            if (show_geozones)
                            {
                                cel_data = new List<string>();
                                cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? num.ToString() : "-");
                                cel_data.Add("");
                                cel_data.Add(worker.GetCultureDateTime(visit_info.visit.start_time.AddHours(sess.Time_zone), sess.Lang));
                                cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? worker.GetCultureDateTime(visit_info.visit.end_time.AddHours(sess.Time_zone), sess.Lang) : "");
                                cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? WebStatic.ToStringTime(visit_info.duration, WebStatic.lang, sess.Lang) : "");
                                cel_data.Add("");
                                cel_data.Add(Math.Round(visit_info.visit.dist / 1000, 1).ToString());
                                cel_data.Add(Math.Round(visit_info.fuel, 1).ToString());
                                cel_data.Add(Math.Round(visit_info.start_level, 1).ToString() + " / " + Math.Round(visit_info.end_level, 1).ToString());
                                cel_data.Add(Math.Round(visit_info.fuel_100_km, 1).ToString());

                                r = new TableRow(cel_data, new CSSStyle(true));
                            }
                            // Only finished visits get click data. It carries the object uid, the
                            // unshifted start and end times formatted with datePatt, and the
                            // column count.
                            if (visit_info.visit.end_time != DateTime.MinValue)
                                r.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, visit_info.visit.start_time.ToString(WebStatic.datePatt), visit_info.visit.end_time.ToString(WebStatic.datePatt), col_widths.Count);

                            // The row is added before its zone rows so it appears above them; it
                            // stays reachable through r for the later cell update.
                            report.items[0].table.rows.Add(r);

                            // One row per geozone point visited during the route visit, in list
                            // order.
                            if (show_geozones)
                            {
                                DateTime prev_time = DateTime.MinValue;
                                for (int i = 0; i < visit_info.visit.visited_points.Count; i++)
                                {
                                    // Seconds spent in this zone; the cell is shown only when the
                                    // zone visit has an end time.
                                    long duration = (long)(visit_info.visit.visited_points[i].visit.end - visit_info.visit.visited_points[i].visit.begin).TotalSeconds;
                                    cel_data = new List<string>();
                                    cel_data.Add("");
                                    cel_data.Add(visit_info.visit.visited_points[i].point.geoZone.geo_name);
                                    cel_data.Add(worker.GetCultureDateTime(visit_info.visit.visited_points[i].visit.begin.AddHours(sess.Time_zone), sess.Lang));
                                    cel_data.Add(visit_info.visit.visited_points[i].visit.end != DateTime.MinValue ? worker.GetCultureDateTime(visit_info.visit.visited_points[i].visit.end.AddHours(sess.Time_zone), sess.Lang) : "");
                                    cel_data.Add(visit_info.visit.visited_points[i].visit.end != DateTime.MinValue ? WebStatic.ToStringTime(duration, WebStatic.lang, sess.Lang) : "");
                                    // Gap from the previous zone's end to this zone's begin; blank
                                    // for the first zone.
                                    cel_data.Add(prev_time == DateTime.MinValue ? "" : WebStatic.ToStringTime((long)(visit_info.visit.visited_points[i].visit.begin - prev_time).TotalSeconds, WebStatic.lang, sess.Lang));
                                    cel_data.Add(Math.Round(visit_info.visit.visited_points[i].visit.dist / 1000, 1).ToString());
                                    cel_data.Add("");
                                    cel_data.Add("");
                                    cel_data.Add("");

                                    TableRow r_geo = new TableRow(cel_data, new CSSStyle());
                                    // Zone click data carries the geozone id, object uid, zone
                                    // begin and end formatted with datePatt, and the column count.
                                    r_geo.clickData = string.Format("'geo','{0}','{1}','{2}','{3}','{4}'", visit_info.visit.visited_points[i].point.Geo_id, obj_uid, visit_info.visit.visited_points[i].visit.begin.ToString(WebStatic.datePatt), visit_info.visit.visited_points[i].visit.end.ToString(WebStatic.datePatt), col_widths.Count);
                                    report.items[0].table.rows.Add(r_geo);

                                    // Adds the same gap shown in the row to the visit's running
                                    // total. Example: zone A ends 10:05 and zone B begins 10:12,
                                    // which adds 420 seconds.
                                    if (prev_time != DateTime.MinValue)
                                        visit_info.prev_zone_duration += (long)(visit_info.visit.visited_points[i].visit.begin - prev_time).TotalSeconds;
                                    // A zone without an end time sets prev_time to MinValue, so
                                    // the next zone shows no gap and adds nothing.
                                    prev_time = visit_info.visit.visited_points[i].visit.end;
                                }
                                // Writes the summed gaps into index 5 of the visit row already in
                                // the table; this index only exists in the ten-cell geozone
                                // layout.
                                r.cells[5].data = WebStatic.ToStringTime(visit_info.prev_zone_duration, WebStatic.lang, sess.Lang);
                            }

                            // Advances the number only for finished visits, matching the "-" shown
                            // for unfinished ones.
                            if (visit_info.visit.end_time != DateTime.MinValue)
                                num++;
                        }
                        // The total row follows the route's visits whenever the first pass stored
                        // totals.
                        if (r_info.total.count > 1)
                        {
                            CSSStyle total_style = new CSSStyle();
                            total_style.font_bold = true;
                            List<string> cel_data = new List<string>();
                            // Nine cells: the count goes in the second column, then duration,
                            // distance and fuel in the same positions as on visit rows.
                            cel_data.Add(""); cel_data.Add(WebStatic.lang.translate("InTotal", sess.Lang) + ": " + r_info.total.count); cel_data.Add(""); cel_data.Add(""); cel_data.Add(WebStatic.ToStringTime(r_info.total.duration, WebStatic.lang, sess.Lang)); cel_data.Add(Math.Round(r_info.total.dist / 1000, 1).ToString()); cel_data.Add(Math.Round(r_info.total.fuel, 1).ToString()); cel_data.Add(""); cel_data.Add("");
                            TableRow total_r = new TableRow(cel_data, total_style);
                            if (show_geozones)
                            {
                                cel_data = new List<string>();
                                // Ten-cell variant with a blank gap column at index 5, so distance
                                // and fuel stay aligned with the visit rows.
                                cel_data.Add(""); cel_data.Add(WebStatic.lang.translate("InTotal", sess.Lang) + ": " + r_info.total.count); cel_data.Add(""); cel_data.Add(""); cel_data.Add(WebStatic.ToStringTime(r_info.total.duration, WebStatic.lang, sess.Lang)); cel_data.Add(""); cel_data.Add(Math.Round(r_info.total.dist / 1000, 1).ToString()); cel_data.Add(Math.Round(r_info.total.fuel, 1).ToString()); cel_data.Add(""); cel_data.Add("");
                                total_r = new TableRow(cel_data, total_style);
                            }
                            report.items[0].table.rows.Add(total_r);
                        }
                    }
                }
                else
                {
                    // Chronological layout: visits from all routes are merged and sorted by start
                    // time. OrderBy keeps route order for equal start times.
                    List<RouteVisitInfo> LIST_all_visits = new List<RouteVisitInfo>();
                    // все посещения перемешиваем
                    foreach (RouteInfo r_info in routes)
                        LIST_all_visits.AddRange(r_info.visits);
                    LIST_all_visits = LIST_all_visits.OrderBy(x => x.visit.start_time).ToList();

                    // и группируем по времени

                    // route name
                    foreach (RouteVisitInfo visit_info in LIST_all_visits)
                    {
                        // Each visit row here leaves the number column blank.
                        int num = 1;

                        // Each visit gets its own heading with its route name, because
                        // neighbouring rows may come from different routes.
                        CSSStyle route_style = new CSSStyle();
                        route_style.colspan = col_widths.Count;
                        route_style.font_size = "13";
                        route_style.font_bold = true;
                        report.items[0].table.rows.Add(new TableRow(new List<string>() { visit_info.routeName }, route_style));

                        List<string> cel_data = new List<string>();
                        cel_data.Add("");
                        cel_data.Add("");
                        cel_data.Add(worker.GetCultureDateTime(visit_info.visit.start_time.AddHours(sess.Time_zone), sess.Lang));
                        cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? worker.GetCultureDateTime(visit_info.visit.end_time.AddHours(sess.Time_zone), sess.Lang) : "");
                        cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? WebStatic.ToStringTime(visit_info.duration, WebStatic.lang, sess.Lang) : "");
                        cel_data.Add(Math.Round(visit_info.visit.dist / 1000, 1).ToString());
                        cel_data.Add(Math.Round(visit_info.fuel, 1).ToString());
                        cel_data.Add(Math.Round(visit_info.start_level, 1).ToString() + " / " + Math.Round(visit_info.end_level, 1).ToString());
                        cel_data.Add(Math.Round(visit_info.fuel_100_km, 1).ToString());

                        // Cells match the grouped layout except for the empty number column.
                        TableRow r = new TableRow(cel_data, new CSSStyle(true));
                        if (show_geozones)
                        {
                            cel_data = new List<string>();
                            cel_data.Add("");
                            cel_data.Add("");
                            cel_data.Add(worker.GetCultureDateTime(visit_info.visit.start_time.AddHours(sess.Time_zone), sess.Lang));
                            cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? worker.GetCultureDateTime(visit_info.visit.end_time.AddHours(sess.Time_zone), sess.Lang) : "");
                            cel_data.Add(visit_info.visit.end_time != DateTime.MinValue ? WebStatic.ToStringTime(visit_info.duration, WebStatic.lang, sess.Lang) : "");
                            cel_data.Add("");
                            cel_data.Add(Math.Round(visit_info.visit.dist / 1000, 1).ToString());
                            cel_data.Add(Math.Round(visit_info.fuel, 1).ToString());
                            cel_data.Add(Math.Round(visit_info.start_level, 1).ToString() + " / " + Math.Round(visit_info.end_level, 1).ToString());
                            cel_data.Add(Math.Round(visit_info.fuel_100_km, 1).ToString());

                            r = new TableRow(cel_data, new CSSStyle(true));
                        }
                        // Click data follows the same rule as in the grouped layout: it is added
                        // only for finished visits.
                        if (visit_info.visit.end_time != DateTime.MinValue)
                            r.clickData = string.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, visit_info.visit.start_time.ToString(WebStatic.datePatt), visit_info.visit.end_time.ToString(WebStatic.datePatt), col_widths.Count);

                        report.items[0].table.rows.Add(r);

                        // Zone rows and gap accumulation work as in the grouped layout.
                        if (show_geozones)
                        {
                            DateTime prev_time = DateTime.MinValue;
                            for (int i = 0; i < visit_info.visit.visited_points.Count; i++)
                            {
                                long duration = (long)(visit_info.visit.visited_points[i].visit.end - visit_info.visit.visited_points[i].visit.begin).TotalSeconds;
                                cel_data = new List<string>();
                                cel_data.Add("");
                                cel_data.Add(visit_info.visit.visited_points[i].point.geoZone.geo_name);
                                cel_data.Add(worker.GetCultureDateTime(visit_info.visit.visited_points[i].visit.begin.AddHours(sess.Time_zone), sess.Lang));
                                cel_data.Add(worker.GetCultureDateTime(visit_info.visit.visited_points[i].visit.end.AddHours(sess.Time_zone), sess.Lang));
                                cel_data.Add(visit_info.visit.visited_points[i].visit.end != DateTime.MinValue ? WebStatic.ToStringTime(duration, WebStatic.lang, sess.Lang) : "");
                                // The gap is blank for the first zone and measured from the
                                // previous zone's end otherwise.
                                cel_data.Add(prev_time == DateTime.MinValue ? "" : WebStatic.ToStringTime((long)(visit_info.visit.visited_points[i].visit.begin - prev_time).TotalSeconds, WebStatic.lang, sess.Lang));
                                cel_data.Add(Math.Round(visit_info.visit.visited_points[i].visit.dist / 1000, 1).ToString());
                                cel_data.Add("");
                                cel_data.Add("");
                                cel_data.Add("");

                                TableRow r_geo = new TableRow(cel_data, new CSSStyle());
                                r_geo.clickData = string.Format("'geo','{0}','{1}','{2}','{3}','{4}'", visit_info.visit.visited_points[i].point.Geo_id, obj_uid, visit_info.visit.visited_points[i].visit.begin.ToString(WebStatic.datePatt), visit_info.visit.visited_points[i].visit.end.ToString(WebStatic.datePatt), col_widths.Count);
                                report.items[0].table.rows.Add(r_geo);

                                // Adds the gap to the total shown at index 5 of the visit row.
                                if (prev_time != DateTime.MinValue)
                                    visit_info.prev_zone_duration += (long)(visit_info.visit.visited_points[i].visit.begin - prev_time).TotalSeconds;
                                prev_time = visit_info.visit.visited_points[i].visit.end;
                            }
                            // Only reached with geozones on, where the visit row has the ten cells
                            // this index needs.
                            r.cells[5].data = WebStatic.ToStringTime(visit_info.prev_zone_duration, WebStatic.lang, sess.Lang);
                        }

                        if (visit_info.visit.end_time != DateTime.MinValue)
                            num++;
                    }

                    // Per-route totals come after all visits; a route with more than one kept
                    // visit gets its name heading and a total row.
                    foreach (RouteInfo r_info in routes)
                    {
                        if (r_info.total.count > 1)
                        {
                            CSSStyle route_style = new CSSStyle();
                            route_style.colspan = col_widths.Count;
                            route_style.font_size = "13";
                            route_style.font_bold = true;
                            report.items[0].table.rows.Add(new TableRow(new List<string>() { r_info.routeName }, route_style));

                            CSSStyle total_style = new CSSStyle();
                            total_style.font_bold = true;
                            List<string> cel_data = new List<string>();
                            // Same nine-cell total layout as the grouped branch.
                            cel_data.Add(""); cel_data.Add(WebStatic.lang.translate("InTotal", sess.Lang) + ": " + r_info.total.count); cel_data.Add(""); cel_data.Add(""); cel_data.Add(WebStatic.ToStringTime(r_info.total.duration, WebStatic.lang, sess.Lang)); cel_data.Add(Math.Round(r_info.total.dist / 1000, 1).ToString()); cel_data.Add(Math.Round(r_info.total.fuel, 1).ToString()); cel_data.Add(""); cel_data.Add("");
                            TableRow total_r = new TableRow(cel_data, total_style);
                            if (show_geozones)
                            {
                                cel_data = new List<string>();
                                // Same ten-cell total layout with a blank gap column.
                                cel_data.Add(""); cel_data.Add(WebStatic.lang.translate("InTotal", sess.Lang) + ": " + r_info.total.count); cel_data.Add(""); cel_data.Add(""); cel_data.Add(WebStatic.ToStringTime(r_info.total.duration, WebStatic.lang, sess.Lang)); cel_data.Add(""); cel_data.Add(Math.Round(r_info.total.dist / 1000, 1).ToString()); cel_data.Add(Math.Round(r_info.total.fuel, 1).ToString()); cel_data.Add(""); cel_data.Add("");
                                total_r = new TableRow(cel_data, total_style);
                            }
                            report.items[0].table.rows.Add(total_r);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the object uid; the rows added before it stay in the
                // report.
                worker.AddError("getRoutesReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            // Widths are applied to the table, including rows added after the header; this is
            // skipped when nothing was ever added to the report.
            if (report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(col_widths);
            }
            // Returns the same report instance that was passed in, now carrying this object's
            // rows.
            return report;
        }
    }
}
