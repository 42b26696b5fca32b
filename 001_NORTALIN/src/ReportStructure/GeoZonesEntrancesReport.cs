/*
 * Builds geozone entrance tables, either for one object across several zones or for one zone
 * across several objects. ZoneEntrance turns the periods returned by fmGeoZone.getZoneEntrances
 * into entries that pair zone and object with entry and exit times, in-zone distance and an
 * unended flag. Each method gathers entries from all requested zones or objects, sorts them by
 * entry time, drops visits shorter than min_location seconds, and writes one row per visit plus a
 * totals row or a pink notice. On an empty report the first call creates the header table at
 * items[0], and later calls append to it. getReportByObject also derives mileage and idle time
 * between consecutive visits and can move the object name into its own column; getReportByZone
 * reuses tracks through a cache the caller owns.
 */
using NORTALIN.Web;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web;
using NORTALIN.geoZones;

namespace NORTALIN.ReportStructure
{
    public class GeoZonesEntrancesReport
    {
        /// <summary>
        /// One visit of one object to one zone. probeg holds the period's distance, which is
        /// divided by 1000 for display.
        /// </summary>
        public class ZoneEntrance
        {
            public fmGeoZone zone;
            public NORTALIN.Base.FObject obj;
            public DateTime in_dt;
            public DateTime out_dt;
            public double probeg;
            /// <summary>
            /// Copied from the period. Unended entries show a blank exit time, and their click
            /// range ends at the report stop.
            /// </summary>
            public bool unEnded = false;

            /// <summary>
            /// Yields one entry per period, in the periods' order, all sharing the given object and
            /// zone; an empty period list gives an empty list.
            /// </summary>
            public static List<ZoneEntrance> toList(List<ReportsManager.PeriodsWithDist> periods, NORTALIN.Base.FObject obj, NORTALIN.geoZones.fmGeoZone zone)
            {
                List<ZoneEntrance> ret = new List<ZoneEntrance>();
                foreach (ReportsManager.PeriodsWithDist per in periods)
                {
                    ZoneEntrance n = new ZoneEntrance();
                    n.in_dt = per.begin;
                    n.obj = obj;
                    n.out_dt = per.end;
                    n.probeg = per.dist;
                    n.zone = zone;
                    n.unEnded = per.unEnded;
                    ret.Add(n);
                }
                return ret;
            }
        }
        /// <summary>
        /// Заходы в геозону за период. по объекту
        /// </summary>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="obj_uid"></param>
        /// <param name="sess"></param>
        /// <param name="min_location"></param>
        /// <returns></returns>
        public static Structure getReportByObject(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, NORTALIN.Base.fmSession sess, UInt32 min_location, Structure report, ObjectsManager OM, List<UInt64> checkzones)
        {
            //Ширина столбцов//  Объект    Геозона    Пробег до  Время входа      per/Время выхода     per/Пробег в геозоне per/ Маршрут     per/Н/в геозоне  per/Парковка
            List<int> widths = new List<int> { 250, 150, 170, 170, 110, 120, 250, 150 };
            // Failures are logged rather than thrown, keeping any rows already added.
            try
            {
                int totalWidth = 0;
                foreach (int w in widths) totalWidth += w;

				// The name_as_column server property turns on the layout with a separate object
				// column; "true" in any letter case or "1" enables it, and a missing or empty
				// value leaves it off.
				Boolean use_name_as_column = false;
				String uac_str = worker.SelectField("f_server_properties", "value", "key=name_as_column", "");

				if (!string.IsNullOrEmpty(uac_str))
				{
					if (uac_str.ToLower() == "true" || uac_str == "1")
						use_name_as_column = true;
				}

				// The name-as-column layout has nine columns, object first, instead of eight;
				// widths.Count then drives every colspan and the click data below.
				if (use_name_as_column)
					widths = new List<int> { 150, 150, 130, 130, 130, 130, 130, 250, 150 };

				// The report is marked for landscape layout.
				report.land_scape = true;

                // The header table is built only when the report is still empty, so repeated calls
                // for several objects share one table.
                if (report.items.Count == 0)
                { //// Добавление строки заголовка
                    Table table = new Table();
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;

                    CSSStyle tableHeader = new CSSStyle();
                    tableHeader.font_color = "#4c4c4c";
                    tableHeader.font_bold = true;

                    // Default eight-column header; it is replaced below when the object gets its
                    // own column.
                    TableRow row = new TableRow(new List<string> {
                        WebStatic.lang.translate("Geozone", sess.Lang),
                        WebStatic.lang.translate("MileageFromPrevZone",sess.Lang),
                        WebStatic.lang.translate("InTime", sess.Lang),
                        WebStatic.lang.translate("OutTime", sess.Lang),
                        WebStatic.lang.translate("DurationTime", sess.Lang),
                        WebStatic.lang.translate("MileageInGeozone", sess.Lang),
                        WebStatic.lang.translate("Route", sess.Lang),
                        WebStatic.lang.translate("Duration", sess.Lang) },
                        tableHeader);

                    // In name-as-column mode the header is rebuilt with Object as the first
                    // column.
                    if (use_name_as_column)
					{
                        widths = new List<int> { 150, 150, 130, 130, 130, 130, 130, 250, 150 };
                        foreach (int w in widths) totalWidth += w;
                        tableHeader.width = totalWidth;

                        row = new TableRow(new List<string> {
                        WebStatic.lang.translate("Object", sess.Lang),
                        WebStatic.lang.translate("Geozone", sess.Lang),
                        WebStatic.lang.translate("MileageFromPrevZone",sess.Lang),
                        WebStatic.lang.translate("InTime", sess.Lang),
                        WebStatic.lang.translate("OutTime", sess.Lang),
                        WebStatic.lang.translate("DurationTime", sess.Lang),
                        WebStatic.lang.translate("MileageInGeozone", sess.Lang),
                        WebStatic.lang.translate("Route", sess.Lang),
                        WebStatic.lang.translate("Duration", sess.Lang) },
                        tableHeader);
                    }

                    table.rows.Add(row);
                    report.items.Add(new itemClass(table));
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("GeoZonesReport", sess.Lang);
                }
                // An unknown object adds nothing to the report.
                NORTALIN.Base.FObject obj = OM.getObject(obj_uid);
                if (obj == null) return report;
                NORTALIN.Web.ApiTrack track = new Web.ApiTrack();
                NORTALIN.Sensors.Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                CSSStyle subHeader = new CSSStyle();
                // The span equals the current column count, 8 or 9.
                subHeader.colspan = widths.Count;
                subHeader.bg_color = "#D7E4F2";
                subHeader.font_size = "14";
                // In name-as-column mode every row already names the object, so no separate name
                // row is added.
                if (!use_name_as_column)
				{
                    report.items[0].table.rows.Add(new TableRow(new List<string> { obj.object_name }, subHeader));
                }
                subHeader.font_size = string.Empty;
                // Without a GPS sensor a pink no_GPS row is added. In name-as-column mode it
                // becomes a name cell plus a notice spanning the rest, 1 + 8 = 9 columns.
                if (gps_sensor == null)
                {
                    subHeader.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    TableRow s_row = new TableRow(new List<string> { WebStatic.lang.translate("no_GPS", sess.Lang) }, subHeader);
                    if (use_name_as_column)
					{
                        s_row = new TableRow(new List<string> { obj.object_name, WebStatic.lang.translate("no_GPS", sess.Lang) }, subHeader);
                        s_row.cells[0].style.colspan = 1;
                        s_row.cells[1].style.colspan = widths.Count- 1;
                    }
                    
                    report.items[0].table.rows.Add(s_row);
                    return report;
                }
                track = (Web.ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                // A missing track or coords gives a NoMove notice, built the same way as the
                // no_GPS one, and no zones are checked.
                if (track == null || track.coords == null)
                {
                    CSSStyle f_subHeader = new CSSStyle();
                    f_subHeader.colspan = widths.Count;
                    f_subHeader.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    TableRow fs_row = new TableRow(new List<string> { WebStatic.lang.translate("NoMove", sess.Lang) }, f_subHeader);
                    if (use_name_as_column)
					{
                        fs_row = new TableRow(new List<string> { obj.object_name, WebStatic.lang.translate("NoMove", sess.Lang) }, f_subHeader);
                        fs_row.cells[0].style.colspan = 1;
                        fs_row.cells[1].style.colspan = widths.Count - 1;
                    }
                    report.items[0].table.rows.Add(fs_row);
                    return report;
                }

                int count = 0;
                int sec_total = 0;
                double probeg_total = 0;
                double probeg_inGeo_total = 0;
                /*Genrate entrances*/
                List<ZoneEntrance> zes = new List<ZoneEntrance>();
                // Each requested zone is loaded by id, and one with geo_id 0 is skipped. Entries
                // from all zones are pooled into one list.
                for (int i = 0; i < checkzones.Count; i++)
				{
                    fmGeoZone zone = new fmGeoZone(worker, checkzones[i], true);
                    if(zone != null && zone.geo_id != 0)
					{
                        var periods = zone.getZoneEntrances(track);
                        List<ZoneEntrance> single_zes = ZoneEntrance.toList(periods, obj, zone);
                        zes.AddRange(single_zes);
					}
				}
                // Sorting pools all zones into one timeline, so the between-visit mileage and idle
                // time below always compare with the previous visit to any zone.
                zes = zes.OrderBy(x => x.in_dt).ToList();

                // DateTime.MinValue means there is no previous closed visit to measure from.
                var last_end_time = DateTime.MinValue;
                var last_zone_name = "";

                foreach (var ze in zes)
                {
                    int sec = (int)(ze.out_dt - ze.in_dt).TotalSeconds;
                    // Visits shorter than min_location seconds are skipped entirely: no row, no
                    // totals, and they do not become the previous visit. With min_location 60, a
                    // 45-second visit is dropped.
                    if (!(sec < (uint)min_location))
                    {
                        string route_name = "";
                        double prob_route = 0;
                        TimeSpan parking_time = new TimeSpan();
                        // Mileage from the previous visit is the sum of dst over track points
                        // between the previous exit and this entry. The first shown visit, or one
                        // after an unended visit, gets 0.
                        if(last_end_time != DateTime.MinValue)
						{
                            ApiTrack new_track = obj.reports_manager.filterTrackByPeriod(track, last_end_time, ze.in_dt, true);
                            foreach (var tr_item in new_track.coords)
                                prob_route += tr_item.dst;

                            // The route reads "previous zone - this zone", e.g. "A - B", and idle
                            // time is this entry minus the previous exit.
                            if (!string.IsNullOrEmpty(last_zone_name))
							{
                                route_name = String.Format("{0} - {1}", last_zone_name, ze.zone.geo_name);
                                parking_time = (ze.in_dt - last_end_time);
                            }
                                

						}
                        // Eight cells: zone, mileage from the previous visit, local entry, local
                        // exit (blank if unended), duration, in-zone km, route, and idle time
                        // (shown only when a route name exists).
                        TableRow row = new TableRow(new List<string> {
                            ze.zone.geo_name,
                            Math.Round(prob_route / 1000, 1).ToString(),
                            worker.GetCultureDateTime(ze.in_dt.AddHours(sess.Time_zone), sess.Lang),
                            ze.unEnded ? "" : worker.GetCultureDateTime(ze.out_dt.AddHours(sess.Time_zone), sess.Lang),
                            WebStatic.ToStringTime(sec, sess.Lang),
                            Math.Round(ze.probeg / 1000, 1).ToString(),
                            route_name,
                            string.IsNullOrEmpty(route_name) ? "" : WebStatic.ToStringTime(parking_time, sess.Lang, true)
                        }, new CSSStyle());
                        // The same cells with the entry's object name prepended, matching the
                        // nine-column header.
                        if(use_name_as_column)
						{
                            row = new TableRow(new List<string> {
                            ze.obj.object_name,
                            ze.zone.geo_name,
                            Math.Round(prob_route / 1000, 1).ToString(),
                            worker.GetCultureDateTime(ze.in_dt.AddHours(sess.Time_zone), sess.Lang),
                            ze.unEnded ? "" : worker.GetCultureDateTime(ze.out_dt.AddHours(sess.Time_zone), sess.Lang),
                            WebStatic.ToStringTime(sec, sess.Lang),
                            Math.Round(ze.probeg / 1000, 1).ToString(),
                            route_name,
                            string.IsNullOrEmpty(route_name) ? "" : WebStatic.ToStringTime(parking_time, sess.Lang, true)
                            }, new CSSStyle());
                        }
                        // Click data carries the zone id, object uid and unshifted interval (stop
                        // for unended visits); the last argument is the column count.
                        row.clickData = String.Format("'geo','{0}','{1}','{2}','{3}','{4}'", ze.zone.geo_id, obj_uid, ze.in_dt.ToString(WebStatic.datePatt), (ze.unEnded ? stop.ToString(WebStatic.datePatt) : ze.out_dt.ToString(WebStatic.datePatt)), widths.Count);
                        report.items[0].table.rows.Add(row);

                        count++;
                        probeg_total += ze.probeg;
                        sec_total += sec;
                        // probeg_inGeo_total adds the route mileage after each value is already
                        // rounded to 0.1 km, e.g. 1.24 and 2.36 add as 1.2 + 2.4 = 3.6, while the
                        // in-zone total is rounded once after summing.
                        probeg_inGeo_total += Math.Round(prob_route / 1000, 1);
                        // A closed visit becomes the reference for the next row. An unended one
                        // clears it, so the next row shows no route, no idle time and 0 mileage.
                        if(!ze.unEnded)
						{
                            last_end_time = ze.out_dt;
                            last_zone_name = ze.zone.geo_name;
						} else if(ze.unEnded)
						{
                            last_end_time = DateTime.MinValue;
                            last_zone_name = "";
                        }
                    }
                }
                // The totals row holds the visit count, summed route mileage, total duration and
                // in-zone km; the entry and exit cells stay blank.
                if(count > 0)
				{
                    CSSStyle sum_style = new CSSStyle();
                    sum_style.font_bold = true;
                    TableRow sum_row = new TableRow(new List<string> {
                        WebStatic.lang.translate("InTotal", sess.Lang) + ": " + count.ToString() ,
                        probeg_inGeo_total.ToString(),
                        "",
                        "",
                        WebStatic.ToStringTime(sec_total,sess.Lang),
                        Math.Round(probeg_total / 1000,1).ToString(),
                        "",
                        ""
                    }, sum_style);
                    // In name-as-column mode the totals shift one column right, leaving the object
                    // column blank.
                    if (use_name_as_column)
					{
                        sum_row = new TableRow(new List<string> {
                        WebStatic.lang.translate("InTotal", sess.Lang) + ": " + count.ToString() ,
                        "",
                        probeg_inGeo_total.ToString(),
                        "",
                        "",
                        WebStatic.ToStringTime(sec_total,sess.Lang),
                        Math.Round(probeg_total / 1000,1).ToString(),
                        "",
                        ""
                    }, sum_style);
                    }

                    report.items[0].table.rows.Add(sum_row);
                }
				else
				{
                    // When no visit passes the min_location filter, a pink NoVisited row is added,
                    // split into name and notice in name-as-column mode.
                    CSSStyle fz_subHeader = new CSSStyle();
                    fz_subHeader.colspan = widths.Count;
                    fz_subHeader.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    TableRow fz_row = new TableRow(new List<string> { WebStatic.lang.translate("NoVisited", sess.Lang) }, fz_subHeader);
                    if (use_name_as_column)
					{
                        fz_row = new TableRow(new List<string> { obj.object_name, WebStatic.lang.translate("NoVisited", sess.Lang) }, fz_subHeader);
                        fz_row.cells[0].style.colspan = 1;
                        fz_row.cells[1].style.colspan = widths.Count - 1;
                    }
                    report.items[0].table.rows.Add(fz_row);
                }


            }
            catch (Exception ex)
            {
                // The error text carries the object uid; the report is returned as built so far.
                worker.AddError("GeoZonesEntrancesReport by object. obj_uid=" + obj_uid.ToString(), ex);
            }
            // items is empty only if the exception came before the header table was created.
            if (report.items.Count > 0)
            {
                report.items[0].table.setWidthToCells(widths);
            }
            return report;
        }
        /// <summary>
        /// Заходы в геозону за период по геозоне
        /// </summary>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="zone_uid"></param>
        /// <param name="sess"></param>
        /// <param name="min_location"></param>
        /// <returns></returns>
        public static Structure getReportByZone(FMWork worker, DateTime start, DateTime stop, UInt64 zone_uid, NORTALIN.Base.fmSession sess, UInt32 min_location, Structure report, ObjectsManager OM, List<UInt64> checkobjects, ref Hashtable track_cache, bool show_unvisited, bool not_show_visited = false)
        {
            //Ширина столбцов//  Объект    Время входа      per/Время выхода     per/Нахождение в геозоне per/ Пройденный путь 
            List<int> widths = new List<int> { 300, 170, 170, 110, 120 };
            // Failures are logged rather than thrown, keeping earlier rows.
            try
            {
                int totalWidth = 0;
                foreach (int w in widths) totalWidth += w;

                // Header table is shared across calls, so several zones can be listed one after
                // another in one table.
                if (report.items.Count == 0)
                { //// Добавление строки заголовка
                    Table table = new Table();
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;

                    CSSStyle tableHeader = new CSSStyle();
                    tableHeader.font_color = "#4c4c4c";
                    tableHeader.font_bold = true;
                    tableHeader.width = totalWidth;

                    TableRow row = new TableRow(new List<string> {
                        WebStatic.lang.translate("Object", sess.Lang),
                        WebStatic.lang.translate("InTime", sess.Lang),
                        WebStatic.lang.translate("OutTime", sess.Lang),
                        WebStatic.lang.translate("DurationTime", sess.Lang),
                        WebStatic.lang.translate("Mileage", sess.Lang) },
                        tableHeader);
                    table.rows.Add(row);
                    report.items.Add(new itemClass(table));
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("GeoZonesReport", sess.Lang);
                }
                // The zone is loaded by id; geo_id 0 is treated as not found and leaves the report
                // unchanged.
                fmGeoZone zone = new fmGeoZone(worker, zone_uid, true);
                if (zone == null || zone.geo_id == 0) return report;
                // Zone name row style, added lazily before the first shown visit; its font size is
                // cleared after that first use.
                CSSStyle subHeader = new CSSStyle();
                subHeader.colspan = 5;
                subHeader.bg_color = "#D7E4F2";
                subHeader.font_size = "14";

                int count = 0;
                int sec_total = 0;
                double probeg = 0;

                /*Genrate entrances*/
                List<ZoneEntrance> zes = new List<ZoneEntrance>();
                // Objects that are unknown or have no GPS sensor are skipped silently, with no
                // notice row.
                for (int i = 0; i < checkobjects.Count; i++)
                {
                    NORTALIN.Base.FObject obj = OM.getObject(checkobjects[i]);
                    if (obj == null) continue;
                    NORTALIN.Sensors.Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                    if (gps_sensor == null) continue;
                    NORTALIN.Web.ApiTrack track = null;
                    // track_cache belongs to the caller and is keyed only by object uid, so the
                    // cached track is valid only across calls with the same start and stop. A
                    // fetched track is stored even when null.
                    if (track_cache.ContainsKey(checkobjects[i])) track = (Web.ApiTrack)track_cache[checkobjects[i]];
                    else
                    {
                        track = (Web.ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                        track_cache[checkobjects[i]] = track;
                    }
                    var periods = zone.getZoneEntrances(track);
                    List<ZoneEntrance> single_zes = ZoneEntrance.toList(periods, obj, zone);
                    zes.AddRange(single_zes);
                }
                // Sorting interleaves all objects' visits by entry time.
                zes = zes.OrderBy(x => x.in_dt).ToList();


                bool geo_header_added = false;
                foreach (var ze in zes)
                {
                    int sec = (int)(ze.out_dt - ze.in_dt).TotalSeconds;
                    // Visits shorter than min_location seconds are neither shown nor counted.
                    if (!(sec < (uint)min_location))
                    {
                        // With not_show_visited, the first qualifying visit ends the call, so a
                        // visited zone adds no rows at all. Together with show_unvisited this
                        // lists only the zones nobody entered.
                        if (not_show_visited) return report;
                        if (!geo_header_added)
                        {
                            report.items[0].table.rows.Add(new TableRow(new List<string> { zone.geo_name }, subHeader));
                            subHeader.font_size = string.Empty;
                            geo_header_added = true;
                        }
                        TableRow row = new TableRow(new List<string> {
                            ze.obj.object_name,
                            worker.GetCultureDateTime(ze.in_dt.AddHours(sess.Time_zone), sess.Lang),
                            ze.unEnded ? "" : worker.GetCultureDateTime(ze.out_dt.AddHours(sess.Time_zone), sess.Lang),
                            WebStatic.ToStringTime(sec, sess.Lang),
                            Math.Round(ze.probeg / 1000, 1).ToString()
                        }, new CSSStyle());
                        // Here the object in the click data is taken from each entry, since rows
                        // come from different objects.
                        row.clickData = String.Format("'geo','{0}','{1}','{2}','{3}','{4}'", ze.zone.geo_id, ze.obj.oid, ze.in_dt.ToString(WebStatic.datePatt), (ze.unEnded ? stop.ToString(WebStatic.datePatt) : ze.out_dt.ToString(WebStatic.datePatt)), 5);
                        report.items[0].table.rows.Add(row);

                        count++;
                        probeg += ze.probeg;
                        sec_total += sec;
                    }
                }

                // Totals: visit count, total duration and total distance rounded once to 0.1 km.
                if (count > 0)
                {
                    CSSStyle sum_style = new CSSStyle();
                    sum_style.font_bold = true;
                    TableRow sum_row = new TableRow(new List<string> {
                        WebStatic.lang.translate("InTotal", sess.Lang) + ": " + count.ToString() ,
                        "",
                        "",
                        WebStatic.ToStringTime(sec_total,sess.Lang),
                        Math.Round(probeg / 1000,1).ToString()
                    }, sum_style);

                    report.items[0].table.rows.Add(sum_row);
                }
                else if (show_unvisited)
                {
                    // With show_unvisited, a zone with no qualifying visit still gets its name row
                    // and a pink NoVisited row; otherwise it adds nothing.
                    report.items[0].table.rows.Add(new TableRow(new List<string> { zone.geo_name }, subHeader));
                    subHeader.font_size = string.Empty;
                    geo_header_added = true;
                    CSSStyle fs_subHeader = new CSSStyle();
                    fs_subHeader.colspan = 5;
                    fs_subHeader.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoVisited", sess.Lang) }, fs_subHeader));
                }
            }
            catch (Exception ex)
            {
                // The error text carries the zone uid.
                worker.AddError("GeoZonesEntrancesReport by zone. zone_uid=" + zone_uid.ToString(), ex);
            }
            if (report.items.Count > 0)
            {
                // Applies the five column widths to every row of the shared table.
                report.items[0].table.setWidthToCells(widths);
            }
            return report;
        }
    }
}
