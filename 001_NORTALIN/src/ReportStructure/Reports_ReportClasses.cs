/*
 * Builds two per-object report tables in a shared Structure, one for fuel consumption by norms and
 * one for PlatonReport visits to federal-route zones. Each getReport adds a header row and report
 * title only when report.items is still empty, then appends one object's rows to report.items[0],
 * so calling it once per object with the same Structure gives one table with a block per object.
 * Data comes from the object's reports_manager and sensors. Errors are passed to worker.AddError,
 * and the column widths are applied at the end even after a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using NORTALIN.geoZones;
using NORTALIN.Web;
using NORTALIN.Base;
using NORTALIN.Reference;
using IxmeTec;
using NORTALIN.Sensors;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.CoordinateSystems;
using System.Drawing;
using ProjNet.CoordinateSystems.Transformations;
using Newtonsoft.Json;
using System.Globalization;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Norm-based fuel table for one object: mileage and fuel for movement, idle engine time at
    /// stops, engine hours and their norm consumption, with optional per-day rows.
    /// </summary>
    public class NormalFuelReport
    {
        /// <summary>
        /// Adds a name row for the object, or a warning row and stops early when there is no GPS
        /// sensor or no movement and no ignition. It then reads norm settings from
        /// ObjectProperties, adds one row per day if group_by_day is set, and adds a bold total
        /// row.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, fmSession sess, bool group_by_day, Structure report,ObjectsManager OM)
        {
            // These are the defaults that stay in use when the matching ObjectProperties value is
            // missing or does not parse: cost from objSummerFuelCost, add from
            // winterFuelConsumptionIncrease, sweeter from beginWinterPeriod, orgsweet from
            // endWinterPeriod.
            double cost = 0.0;
            int add = 10;
            int sweeter = 11;
            int orgsweet = 5;
            double motoHoursFuel = 0.0;
            double allMotoHoursFuel = 0.0;
            // One width per column, eight in all. size.Count also sets the colspan of full-width
            // rows and is the last argument of clickData.
            List<int> size = new List<int>() { 110, 100, 100, 100, 120, 120, 120, 100 };
            try
            {
                // The sum of the widths is used as the header style width.
                int width = 0;
                foreach (var item in size)
                    width += item;

                // The header is built only on the first call. Later calls rely on report.items[0]
                // already holding this table.
                if (report.items.Count == 0)
                {
                    Table tt = new Table();
                    tt.style.font_color = "#4c4c4c";
                    tt.header = 1;
                    CSSStyle hd = new CSSStyle();
                    hd.font_color = "#4c4c4c";
                    hd.font_bold = true;
                    hd.width = width;
                    TableRow row = new TableRow(new List<string>() { WebStatic.lang.translate("Date", sess.Lang), 
                                          WebStatic.lang.translate("Mileage", sess.Lang), 
                                          WebStatic.lang.translate("ConsumptionToMovement_l", sess.Lang),
                                          WebStatic.lang.translate("WorkAtParking", sess.Lang),
                                          WebStatic.lang.translate("ConsumptionAtParking_l", sess.Lang),
                                          WebStatic.lang.translate("MotoHours", sess.Lang), 
                                          WebStatic.lang.translate("AllNormalMotohoursFuel", sess.Lang), 
                                          WebStatic.lang.translate("TotalConsumption_l", sess.Lang), }, hd);
                    tt.rows.Add(row);
                    report.items.Add(new itemClass(tt));
                    // The period bounds are shifted by sess.Time_zone hours for display, and the
                    // GMT suffix names that offset.
                    report.rep_data =
                                               WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
                                               WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("NormaFuelReport", sess.Lang);
                }
                RepProbeg PBG = new RepProbeg();
                int group = 0;
                // group stays 0 when group_by_day is false, so repprobeg returns only the total
                // for the period.
                if (group_by_day) group = (int)RepProbeg.GroupType.Day;
                var obj = OM.getObject(obj_uid);
                if (obj == null) return report;
                Fsensor gpsSens = obj.reports_manager.getSensor4Report("gps");
                CSSStyle objectn = new CSSStyle();
                objectn.colspan = size.Count;
                objectn.bg_color = "#D7E4F2";
                objectn.font_size = "14";
                // The object name row spans every column. The style object is then reused for
                // warning rows, with the larger font size cleared first.
                report.items[0].table.rows.Add(new TableRow(new List<string>() { obj.object_name }, objectn));
                objectn.font_size = string.Empty;
                // Without a GPS sensor no data is queried, and the object gets only a pink warning
                // row.
                if (gpsSens == null)
                {
                    objectn.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("no_GPS", sess.Lang) }, objectn));
                    return report;
                }
                // A fixed "." decimal separator lets values such as "12.5" parse the same way in
                // any culture. Each try below leaves its default in place if parsing fails.
                NumberFormatInfo provider = new NumberFormatInfo();
                provider.NumberDecimalSeparator = ".";
                try
                {
                    cost = Convert.ToDouble(obj.ObjectProperties["objSummerFuelCost"], provider);
                }
                catch
                {
                    
                }
                try
                {
                    add = Convert.ToInt32(obj.ObjectProperties["winterFuelConsumptionIncrease"], provider);
                }
                catch
                {
                    
                }
                try
                {
                    sweeter = Convert.ToInt32(obj.ObjectProperties["beginWinterPeriod"], provider);
                }
                catch
                {
                    
                }
                try
                {
                    orgsweet = Convert.ToInt32(obj.ObjectProperties["endWinterPeriod"], provider);
                }
                catch
                {
                    
                }
                try
                {
                    motoHoursFuel = Convert.ToDouble(obj.ObjectProperties["objMotoHoursFuel"], provider);
                }
                catch {     }
                try
                {
                    allMotoHoursFuel = Convert.ToDouble(obj.ObjectProperties["objAllMotoHoursFuel"], provider);
                }
                catch { }
                Fsensor motohoursSens = obj.reports_manager.getSensor4Report("motohours");
                ApiRepDI motohours_data =  null;
                if(motohoursSens != null){
                    // Engine-hour periods are loaded only if the object has a motohours sensor.
                    // Otherwise motohours_data stays null and the engine columns stay empty.
                    motohours_data = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString()); 
                }
                PBG = ((RepProbeg)obj.reports_manager.getReportData(start, stop, "repprobeg", "repprobeg=" + ((int)group).ToString() + ";dtz=" + sess.Time_zone.ToString()));

                // Zero mileage and no ignition periods both mean there is nothing to report, so a
                // pink NoMove row ends this object.
                if (PBG.Total.probeg == 0 && (motohours_data == null || motohours_data.Igns.Count == 0))
                {
                    objectn.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(
                        new TableRow(new List<string>() { WebStatic.lang.translate("NoMove", sess.Lang) }, objectn));
                    return report;
                }
                // min_stop_time is in minutes and is converted to seconds, so "5" gives 300. If
                // the property is missing or invalid, 180 seconds is used.
                int minStopTimeParking = 180;
                try
                {
                    minStopTimeParking = Convert.ToInt32(obj.ObjectProperties["min_stop_time"])*60;
                }
                catch { }
                // Stops at least minStopTimeParking long are what getIdleMoveTimes uses to split
                // engine time into idle time and time in motion.
                ApiStops stops_data = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + minStopTimeParking.ToString());

                if (group_by_day)
                {
                    // Each PBG.data item is one day group, with UTC bounds dt_from and dt_end.
                    foreach (var item in PBG.data)
                    {
                        double idle_consumption = 0;
                        String def_id = "";
                        String idle_moveTimeParking = "";
                        String all_idle_consumption = "";
                        double normalMotohoursConsumption = 0.0;
                        if (motohoursSens != null)
                        {
                            // duration is the engine time inside the day. The idle part at stops
                            // is priced with motoHoursFuel, and the full duration with
                            // allMotoHoursFuel, for the local month and the winter settings.
                            var duration = obj.reports_manager.getMotohours(item.dt_from, item.dt_end, motohours_data);
                            def_id = WebStatic.ToStringTime(Convert.ToInt64((long)duration.TotalSeconds), WebStatic.lang, sess.Lang);
                            List<ReportsManager.IdleMoveTimes> timesIdleAndMove = obj.reports_manager.getIdleMoveTimes(item.dt_from, item.dt_end, motohours_data, stops_data);
                            var idleDuration = obj.reports_manager.getIdleMoveDuration(timesIdleAndMove, true);
                            idle_moveTimeParking = WebStatic.ToStringTime(Convert.ToInt64(idleDuration.TotalSeconds), WebStatic.lang, sess.Lang);
                            idle_consumption = obj.reports_manager.idleConsumptionByNorma(idleDuration.TotalHours, motoHoursFuel);
                            all_idle_consumption = Math.Round(idle_consumption, 1).ToString();
                            normalMotohoursConsumption = obj.reports_manager.motohoursConsumptionByNorma(duration, item.dt_from.AddHours(sess.Time_zone).Month, allMotoHoursFuel, add, sweeter, orgsweet);
                        }
                        // Movement fuel comes from mileage in metres, the local month (so the
                        // winter period applies by local date), cost, and the winter settings.
                        double route_consumption = obj.reports_manager.moveConsumptionByNorma(item.probeg, item.dt_from.AddHours(sess.Time_zone).Month, cost, add, sweeter, orgsweet);
                        // Mileage is shown in km to one decimal, so 12345 m shows as 12.3. The
                        // last column adds only idle and route fuel; the engine-hour norm column
                        // is not part of it.
                        TableRow rw = new TableRow(new List<string>() { worker.GetCultureDateTimeShort(item.dt_from.AddHours(sess.Time_zone), sess.Lang),
                                              Math.Round(item.probeg / 1000.0, 1).ToString(), 
                                              Math.Round(route_consumption, 1).ToString(), 
                                              idle_moveTimeParking, 
                                              all_idle_consumption, 
                                              def_id, 
                                              Math.Round(normalMotohoursConsumption, 1).ToString(), 
                                              Math.Round(idle_consumption + route_consumption, 1).ToString() }, new CSSStyle());
                        // Clicking the row opens the track for that day's UTC bounds.
                        rw.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, item.dt_from.ToString(WebStatic.datePatt), item.dt_end.ToString(WebStatic.datePatt), size.Count);
                        report.items[0].table.rows.Add(rw);
                    }
                }

                bool showSum = true;
                // With grouping on and a period inside one local day, the single day row already
                // equals the total, so no total row is added.
                if ((start.AddHours(sess.Time_zone).Date == stop.AddHours(sess.Time_zone).Date) && group_by_day) showSum = false;
                if ((PBG.Total != null) && showSum)
                {
                    RepProbegData item = PBG.Total;
                    double idle_cons_total = 0;
                    String def_id_total = "";
                    String idle_moveParking = "";
                    String all_idle_cons_total = "";
                    double normalMotohoursConsumption = 0.0;
                    if (motohoursSens != null)
                    {
                        // The total repeats the per-day calculations over PBG.Total's whole period
                        // and takes the month from its start date.
                        var duration = obj.reports_manager.getMotohours(item.dt_from, item.dt_end, motohours_data);
                        def_id_total = WebStatic.ToStringTime(Convert.ToInt64((long)duration.TotalSeconds), WebStatic.lang, sess.Lang);
                        List<ReportsManager.IdleMoveTimes> timesIdleAndMove = obj.reports_manager.getIdleMoveTimes(item.dt_from, item.dt_end, motohours_data, stops_data);
                        var idleDuration = obj.reports_manager.getIdleMoveDuration(timesIdleAndMove, true);
                        idle_moveParking = WebStatic.ToStringTime(Convert.ToInt64(idleDuration.TotalSeconds), WebStatic.lang, sess.Lang);
                        idle_cons_total = obj.reports_manager.idleConsumptionByNorma(idleDuration.TotalHours, motoHoursFuel);
                        all_idle_cons_total = Math.Round(idle_cons_total, 1).ToString();
                        normalMotohoursConsumption = obj.reports_manager.motohoursConsumptionByNorma(duration, item.dt_from.AddHours(sess.Time_zone).Month, 
                            allMotoHoursFuel, add, sweeter, orgsweet);
                    }
                    double route_cons_total = obj.reports_manager.moveConsumptionByNorma(item.probeg, item.dt_from.AddHours(sess.Time_zone).Month, cost, add, sweeter, orgsweet);
                    CSSStyle bld = new CSSStyle();
                    bld.font_bold = true;
                    TableRow rw_total;
                    rw_total = new TableRow(new List<string>() {
                                      WebStatic.lang.translate("InTotal", sess.Lang),
                                              Math.Round(item.probeg / 1000.0, 1).ToString(),  
                                              Math.Round(route_cons_total, 1).ToString(),
                                              idle_moveParking,
                                              all_idle_cons_total,
                                              def_id_total,
                                              Math.Round(normalMotohoursConsumption, 1).ToString(), 
                                              Math.Round(idle_cons_total + route_cons_total, 1).ToString() }, bld);
                    // Only an ungrouped report links the total row to the track, since that row is
                    // then the only data row.
                    if (!group_by_day)
                    {
                        rw_total.clickData = String.Format("'track','{0}','{1}','{2}','{3}'", obj_uid, item.dt_from.ToString(WebStatic.datePatt), item.dt_end.ToString(WebStatic.datePatt), size.Count);
                    }
                    report.items[0].table.rows.Add(rw_total);
                }
            }
            catch (Exception ex) { worker.AddError("getNormalFuelReport. obj_uid=" + obj_uid, ex); }
            // Widths are applied whenever a table exists, including after an exception logged
            // above.
            if(report.items.Count > 0){
                report.items[0].table.setWidthToCells(size);
            }
            return report; }
    }
    /// <summary>
    /// Lists the object's entries into federal-route zones, the mileage between them, the time
    /// spent in each zone, and the charge at a per-kilometre rate.
    /// </summary>
    public class PlatonReport
    {
        /// <summary>
        /// radius is passed to the zone-entrance search and cost_km is the price per kilometre.
        /// Rows are appended to the shared table in the same way as in NormalFuelReport.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, fmSession sess, Structure report, ObjectsManager OM, uint radius, double cost_km)
        {
            // Table columns sizes.
            List<int> size = new List<int>() { 150, 150, 150, 150, 120, 100, 100 };

            try
            {
                int width = 0;
                foreach (var item in size)
                    width += item;
                // Header and title are created only for the first object. Later objects append to
                // report.items[0].
                if (report.items.Count == 0)
                {
                    Table tt = new Table();
                    tt.style.font_color = "#4c4c4c";
                    tt.header = 1;
                    CSSStyle hd = new CSSStyle();
                    hd.font_color = "#4c4c4c";
                    hd.font_bold = true;
                    hd.width = width;
                    TableRow row = new TableRow(new List<string>() { WebStatic.lang.translate("FederalRoute", sess.Lang), 
                                        WebStatic.lang.translate("MileageFromPrevRoute", sess.Lang), 
                                        WebStatic.lang.translate("InTime", sess.Lang), 
                                        WebStatic.lang.translate("OutTime", sess.Lang), 
                                        WebStatic.lang.translate("DurationTime", sess.Lang), 
                                        WebStatic.lang.translate("Mileage", sess.Lang),
                                        WebStatic.lang.translate("PlatonCost", sess.Lang)}, hd);
                    tt.rows.Add(row);
                    report.items.Add(new itemClass(tt));                    
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " +
                                                             worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
                                                             WebStatic.lang.translate("PeriodTo", sess.Lang) + " " +
                                                             worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + 
                                                             Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("PlatonReport", sess.Lang);
                }

                var obj = OM.getObject(obj_uid);
                if (obj == null) return report;
                // This empty track is replaced by the loaded one below. It only serves the early
                // GPS check path.
                ApiTrack track = new ApiTrack();
                Fsensor gpsSens = obj.reports_manager.getSensor4Report("gps");
                CSSStyle objectn = new CSSStyle();
                objectn.colspan = size.Count;
                objectn.bg_color = "#D7E4F2";
                objectn.font_size = "14";
                report.items[0].table.rows.Add(new TableRow(new List<string>() { obj.object_name }, objectn));
                objectn.font_size = string.Empty;
                if (gpsSens == null)
                {
                    objectn.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("no_GPS", sess.Lang) }, objectn));
                    return report;
                }
                track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                // Without a track, a pink NoMove row spanning five columns ends this object. An
                // empty coords list passes this check and leads to the NoVisited row later.
                if (track == null || track.coords == null)
                {
                    CSSStyle nodat = new CSSStyle();
                    nodat.colspan = 5;
                    nodat.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(
                        new TableRow(new List<string>() { WebStatic.lang.translate("NoMove", sess.Lang) }, nodat));
                    return report;
                }

                int numVizits = 0;
                int totalTime = 0;
                double totalSum = 0;
                double xMin, yMin, xMax, yMax;
                xMin = yMin = xMax = yMax = 0;
                // The track's bounding rectangle limits the zones loaded from storage to those it
                // can reach.
                track.getRectangle(out xMin, out xMax, out yMin, out yMax);

                var zones2Visit = fmPlatonZone.getByRectangle(worker, xMin, yMin, xMax, yMax);
                // Entrances are found against the loaded zones within radius, then passed through
                // filterByMinDist with 1100.
                var list = fmPlatonZone.getZoneEntrances(track, zones2Visit, radius);
                list = ReportsManager.PeriodsWithDistPlaton.filterByMinDist(list, 1100);
                // Sorting by begin keeps prevdate moving forward, so each gap is measured from the
                // previous exit to the next entry.
                list = list.OrderBy(x => x.begin).ToList();
                // MinValue marks that there is no finished previous visit. The
                // mileage-from-previous column then shows 0.
                var prevdate = DateTime.MinValue;

                foreach (ReportsManager.PeriodsWithDistPlaton curr in list)
                {
                    double dist = 0;
                    // Mileage between zones is the sum of the dst values of track points from the
                    // previous exit to this entry. Nothing is summed when the two times are equal.
                    if (prevdate != DateTime.MinValue && prevdate != curr.begin)
                    {
                        ApiTrack fank = obj.reports_manager.filterTrackByPeriod(track, prevdate, curr.begin, true);
                        //Calculate mileage from points in between.
                        for (int i = 0; i < fank.coords.Count; i++)
                            dist += fank.coords[i].dst;
                    }

                    // Duration is whole seconds from entry to exit. For an unfinished visit the
                    // exit time cell is blank, but curr.end is still used here.
                    int duration = (int)(curr.end - curr.begin).TotalSeconds;
                    // Cost is km times cost_km to two decimals: 25000 m at cost_km 2.5 gives 25 km
                    // and 62.5.
                    TableRow rt = new TableRow(new List<string>(){
                          curr.routeName, Math.Round(dist / 1000, 1).ToString(),
                          worker.GetCultureDateTime(curr.begin.AddHours(sess.Time_zone), sess.Lang), 
                          curr.unEnded ? "" : worker.GetCultureDateTime(curr.end.AddHours(sess.Time_zone), sess.Lang), 
                          WebStatic.ToStringTime(duration, sess.Lang),
                          Math.Round(curr.dist / 1000, 1).ToString(), 
                          Math.Round(curr.dist / 1000 * cost_km, 2).ToString()
                      }, new CSSStyle());
                    // Clicking the row opens the track for this visit's UTC interval.
                    rt.clickData = String.Format("'track','{0}','{1}','{2}','{3}'",
                        obj_uid, curr.begin.ToString(WebStatic.datePatt), curr.end.ToString(WebStatic.datePatt), size.Count);

                    report.items[0].table.rows.Add(rt);
                    numVizits++;
                    // The totals add only distance driven inside zones. The gaps between zones
                    // count neither toward totalSum nor toward the charge.
                    totalSum += curr.dist;
                    totalTime += duration;

                    // If vehicle didn't leave a zone - skip to next one;
                    if (curr.unEnded)
                        prevdate = DateTime.MinValue;
                    else
                        prevdate = curr.end;

                }
                // If at least one visit was found, a total row is added. Otherwise a pink
                // NoVisited row spans the whole table.
                if (numVizits > 0)
                {
                    CSSStyle bld = new CSSStyle();
                    bld.font_bold = true;
                    TableRow rt_total;
                    // The label carries the visit count, and the three columns that have no
                    // meaningful total are left blank.
                    rt_total = new TableRow(new List<string>() { 
                                      WebStatic.lang.translate("InTotal", sess.Lang) + ": " + numVizits.ToString(), 
                                      "", "", "",
                                      WebStatic.ToStringTime(totalTime, sess.Lang), Math.Round(totalSum / 1000, 1).ToString(), 
                                      Math.Round(totalSum / 1000 * cost_km, 2).ToString()}, bld);
                                      
                    report.items[0].table.rows.Add(rt_total);
                }
                else
                {
                    CSSStyle nodat = new CSSStyle();
                    nodat.colspan = size.Count;
                    nodat.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    report.items[0].table.rows.Add(
                        new TableRow(new List<string>() { WebStatic.lang.translate("NoVisited", sess.Lang) }, nodat));
                }
            }
            catch (Exception ex) { worker.AddError("PlatonReport. obj_uid=" + obj_uid, ex); }
            // Widths are set on the shared table after every call, even if an exception was
            // logged.
            if(report.items.Count > 0){
                report.items[0].table.setWidthToCells(size);
            }
            return report;
        }

    }//end of class
}
