/*
 * Builds a per-day special machinery report for one tracked object and renders it as a table.
 * GetReportData splits the requested range into UTC day periods for the session time zone and
 * fetches the object's stops, track, engine-hours, additional-equipment and fuel data once for the
 * whole range. It then trims each of them to every day and fills one SpecialMachineryData per day,
 * adding a total entry when SpecialMachineryData.getTotal returns one. getReport looks up the
 * object, calls GetReportData, and lays the entries out under a title row, three rows with the
 * object's norms and a thirteen-column header. Exceptions inside getReport are logged through the
 * worker, and the partly filled report is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.Sensors;

namespace NORTALIN.ReportStructure
{
    public class SpecialMachineryReport
    {
        /// <summary>
        /// Returns one entry per day period plus an optional total. The list is empty when obj is
        /// null or the range yields no periods. Range-wide data is fetched before the loop, so each
        /// day only trims it with getEditedPeriods or filterTrackByPeriod.
        /// </summary>
        public static List<SpecialMachineryData> GetReportData(DateTime start, DateTime stop, FObject obj, fmSession sess)
        {
            List<SpecialMachineryData> data = new List<SpecialMachineryData>();

            if (obj == null) return data;

            List<ReportsManager.Periods> periods = obj.reports_manager.getUTCPeriodsByDays(start, stop, sess.Time_zone);

            if (periods.Count == 0) return data;

            double motohours_cons = 0, additional_equip_cons = 0, worktime_norm = 0;

            // Minimum stop length in seconds, passed to the stops report. The property is in
            // minutes, so "10" becomes 600. A missing key, non-numeric text or an Int32 overflow
            // from the checked multiply all fall back to 300 seconds.
            int min_stp_time = 300;
            try
            {
                min_stp_time = checked(Convert.ToInt32(obj.ObjectProperties["min_stop_time"]) * 60);
            }
            catch 
            {
                min_stp_time = 300;
            }

            // Each of the three norms stays 0 when its property is missing or cannot be parsed.
            // They are passed unchanged into every day's SpecialMachineryData.
            try
            {
                motohours_cons = WebStatic.StrToDbl(obj.ObjectProperties["objMotoHoursFuel"]);
            }
            catch
            {
            }

            try
            {
                additional_equip_cons = WebStatic.StrToDbl(obj.ObjectProperties["objAdditEquipFuel"]);
            }
            catch
            {
            }

            try
            {
                worktime_norm = WebStatic.StrToDbl(obj.ObjectProperties["objDayWorkNorma"]);
            }
            catch
            {
            }

            // Stops are built with the minimum stop length above, and motions and stops_only are
            // both derived from this result. Changing min_stop_time therefore shifts moving time
            // and idle-at-stop time as well.
            ApiStops stops = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + min_stp_time.ToString());

            ApiTrack track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");

            ApiRepDI motions = obj.reports_manager.getMovesPeriods(start, stop, stops);

            ApiRepDI stops_only = obj.reports_manager.getPeriodsFromStops(start, stop, stops);

            Fsensor motoSensor = obj.reports_manager.getSensor4Report("motohours");

            ApiRepDI igns = new ApiRepDI();

            // Without a motohours sensor igns stays empty. Every day then gets zero engine hours
            // and no stop/ignition overlaps.
            if (motoSensor != null)
            {
                igns = obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz="+sess.Time_zone.ToString()) as ApiRepDI;

                if (igns == null) igns = new ApiRepDI();
            }

            ApiRepDI extra = new ApiRepDI();

            Fsensor addEquipSensor = obj.reports_manager.getSensor4Report("addequip");

            if (addEquipSensor != null)
            {
                // The additional equipment's working periods use the same "motohours" report type,
                // computed on the addequip sensor. They become workMotohours and the fuel windows
                // used in the sensor-based idle split.
                extra = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), addEquipSensor);

                if (extra == null) extra = new ApiRepDI();

            }

            Fsensor sFuel = obj.reports_manager.getSensor4Report("fuel");

            ApiParamValues graph_fuel = null;

            List<ReportsManager.RefulDrain> oretde = new List<ReportsManager.RefulDrain>();

            bool equateFuelLevels = false;
            bool useDUT4Consumption = false;

            // Both fuel flags stay false when their property is empty or not a valid boolean.
            if (sFuel != null)
            {
                string equateFuelLevels_str = sFuel.getSensorsProperty("equateFuelLevels");

                try
                {
                    if (!String.IsNullOrEmpty(equateFuelLevels_str))
                        equateFuelLevels = Convert.ToBoolean(equateFuelLevels_str);
                }
                catch
                {
                }

                try
                {
                    useDUT4Consumption = Convert.ToBoolean(sFuel.SensorProperties["useDUT4stopsConsumption"]);
                }
                catch
                {
                }
               

                // This sensor kind gets the "graphrt_distr" graph and always uses the sensor-based
                // idle fuel split. No drains or refuelings are collected for it, so oretde stays
                // empty.
                if (sFuel.isFuelDRT())
                {
                    graph_fuel = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graphrt_distr", "graphrt_distr", sFuel);
                    useDUT4Consumption = true;
                }
                else
                {
                    // Drains and refuelings are merged into one list ordered by start time and
                    // then filtered together. The combined oretde is what every getFuelConsumption
                    // call below receives.
                    graph_fuel = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), sFuel);

                    List<ReportsManager.RefulDrain> drs = obj.reports_manager.getDrains(sFuel, graph_fuel, igns, track, stops, extra);

                    List<ReportsManager.RefulDrain> reglets = obj.reports_manager.getRefuelings(sFuel, graph_fuel, track, stops);

                    oretde.AddRange(drs);
                    oretde.AddRange(reglets);
                    
                    oretde = oretde.OrderBy(x => x.start_dt).ToList();

                    obj.reports_manager.filterDrainsAndRefuelings(ref oretde, ref drs, ref reglets);
                }

            }

            // Fuel level at the end of the previous day, -1 until a day produces a FuelConsumption
            // result. With equateFuelLevels it becomes the next day's starting level, so days must
            // be processed in order.
            double prev_summ_litres = -1;

            foreach (ReportsManager.Periods p in periods)
            {
                SpecialMachineryData d = new SpecialMachineryData(motohours_cons, additional_equip_cons, worktime_norm);

                d.period = p;

                // Engine-on intervals trimmed to this day. Their durations sum to allMotohours,
                // and their bounds are kept for the overlap with stops.
                ApiRepDI igns_list = obj.reports_manager.getEditedPeriods(p.begin, p.end, igns);

                List<ReportsManager.Periods> igns_periods = new List<ReportsManager.Periods>();

                foreach (RepDIon ign in igns_list.Igns)
                {
                    d.allMotohours = d.allMotohours.Add(TimeSpan.FromSeconds(ign.ign_duration));

                    igns_periods.Add(new ReportsManager.Periods() { begin = ign.dt, end = ign.endDT });
                }

                // Additional-equipment intervals for the day. They sum to workMotohours and, in
                // the sensor-based mode, mark the windows whose fuel counts as work fuel.
                ApiRepDI extra_list = obj.reports_manager.getEditedPeriods(p.begin, p.end, extra);

                List<ReportsManager.Periods> buisness_times = new List<ReportsManager.Periods>();

                foreach (RepDIon exign in extra_list.Igns)
                {
                    d.workMotohours = d.workMotohours.Add(TimeSpan.FromSeconds(exign.ign_duration));

                    buisness_times.Add(new ReportsManager.Periods() { begin = exign.dt, end = exign.endDT });
                }

                ApiRepDI moves_list = obj.reports_manager.getEditedPeriods(p.begin, p.end, motions);

                foreach (RepDIon m in moves_list.Igns)
                {
                    d.moveTime = d.moveTime.Add(TimeSpan.FromSeconds(m.ign_duration));
                }

                ApiRepDI stops_list2 = obj.reports_manager.getEditedPeriods(p.begin, p.end, stops_only);

                List<ReportsManager.Periods> stop_times = new List<ReportsManager.Periods>();


                foreach (RepDIon st in stops_list2.Igns)
                {
                    stop_times.Add(new ReportsManager.Periods() { begin = st.dt, end = st.endDT });
                }

                // Time parked with the engine running is the overlap of stop intervals and
                // engine-on intervals. A stop from 10:00 to 10:30 with ignition from 10:20 to
                // 11:00 adds 10 minutes.
                List<ReportsManager.Periods> intersections = ReportsManager.getIntersectsPeriods(stop_times, igns_periods);

                foreach (ReportsManager.Periods period in intersections)
                    d.stopIdleTime += period.duration;

                ApiTrack tracking = obj.reports_manager.filterTrackByPeriod(track, p.begin, p.end, true);

                // Track point distances are in metres, so points with dst 1500 and 2500 give 4 km.
                // When a fuel result exists below, this value is replaced by its mileage.
                if (tracking != null && tracking.coords.Count > 0)
                {
                    for (int i = 0; i < tracking.coords.Count; i++) d.distKm += tracking.coords[i].dst;
                    d.distKm /= 1000;
                }

                // Fuel figures need at least two graph values; otherwise the day keeps its default
                // fuel values.
                if (graph_fuel != null && graph_fuel.vals.Count > 1)
                {
                    double idleFuelPrev = -1; 

                    if (equateFuelLevels)
                    {
                        idleFuelPrev = prev_summ_litres;
                    }

                    // idleFuelPrev stays -1 unless equateFuelLevels is on, in which case it
                    // carries the previous day's end level. prev_summ_litres changes only when a
                    // result comes back, so a day without one passes on the older level.
                    ReportsManager.FuelConsumption fc = obj.reports_manager.getFuelConsumption(sFuel,
                    p.begin, p.end, oretde, idleFuelPrev,false, sess.Time_zone, track, igns, stops, graph_fuel);

                    if (fc != null)
                    {
                        d.allFuel = fc.consumption;
                        d.distKm = fc.mileage;

                        prev_summ_litres = fc.stop_value;

                    }

                    if (useDUT4Consumption)
                    {
                        // Idle fuel is the sensor's consumption for the whole day minus its
                        // consumption inside each additional-equipment interval. With 50 l for the
                        // day and 30 l inside work intervals, idle is 20 l. If 55 l fell inside
                        // the intervals, the negative difference is clamped to 0.
                        double idleFuelSum = 0;

                        foreach (ReportsManager.Periods  per in buisness_times)
                        {
                            ReportsManager.FuelConsumption fcidle = obj.reports_manager.getFuelConsumption(sFuel,
                           per.begin, per.end, oretde, -1, false, sess.Time_zone, track, igns, stops, graph_fuel);

                            if (fcidle != null)
                            {
                                idleFuelSum += fcidle.consumption;                                
                            }
                        }

                        d.idleFuel = d.allFuel - idleFuelSum;

                        if (d.idleFuel < 0) d.idleFuel = 0;
                    }
                    else
                    {
                        // Without the sensor-based split, idle fuel is idle engine hours times the
                        // idle norm. For example, 2.5 h at 4 l/h gives 10 l.
                        d.idleFuel = d.idleMotohours.TotalHours * d.normIdleFuelProperty;
                    }                    
                }

                data.Add(d);
            }
            

            // The total is appended after the daily entries, so whenever getTotal returns one it
            // is the list's last item.
            SpecialMachineryData total = SpecialMachineryData.getTotal(data);

            if (total != null)
                data.Add(total);

            return data;
        }

        /// <summary>
        /// Fills report with a title, a period text and one table for the object with objUid, and
        /// returns that same report. If the object is not found, the report keeps only its title
        /// and period text.
        /// </summary>
        public static Structure getReport(FMWork worker, 
            DateTime start, DateTime stop, ulong objUid, fmSession sess, Structure report, ObjectsManager OM)
        {
            // headWidth holds one width per data column, thirteen in all, matching the header
            // cells. Its count and sum drive the spans and table width below.
            List<int> headerWidth = new List<int>() { 400, 80 };
            List<int> headWidth = new List<int>() { 110, 100, 100, 120, 120, 120, 110, 110, 110, 110, 120, 120, 120 };

            report.land_scape = true;

            // Start and stop are shifted from UTC by the session's hour offset before formatting.
            // The GMT suffix shows which offset was used.
            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " +
                WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) +
                NORTALIN.ReportStructure.Structure.GetGMTStringForReport(sess.Time_zone);
            report.rep_name = WebStatic.lang.translate("SpecialMachineryReport", sess.Lang);

            try
            {
                FObject node = OM.getObject(objUid);

                if (node == null) return report;

                List<SpecialMachineryData> data = GetReportData(start, stop, node, sess);

                Table table = new Table();

                #region header

                CSSStyle cell_style = new CSSStyle();
                cell_style.colspan = headWidth.Count;
                cell_style.bg_color = "#D7E4F2";
                cell_style.font_size = "14";
                cell_style.width = headWidth.Sum();

                table.rows.Add(new TableRow(
                        new List<string>() { node.object_name },
                        cell_style));

                // When GetReportData returned nothing, only the title row and a "no data" row are
                // produced.
                if (data.Count == 0)
                {
                    CSSStyle nd_style = new CSSStyle();
                    nd_style.font_size = "12";
                    nd_style.bg_color = NORTALIN.ReportStructure.CSSStyle.colorToHex(Color.LightPink);

                    table.rows.Add(new TableRow(
                        new List<string>() { WebStatic.lang.translate("NoData", sess.Lang) },
                        nd_style));

                    report.items.Add(new itemClass(table));

                    return report;
                }

                // The three norm rows read data[0], which the empty check above guarantees exists.
                table.rows.Add(new TableRow(
                    new List<string>() {
                        WebStatic.lang.translate("property_objMotoHoursFuel_name", sess.Lang), "  " + data[0].normIdleFuelProperty.ToString()
                        },
                        new CSSStyle() { align = "left"}
                    ));

                table.rows.Add(new TableRow(
                    new List<string>() {
                        WebStatic.lang.translate("property_objAdditEquipFuel_name", sess.Lang), "  " + data[0].normWorkFuelProperty.ToString()
                        },
                        new CSSStyle() { align = "left" }
                    ));

                table.rows.Add(new TableRow(
                    new List<string>() {
                        WebStatic.lang.translate("property_objDayWorkNorma_name", sess.Lang), "  " + data[0].normDayHoursProperty.ToString()
                        },
                        new CSSStyle() { align = "left" }
                    ));

                table.style.margin = "15 0 0 0";

                #endregion


                table.style.font_color = "#4c4c4c";

                table.header = 1;

                CSSStyle head_style = new CSSStyle();
                head_style.font_color = "#4c4c4c";
                head_style.font_bold = true;
                head_style.width = headWidth.Sum();

                TableRow head = new TableRow(
                    new List<string>() {
                        WebStatic.lang.translate("Date", sess.Lang),
                        WebStatic.lang.translate("Mileage", sess.Lang),
                        WebStatic.lang.translate("MotoHours", sess.Lang),
                        WebStatic.lang.translate("MotohoursAtWork", sess.Lang),
                        WebStatic.lang.translate("MotohoursAtIdle", sess.Lang),
                        WebStatic.lang.translate("TimeDriving", sess.Lang),
                        WebStatic.lang.translate("WorkAtParking", sess.Lang),
                        WebStatic.lang.translate("TotalConsumption_l", sess.Lang),
                        WebStatic.lang.translate("WorkConsumption_l", sess.Lang),
                        WebStatic.lang.translate("IdleConsumption_l", sess.Lang),
                        WebStatic.lang.translate("AvgWorkFuelBy1Hour", sess.Lang),
                        WebStatic.lang.translate("WorkEficiencyPercent", sess.Lang),
                        WebStatic.lang.translate("DayWorkEficiencyPercent", sess.Lang)
                        },
                        head_style
                    );

                table.rows.Add(head);

                table.style.width = headWidth.Sum();

                table.setWidthToCells(headWidth);

                report.items.Add(new itemClass(table));

                // Fill table 
                foreach (SpecialMachineryData d in data)
                {
                    // The total entry is labelled instead of dated and shows
                    // dayWorkEficiencyPercentTotal in the last column. Daily rows show the day's
                    // begin shifted to local time. Values are rounded to one decimal only here, at
                    // display.
                    TableRow row = new TableRow(
                        new List<string>() {
                            d.isTotal ? WebStatic.lang.translate("InTotal", sess.Lang): 
                            worker.GetCultureDateTimeShort(d.period.begin.AddHours(sess.Time_zone), sess.Lang),
                            Math.Round(d.distKm, 1).ToString(),
                            WebStatic.ToStringTime(d.allMotohours, sess.Lang, true),
                            WebStatic.ToStringTime(d.workMotohours, sess.Lang, true),
                            WebStatic.ToStringTime(d.idleMotohours, sess.Lang, true),
                            WebStatic.ToStringTime(d.moveTime, sess.Lang, true),
                            WebStatic.ToStringTime(d.stopIdleTime, sess.Lang, true),
                            Math.Round(d.allFuel, 1).ToString(), 
                            Math.Round(d.workFuel, 1).ToString(),
                            Math.Round(d.idleFuel, 1).ToString(),
                            Math.Round(d.avgWorkFuelBy1Hour, 1).ToString(),
                            Math.Round(d.workEficiencyPercent, 1).ToString(),
                            Math.Round(d.isTotal ? d.dayWorkEficiencyPercentTotal : d.dayWorkEficiencyPercent, 1).ToString()
                        },
                        new CSSStyle(d.isTotal)
                        );

                    table.rows.Add(row);
                }

                table.setWidthToCells(headWidth);
                
                // Rows 1–3 are the norm rows added after the title (row 0), each with a label cell
                // and a value cell. The label spans 4 columns and the value the remaining 9.
                // Reordering the rows added above would put these spans on the wrong rows.
                int colspan = 4;

                table.rows[1].cells[0].style.colspan = colspan;
                table.rows[1].cells[1].style.colspan = headWidth.Count-colspan;

                table.rows[2].cells[0].style.colspan = colspan;
                table.rows[2].cells[1].style.colspan = headWidth.Count - colspan;

                table.rows[3].cells[0].style.colspan = colspan;
                table.rows[3].cells[1].style.colspan = headWidth.Count - colspan;
            }
            catch (Exception excp)
            {
                // Any exception is logged with the object id, and the report is returned with
                // whatever was added before it.
                worker.AddError("SpecialMachineryReport. objUid=" + objUid.ToString(), excp);
            }

              

            return report;
        }
    }
}
