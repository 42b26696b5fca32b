/*
 * Builds a localized fuel report for one tracked object into a caller-supplied Structure. It adds
 * a title table, then, for each fuel sensor, a consumption table per day or shift, a
 * refuelling/drain table and optional level charts, plus an optional comparison chart across
 * sensors. getReport fetches track, stops, engine-hours and add-equipment data once, before any
 * sensor is handled. For each sensor it then fetches level samples, derives refuelling and drain
 * events, splits them by the chosen periods and asks the object's reports manager for per-period
 * consumption. The per-sensor loop fills a hashtable of sensor samples and captures the first
 * refuelling list, and the comparison chart built afterwards reads both. getMileageByTime supplies
 * cumulative distance for the by-mileage chart, and the two caption helpers lay out header rows
 * whose column counts the data rows must match.
 */
using System;
using System.Data;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.ReportStructure;
using System.Globalization;
using System.IO;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Stateless static holder; every intermediate value of the report lives in locals of
    /// getReport, so concurrent calls share nothing here.
    /// </summary>
    public class FuelReport
    {
        /// <summary>
        /// Fills report for obj_uid over start..stop and returns the same instance. Event and
        /// sample times are shifted by sess.Time_zone hours only when formatted or charted. The
        /// flags choose whether drains are subtracted (passed straight to getFuelConsumption),
        /// whether charts, a raw-sensor overlay and a comparison chart with speed and ignition
        /// curves are drawn, whether graphs stay interactive or are saved as PNG files, and whether
        /// periods are schedule shifts instead of calendar days. Any exception is logged and the
        /// partly built report is returned.
        /// </summary>
        public static Structure getReport(
            FMWork worker,  DateTime start, DateTime stop, UInt64 obj_uid,
            fmSession sess, Boolean subtract_drain, Boolean show_chart, Boolean source_sensor_data, Structure report, ObjectsManager OM, Boolean diff_chart, Boolean speed_chart = false, Boolean interactive_graph = false, Boolean split_by_shifts = false,Boolean ign_chart = false)
        {
            DateTime all_dt = DateTime.Now;
            Boolean debug_on = false;

            // Later sent to the stops request as "stops=<seconds>", so a 3-minute default becomes
            // "stops=180".
            int min_stop_time = 180;              //если не задано свойство объекта min_stop_time, то оно равно 3 минуты (в секундах)
            DateTime sss_d = DateTime.Now;
            // Decimal places that Math.Round uses for every fuel level and amount cell. For
            // example, 12.345 is shown as 12.3.
            int item_width = 1;

            // Eleven widths, one per consumption-table column. They sum to 905, and that sum is
            // reused as the width of the title and sensor tables and, minus 50 (855), of every
            // chart.
            List<int> columnsWidth = new List<int> { 130, 70, 70, 65, 80, 75, 75, 75, 75, 90, 100 };
            // Six widths for the refuelling/drain table. They also sum to 905, so both tables
            // render at the same total width.
            List<int> columnsWidth2 = new List<int> { 110, 120, 110, 110, 140, 315 };
            int columnsWidthSum = 0;
            foreach (int k in columnsWidth) columnsWidthSum += k;
            int columnsWidthSum2 = 0;
            foreach (int k in columnsWidth2) columnsWidthSum2 += k;

            // The period header shows start and stop shifted into the session's zone, followed by
            // the GMT offset text for that zone.
            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " 
                + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo",sess.Lang)
                + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);

            report.rep_name = WebStatic.lang.translate("FuelReport", sess.Lang);

            // Everything past the header is guarded. An exception anywhere is logged in the outer
            // catch, and the items added before it stay in the report.
            try
            {
                // An unknown object yields a report with only its name and period header.
                FObject ns_obj = OM.getObject(obj_uid);
                if (ns_obj == null)
                    return report;
                // Used only to resolve each event's coordinates into the address column of the
                // refuelling/drain table.
                FMAclient fmACL = new FMAclient(worker, ns_obj.CompanyId, sess.Lang);

                String object_name = ns_obj.object_name;

                try
                {
                    // If the property cannot be converted, the empty catch keeps the 180-second
                    // default. For example, a value of 5 gives 300 seconds.
                    min_stop_time = Convert.ToInt32(ns_obj.ObjectProperties["min_stop_time"]) * 60;  //то что задано в мин. переводим в секунды
                }
                catch
                { }

                // The title table is added to the report before the sensor check, so the no-sensor
                // message below can still be appended to it.
                Table t0 = new Table();
                t0.style.font_color = "#4c4c4c";
                t0.header = 0;
                t0.width = columnsWidthSum.ToString();
                t0.style.margin = "20 0 0 0";

                CSSStyle csss = new CSSStyle();
                csss.bg_color = "#D7E4F2";
                csss.font_size = "14";
                csss.width = columnsWidthSum;
                // Spans all 11 consumption columns so the object name stretches across the full
                // 905 width.
                csss.colspan = columnsWidth.Count;
                t0.rows.Add(new TableRow(new List<string> { ns_obj.object_name }, csss));
                csss.font_size = String.Empty;
                report.items.Add(new itemClass(t0));

                // This list drives everything below; each entry gets its own set of tables and
                // charts in the order returned.
                List<Fsensor> fuel_sens = ns_obj.reports_manager.getSensorList4Report("fuel");

                // Without fuel sensors the report ends here, showing only the object name and a
                // pink translated message row inside the title table.
                if (fuel_sens == null || fuel_sens.Count == 0)
                {
                    CSSStyle css = new CSSStyle();
                    css.font_size = "12";
                    css.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    t0.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoFuelSensor", sess.Lang) }, css));
                    return report;
                }

                // Empty instances stand in when there is no GPS sensor, so getDrains,
                // getRefuelings, getFuelConsumption and the chart code always receive non-null
                // objects.
                ApiTrack track = new ApiTrack();
                ApiStops stops = new ApiStops();
                Fsensor gps = ns_obj.reports_manager.getSensor4Report("gps");
                if (gps != null)
                { 
                     // Track and stops are fetched once for the whole period and shared by every
                     // fuel sensor below.
                     track = (ApiTrack)ns_obj.reports_manager.getReportData(start, stop, "track", "track");
                     if (debug_on)
                     {
                         worker.Add("2. get track obj - " + object_name + " time - " + (DateTime.Now - sss_d).TotalMilliseconds.ToString());
                         sss_d = DateTime.Now;
                     }

                    // Stops are requested with the minimum stop length in seconds, for example
                    // "stops=300" when the object property is 5 minutes.
                    stops = (ApiStops)ns_obj.reports_manager.getReportData(start, stop, "stops", "stops=" + min_stop_time.ToString());

                    if (debug_on)
                    {
                        worker.Add("3. get stops obj - " + object_name + " time - " + (DateTime.Now - sss_d).TotalMilliseconds.ToString());
                        sss_d = DateTime.Now;
                    }
                }
                // The engine-hours sensor is reused at the end as the source of the ignition curve
                // on the comparison chart.
                Fsensor ign = ns_obj.reports_manager.getSensor4Report("motohours");

                ApiRepDI motohours = new ApiRepDI();
                if (ign != null)
                {
                    // The "as" cast plus the fallback means motohours is never null, even when the
                    // manager returns nothing or another type.
                    motohours = (ns_obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString()) as ApiRepDI);

                    if (motohours == null)
                        motohours = new ApiRepDI();

                    if (debug_on)
                    {
                        worker.Add("4. get ign obj - " + object_name + " time - " + (DateTime.Now - sss_d).TotalMilliseconds.ToString());
                        sss_d = DateTime.Now;
                    }
                }

                ApiRepDI addingEquipment = new ApiRepDI();
                Fsensor add_sens = ns_obj.reports_manager.getSensor4Report("addequip");
                if(add_sens != null)
                {
                    // The same engine-hours style request, but run against the add-equipment
                    // sensor; the result is passed to getDrains next to motohours.
                    addingEquipment = (ApiRepDI)ns_obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString(), add_sens);
                    if (debug_on)
                    {
                        worker.Add("4.1 get add dev obj - " + object_name + " time - " + (DateTime.Now - sss_d).TotalMilliseconds.ToString());
                        sss_d = DateTime.Now;
                    }
                }

                List<ReportsManager.Periods> used_periods = new List<ReportsManager.Periods>();
                // The periods are either calendar days in the session zone or shifts from the
                // object's schedule. The same list later drives both event splitting and the
                // consumption rows.
                if (!split_by_shifts)
                    used_periods = ns_obj.reports_manager.getUTCPeriodsByDays(start, stop, sess.Time_zone);
                else
                    used_periods = ns_obj.reports_manager.getPeriodsFromObjectSchedules(start, stop, ns_obj.schedule);

                if (fuel_sens != null)
                {
                    // Maps Sensor_id to that sensor's level samples, for non-empty series only.
                    // The comparison chart after the loop reads it, and a repeated id would
                    // overwrite the earlier entry.
                    Hashtable FC_ht = new Hashtable();
                    // Holds the first non-empty refuelling list found among continuous sensors.
                    // The comparison chart uses it to lift discrete-sensor curves after each
                    // refuelling.
                    List<ReportsManager.RefulDrain> Ref_DRp = null;

                    // Each sensor gets a consumption table, an optional event table and optional
                    // charts, appended in that order.
                    for (int Sen_C = 0; Sen_C < fuel_sens.Count; Sen_C++)
                    {
                        Table t = new Table();
                        // The value 3 matches the rows placed before data: sensor name plus two
                        // caption rows. The no-data branch resets it to 0 when it removes the
                        // captions.
                        t.header = 3;
                        t.style.margin = "10 0 0 0";
                        t.width = columnsWidthSum.ToString();

                        // The table is placed in the report before any rows are filled, so it
                        // comes ahead of this sensor's event table and charts.
                        report.items.Add(new itemClass(t));

                        Table t1 = new Table();
                        // One header row, from fillSecondTableCaptions; the check t1.rows.Count >
                        // 1 later relies on this single caption row.
                        t1.header = 1;
                        fillSecondTableCaptions(ref t1, sess.Lang);
                        t1.width = columnsWidthSum.ToString();
                        t1.style.margin = "20 0 0 0";

                        CSSStyle css_sens = new CSSStyle();
                        // A span of 11 equals the total column count set up by the two caption
                        // rows of fillFirtsTableCaptions.
                        css_sens.colspan = 11;
                        css_sens.bg_color = "#D7E4F2";
                        css_sens.font_size = "12";
                        css_sens.width = columnsWidthSum;
                        t.rows.Add(new TableRow(new List<string> { fuel_sens[Sen_C].SensorName }, css_sens));

                        fillFirtsTableCaptions(ref t, sess.Lang, split_by_shifts);

                        // Discrete sensors use the "graphrt_distr" request and skip event
                        // detection and the per-sensor chart. Continuous sensors use "graph" with
                        // the session zone.
                        Boolean discrete_sensor = fuel_sens[Sen_C].isFuelDRT();
                        ApiParamValues vals;
                        if (discrete_sensor)
                            vals = (ApiParamValues)ns_obj.reports_manager.getReportData(start, stop, "graphrt_distr", "graphrt_distr", fuel_sens[Sen_C]);
                        else
                        {
                            DateTime graph_request_dt = DateTime.UtcNow;
                            vals = (ApiParamValues)ns_obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), fuel_sens[Sen_C]);
                        }

                        // With no samples the sensor is skipped, but its table, already in the
                        // report, keeps the name and caption rows without data.
                        if (vals == null)
                            continue;

                        // Only non-empty series are cached, so the comparison chart can read
                        // vals[0] of any cached entry.
                        if (vals.vals.Count > 0)
                            FC_ht[fuel_sens[Sen_C].Sensor_id] = vals;

                        if (debug_on)
                        {
                            worker.Add("5. get fuelvals obj - " + object_name + " sensor - " + fuel_sens[Sen_C].SensorName + " time - " + (DateTime.Now - sss_d).TotalMilliseconds.ToString());
                            sss_d = DateTime.Now;
                        }

                        List<ReportsManager.RefulDrain> drains = new List<ReportsManager.RefulDrain>();
                        List<ReportsManager.RefulDrain> RefDram = new List<ReportsManager.RefulDrain>();
                        // Holds the merged, sorted, filtered and split events. It stays empty for
                        // discrete sensors, so they get no event rows, no start-level alignment
                        // and no overlays.
                        List<ReportsManager.RefulDrain> ListR_D = new List<ReportsManager.RefulDrain>();

                        if (!discrete_sensor)
                        {
                            // Drains are detected from the level samples with engine hours, track,
                            // stops and add-equipment data as context.
                            drains = ns_obj.reports_manager.getDrains(fuel_sens[Sen_C],vals,motohours, track, stops, addingEquipment);
                            if (debug_on)
                            {
                                worker.Add("6. get drains obj - " + object_name + " sensor - " + fuel_sens[Sen_C].SensorName + " time - " + (DateTime.Now - sss_d).TotalMilliseconds.ToString());
                                sss_d = DateTime.Now;
                            }
                            RefDram = ns_obj.reports_manager.getRefuelings(fuel_sens[Sen_C], vals, track, stops);

                            if (debug_on)
                            {
                                worker.Add("7. get refuelings obj - " + object_name + " sensor - " + fuel_sens[Sen_C].SensorName + " time - "+(DateTime.Now-sss_d).TotalMilliseconds.ToString());
                                sss_d = DateTime.Now;
                            }

                            // Captured before filterDrainsAndRefuelings runs. Ref_DRp keeps the
                            // list object RefDram referred to at this moment, even if the filter
                            // later reassigns RefDram.
                            if (Ref_DRp == null && RefDram.Count > 0)
                            {
                                Ref_DRp = RefDram;
                            }

                            // Drains and refuellings go into one list so they can be ordered and
                            // filtered against each other.
                            ListR_D.AddRange(drains);
                            ListR_D.AddRange(RefDram);

                            if (ListR_D.Count > 0)
                            {
                                // Sorted by start_dt before filtering. drains and RefDram are
                                // passed by ref alongside, so the filter can update all three
                                // lists together.
                                ListR_D = ListR_D.OrderBy(x => x.start_dt).ToList();

                                ns_obj.reports_manager.filterDrainsAndRefuelings(ref ListR_D, ref drains, ref RefDram);

                                if (split_by_shifts)
                                {
                                    // The split uses the same periods as the consumption rows.
                                    // This lets event rows and per-shift consumption use the same
                                    // boundaries.
                                    ListR_D = ns_obj.reports_manager.splitRefulDrainsByPeriods(ListR_D, used_periods, vals);
                                }
                                else
                                    ListR_D = ns_obj.reports_manager.splitRefulDrainsByDays(ListR_D, sess.Time_zone, vals); //разделяем интервалы заправок и сливов по дням
                                       
                                // These totals are summed from unrounded values, so the total row
                                // can differ slightly from the sum of the rounded cells above it.
                                Double total_drain = 0, total_refuel = 0;
                                // Set when any event carries all_val > 0. It adds a footnote row
                                // explaining the asterisk.
                                Boolean refueling_split = false;
                                for (int j = 0; j < ListR_D.Count; j++)
                                {
                                    String refuelValue = "";
                                    String drainValue = "";
                                    // Exactly one of the refuel and drain cells is filled per row.
                                    // For example, a drain with value 12.345 and all_val 40.02
                                    // shows as "12.3 (40)*".
                                    if (ListR_D[j].drain)
                                    {
                                        drainValue = Math.Round(ListR_D[j].value, item_width).ToString();
                                        if (ListR_D[j].all_val > 0)
                                        {
                                            drainValue += String.Format(" ({0})*", Math.Round(ListR_D[j].all_val,item_width));
                                            refueling_split = true;
                                        }
                                    }
                                    else
                                    {
                                        refuelValue = Math.Round(ListR_D[j].value, item_width).ToString();
                                        if (ListR_D[j].all_val > 0)
                                        {
                                            refuelValue += String.Format(" ({0})*", Math.Round(ListR_D[j].all_val, item_width));
                                            refueling_split = true;
                                        }

                                    }

                                    // Six cells in the caption order: time, level before, refuel,
                                    // drain, level after, address. Only the time is shifted by the
                                    // session zone.
                                    TableRow rr = new TableRow(new List<string> { 
                                            worker.GetCultureDateTime(ListR_D[j].dt.AddHours(sess.Time_zone), sess.Lang), 
                                            Math.Round(ListR_D[j].start_level, item_width).ToString(), 
                                            refuelValue, 
                                            drainValue, 
                                            Math.Round(ListR_D[j].stop_level, item_width).ToString(),
                                            fmACL.getAddress(ListR_D[j].lat,ListR_D[j].lon, true) }, new CSSStyle());

                                    // Events without a longitude get no click action. Otherwise
                                    // the coordinate is rounded to 5 places and printed with 6 in
                                    // en-US format, e.g. 37.123456 becomes "37.123460".
                                    if (ListR_D[j].lon != 0)
                                    {
                                        rr.clickData = String.Format("'parking','{0}','{1}','{2}','{3}'", obj_uid, Math.Round(ListR_D[j].lon, 5).ToString("0.000000", new CultureInfo("en-US")),
                                           Math.Round(ListR_D[j].lat, 5).ToString("0.000000", new CultureInfo("en-US")), 6);
                                    }
                                    

                                    t1.rows.Add(rr);

                                    if (ListR_D[j].drain)
                                        total_drain += ListR_D[j].value;
                                    else
                                        total_refuel += ListR_D[j].value;

                                }

                                // Re-checked because filtering and splitting replaced the list
                                // after the earlier count test.
                                if (ListR_D.Count > 0)
                                {
                                    CSSStyle csstyle1 = new CSSStyle();
                                    csstyle1.font_bold = true;
                                    // The level columns are left blank in the total row, since a
                                    // sum of levels has no meaning.
                                    TableRow t11 = new TableRow(new List<string> { WebStatic.lang.translate("InTotal", sess.Lang), "", Math.Round(total_refuel,item_width).ToString(), Math.Round(total_drain,item_width).ToString(), "", "" }, csstyle1);
                                    t1.rows.Add(t11);

                                    if (refueling_split)
                                    {
                                        CSSStyle csstyle11 = new CSSStyle();
                                        csstyle11.colspan = 6;

                                        // A single cell spanning all 6 columns holds the
                                        // translated note for the asterisked values.
                                        TableRow t33 = new TableRow(new List<string> { WebStatic.lang.translate("RefuelingSplitDescr", sess.Lang) }, csstyle11);
                                        t1.rows.Add(t33);
                                    }
                                }

                                if (debug_on)
                                {
                                    worker.Add("7.1 filter and fill fuelnigs table obj - " + object_name + " sensor - " + fuel_sens[Sen_C].SensorName + " time - " + (DateTime.Now - sss_d).TotalMilliseconds.ToString());
                                    sss_d = DateTime.Now;
                                }
                            }                                                   
                        }

                       
                                                                    
                        // One entry per period that getFuelConsumption answered. These entries
                        // feed both the day rows and the closing-level carry-over below.
                        List<ReportsManager.FuelConsumption> FuelConsumptions = new List<ReportsManager.FuelConsumption>();


                        Boolean equate_levels = false;
                        // Parsed with Convert.ToBoolean, so "true" or "false" in any case works.
                        // Other text throws, is swallowed, and leaves the property off.
                        String equateFuelLevels = fuel_sens[Sen_C].getSensorsProperty("equateFuelLevels");

                        try
                        {
                            if(!String.IsNullOrEmpty(equateFuelLevels))
                                equate_levels = Convert.ToBoolean(equateFuelLevels);
                        }
                        catch { }


                        
                        // Periods are visited in list order, and each period's start level may
                        // depend on the stop_value of the entry just added.
                        for (int Day_c = 0; Day_c < used_periods.Count; Day_c++)
                        {
                            // Stays -1 unless a branch below takes the previous period's closing
                            // level. The first period therefore always gets -1.
                            Double start_level = -1;

                            if (equate_levels) //если установлено свойство датчика "Уравнивать соседние дни"
                            {
                                // Each period after the first starts at the previous stop_value.
                                // This makes the totals row's start and end levels chain across
                                // periods.
                                if(FuelConsumptions.Count > 0)
                                    start_level = FuelConsumptions[FuelConsumptions.Count-1].stop_value;  //то начальный уровень на утро ровняем под конечный предыдущего дня
                            }
                            else //не выставлено свойство "Уравнивать соседние дни"
                            {
                                try
                                {
                                    if (FuelConsumptions.Count > 0)
                                    {
                                        // Only events whose split dt falls inside this period,
                                        // inclusive at both ends, are checked. The first
                                        // qualifying continuation of a refuelling stops the
                                        // search.
                                        for (int j = 0; j < ListR_D.Count; j++)
                                        {
                                            if ((ListR_D[j].dt >= used_periods[Day_c].begin) && (ListR_D[j].dt <= used_periods[Day_c].end))
                                            {
                                                if (!ListR_D[j].drain)
                                                {
                                                    if (ListR_D[j].all_val > 0 && ListR_D[j - 1].all_val > 0) //если заправка и заправка была продолжением предыдущей, то уровень нужно продлить
                                                    {
                                                        start_level = FuelConsumptions[FuelConsumptions.Count - 1].stop_value; // то равняем уровень начала дня с окончанием предыдущего
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch
                                { }
                            }


                            // Consumption is computed per period from the sensor samples and the
                            // split events. start_level and subtract_drain are passed through
                            // unchanged.
                            ReportsManager.FuelConsumption FC = ns_obj.reports_manager.getFuelConsumption(fuel_sens[Sen_C], used_periods[Day_c].begin, used_periods[Day_c].end, ListR_D, start_level, subtract_drain, sess.Time_zone, track, motohours, stops, vals);

                            if (debug_on)
                            {
                                worker.Add("8. get consumption obj - " + object_name + " sensor - " + fuel_sens[Sen_C].SensorName + " day - " + Day_c.ToString() 
                                    + " time - " + (DateTime.Now - sss_d).TotalMilliseconds.ToString());
                                sss_d = DateTime.Now;
                            }

                            // A null result leaves no row for that period. Named periods keep
                            // their name here, to be expanded with their time range below.
                            if (FC != null)
                            {
                                FC.day_name = used_periods[Day_c].name;
                                FuelConsumptions.Add(FC);
                            }
                        }

                        // When no period produced data, both caption rows are removed. Only the
                        // sensor name and a grey "NoData" row remain, and no event table or chart
                        // is added.
                        if (FuelConsumptions.Count == 0)
                        {
                            CSSStyle css = new CSSStyle();
                            css.bg_color = CSSStyle.colorToHex(Color.LightGray);
                            css.font_size = "12";
                            css.width = columnsWidthSum;
                            t.header = 0;
                            t.rows.RemoveAt(t.rows.Count - 1);
                            t.rows.RemoveAt(t.rows.Count - 1);
                            t.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoData", sess.Lang) }, css));
                                
                        }
                        else
                        {
                            // Running totals for the bold total row, summed from unrounded
                            // per-period values.
                            Double total_consumption = 0, total_run = 0, total_moveconsumption = 0, total_idleconsumption = 0;
                            TimeSpan total_idlehours = new TimeSpan(0), total_motohours = new TimeSpan(0);
                            for (int k = 0; k < FuelConsumptions.Count; k++)
                            {
                                // An unnamed (calendar-day) period shows its local start date. A
                                // named shift becomes "name (local start - local stop)".
                                if (FuelConsumptions[k].day_name == "") FuelConsumptions[k].day_name = FuelConsumptions[k].start_dt.AddHours(sess.Time_zone).ToShortDateString();
                                else
                                    FuelConsumptions[k].day_name = String.Format("{0} ({1} - {2})", FuelConsumptions[k].day_name,
                                      worker.GetCultureDateTime(FuelConsumptions[k].start_dt.AddHours(sess.Time_zone),sess.Lang),
                                      worker.GetCultureDateTime(FuelConsumptions[k].stop_dt.AddHours(sess.Time_zone),sess.Lang));
                                                                                                

                                // Eleven cells in the column order set by fillFirtsTableCaptions.
                                // Engine hours and idle hours are printed with TimeSpan's default
                                // format.
                                TableRow tr = new TableRow(new List<string> { 
                                            FuelConsumptions[k].day_name, 
                                            Math.Round(FuelConsumptions[k].start_value, item_width).ToString(), 
                                            Math.Round(FuelConsumptions[k].stop_value, item_width).ToString(),
                                            Math.Round(FuelConsumptions[k].moveconsumption,item_width).ToString(),
                                            Math.Round(FuelConsumptions[k].moveaverageConsumption,item_width).ToString(),
                                            Math.Round(FuelConsumptions[k].mileage,1).ToString(),
                                            Math.Round(FuelConsumptions[k].idleconsumption,item_width).ToString(),
                                            Math.Round(FuelConsumptions[k].idleaverageConsumption,item_width).ToString(),
                                            FuelConsumptions[k].idlehours.ToString(),
                                            FuelConsumptions[k].motohours.ToString(),
                                            Math.Round(FuelConsumptions[k].consumption,item_width).ToString() }, new CSSStyle());
                                t.rows.Add(tr);

                                total_consumption += FuelConsumptions[k].consumption;
                                total_run += FuelConsumptions[k].mileage;
                                
                                total_motohours += FuelConsumptions[k].motohours;
                                total_idlehours += FuelConsumptions[k].idlehours;
                                total_moveconsumption += FuelConsumptions[k].moveconsumption;
                                total_idleconsumption += FuelConsumptions[k].idleconsumption;
                            }

                            if (FuelConsumptions.Count > 0)
                            {
                                CSSStyle csstyle1 = new CSSStyle();
                                csstyle1.font_bold = true;
                                // Level columns show the first period's start and the last
                                // period's stop. Averages come from totals: 12 moving litres over
                                // 150 mileage gives 8 per 100, and 3 idle litres over 1.5 hours
                                // gives 2 per hour. A zero divisor leaves the cell empty.
                                TableRow t12 = new TableRow(new List<string> { 
                                    WebStatic.lang.translate("InTotal",sess.Lang), 
                                    Math.Round(FuelConsumptions[0].start_value, item_width).ToString(), 
                                    Math.Round(FuelConsumptions[FuelConsumptions.Count - 1].stop_value, item_width).ToString(),
                                    Math.Round(total_moveconsumption,item_width).ToString(), 
                                    (total_moveconsumption != 0 && total_run != 0) ? Math.Round(total_moveconsumption/total_run *100,item_width).ToString() : "",
                                    Math.Round(total_run,1).ToString(),
                                    Math.Round(total_idleconsumption,item_width).ToString(),
                                    total_idlehours.TotalHours != 0 ? Math.Round(total_idleconsumption/total_idlehours.TotalHours,item_width).ToString() : "",                                           
                                    total_idlehours.ToString(), 
                                    total_motohours.ToString(),            
                                    Math.Round(total_consumption,item_width).ToString() }, csstyle1);
                                t.rows.Add(t12);

                                // Widths are applied after all rows exist, so every cell, the
                                // total row included, gets its column width.
                                t.setWidthToCells(columnsWidth);
                                // Rows beyond the single caption row mean at least one event. Only
                                // then is the event table added, after the consumption table.
                                if (t1.rows.Count > 1)
                                {
                                    t1.setWidthToCells(columnsWidth2);
                                    report.items.Add(new itemClass(t1));
                                }
                            }
                            ApiParamValues fuel_source_vals = new ApiParamValues();
                            // Charts are drawn only for continuous sensors, because only they have
                            // events whose start_index and stop_index point into vals.vals.
                            if ((!discrete_sensor) & show_chart)
                            {
                                // The session zone in whole hours. It is added to every timestamp
                                // so chart axes show local time.
                                TimeSpan TZ = new TimeSpan((Int32)sess.Time_zone, 0, 0);


                                Graph g = new Graph();
                                g.height = 300;
                                g.width = columnsWidthSum - 50;
                                g.style.width = columnsWidthSum - 50;
                                g.style.margin = "20 0 0 0";
                                g.name = WebStatic.lang.translate("FuelLevelByTime", sess.Lang);

                                // Same level samples, plotted against cumulative distance instead
                                // of time. The X axis is declared numeric.
                                Graph g2 = new Graph();
                                g2.height = 300;
                                g2.width = columnsWidthSum - 50;
                                g2.style.width = columnsWidthSum - 50;
                                g2.style.margin = "20 0 0 0";
                                g2.XAxisType = "double";
                                g2.name = WebStatic.lang.translate("FuelLevelByMileage", sess.Lang);

                                if (source_sensor_data)
                                {

                                    // The extra request fetches the sensor's raw series. It is
                                    // added to the time chart in grey before the processed curve.
                                    fuel_source_vals = (ApiParamValues)ns_obj.reports_manager.getReportData(start, stop, "nsgraph", "nsgraph", fuel_sens[Sen_C]);

                                    GraphCurve curve2 = new GraphCurve();
                                    curve2.color = "#D7D7D7";
                                    for (Int32 i = 0; i < fuel_source_vals.vals.Count; i++)
                                    {
                                        // X is epoch milliseconds shifted by the zone. For
                                        // example, 1970-01-02 00:00 with zone 3 gives 86,400,000 +
                                        // 10,800,000 = 97,200,000.
                                        curve2.points_list.Add(new GraphPoint(((fuel_source_vals.vals[i].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(fuel_source_vals.vals[i].val, 2)));
                                    }
                                    g.addCurve(curve2);

                                }

                                // A cursor into track.coords and the distance run so far. Both
                                // carry over between samples so the track is walked only once,
                                // which requires samples sorted by time.
                                int ind = 0;
                                double mileage1 = 0;

                                // Distance at each sample index, kept so the drain and refuelling
                                // overlays can place their points on the mileage chart.
                                double[] mileages = new double[vals.vals.Count];

                                GraphCurve curve = new GraphCurve();
                                GraphCurve curve1 = new GraphCurve();

                                for (Int32 i = 0; i < vals.vals.Count; i++)
                                {
                                    curve.points_list.Add(new GraphPoint(((vals.vals[i].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(vals.vals[i].val, 2)));
                                    getMileageByTime(track, vals.vals[i].time, ref ind, ref mileage1);
                                    mileages[i] = mileage1;
                                    // Mileage is divided by 1000 for the X value, and the shifted
                                    // timestamp travels along as a third value of the point.
                                    curve1.points_list.Add(new GraphPoint(mileage1 / 1000, Math.Round(vals.vals[i].val, 2), ((vals.vals[i].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds));
                                }
                                g.addCurve(curve);
                                g2.addCurve(curve1);

                                // Drains are redrawn in red over the level curve, using the sample
                                // range from start_index to stop_index inclusive.
                                for (Int32 j = 0; j < ListR_D.Count; j++)
                                {
                                    if (!ListR_D[j].drain) continue;
                                    ReportsManager.RefulDrain RD = ListR_D[j];
                                    GraphCurve curve3 = new GraphCurve();
                                    GraphCurve curve31 = new GraphCurve();
                                    curve31.color = "#FF0000";
                                    curve3.color = "#FF0000";
                                    for (Int32 i = RD.start_index; i <= RD.stop_index; i++)
                                    {
                                        curve3.points_list.Add(new GraphPoint(((vals.vals[i].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(vals.vals[i].val, 2)));
                                        // Samples with zero accumulated distance are left off the
                                        // mileage overlay. Such overlays can have fewer points
                                        // than the time overlay.
                                        if (mileages[i] != 0)
                                            curve31.points_list.Add(new GraphPoint(mileages[i] / 1000, Math.Round(vals.vals[i].val, 2), ((vals.vals[i].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds));
                                    }
                                    try
                                    {
                                        // A one-point event would not draw as a line. The next
                                        // sample is appended when it exists, so the overlay always
                                        // spans at least two samples.
                                        if (curve3.points_list.Count == 1)
                                        {
                                            if (vals.vals.Count > (RD.stop_index + 1))
                                            {
                                                curve3.points_list.Add(new GraphPoint(((vals.vals[RD.stop_index + 1].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(vals.vals[RD.stop_index + 1].val, 2)));
                                                if (mileages[RD.stop_index + 1] != 0)
                                                    curve31.points_list.Add(new GraphPoint(mileages[RD.stop_index + 1] / 1000, Math.Round(vals.vals[RD.stop_index + 1].val, 2), ((vals.vals[RD.stop_index + 1].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds));
                                            }
                                        }
                                    }
                                    catch { }

                                    g.addCurve(curve3);
                                    g2.addCurve(curve31);
                                }

                                // Same overlay as for drains, in green, for refuellings.
                                for (Int32 j = 0; j < ListR_D.Count; j++)
                                {
                                    if (ListR_D[j].drain) continue;
                                    ReportsManager.RefulDrain RD = ListR_D[j];
                                    GraphCurve curve3 = new GraphCurve();
                                    GraphCurve curve31 = new GraphCurve();
                                    curve3.color = "#00FF00";
                                    curve31.color = "#00FF00";
                                    for (Int32 i = RD.start_index; i <= RD.stop_index; i++)
                                    {
                                        curve3.points_list.Add(new GraphPoint(((vals.vals[i].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(vals.vals[i].val, 2)));
                                        if (mileages[i] != 0)
                                            curve31.points_list.Add(new GraphPoint(mileages[i] / 1000, Math.Round(vals.vals[i].val, 2), ((vals.vals[i].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds));
                                    }
                                    try
                                    {
                                        if (curve3.points_list.Count == 1)
                                        {
                                            if (vals.vals.Count > (RD.stop_index + 1))
                                            {
                                                curve3.points_list.Add(new GraphPoint(((vals.vals[RD.stop_index + 1].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(vals.vals[RD.stop_index + 1].val, 2)));
                                                if (mileages[RD.stop_index + 1] != 0)
                                                    curve31.points_list.Add(new GraphPoint(mileages[RD.stop_index + 1] / 1000, Math.Round(vals.vals[RD.stop_index + 1].val, 2), ((vals.vals[RD.stop_index + 1].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds));
                                            }
                                        }
                                    }
                                    catch { }
                                    g.addCurve(curve3);
                                    g2.addCurve(curve31);
                                }
                                
                                // Interactive mode hands both Graph objects to the client.
                                // Otherwise each graph is rendered to a PNG and referenced from a
                                // one-column table.
                                if (interactive_graph)
                                {
                                    report.items.Add(new itemClass(g));
                                    report.items.Add(new itemClass(g2));
                                }
                                else
                                {
                                    try
                                    {
                                        NORTALIN.ReportStructure.Table table = new NORTALIN.ReportStructure.Table();
                                        t0.style.font_color = "#4c4c4c";
                                        t0.header = 0;
                                        t0.width = columnsWidthSum.ToString();
                                        t0.style.margin = "20 0 0 0";

                                        CSSStyle css = new CSSStyle();
                                        css.font_size = "12";
                                        css.font_color = "#367cd1";
                                        css.width = columnsWidthSum;

                                        // The image table goes into the report before rendering,
                                        // so if rendering fails it stays in the report with fewer
                                        // rows.
                                        report.items.Add(new itemClass(table));

                                        Image pic = Structure.getImageFromGraph(g);
                                        if (pic != null)
                                        {
                                            String pic_name = Guid.NewGuid().ToString();
                                            // The file is written under reports_json beneath
                                            // ConfigFilePath with a fresh Guid name. Images from
                                            // different sensors or calls therefore never share a
                                            // file name.
                                            pic.Save(String.Format("{0}{2}reports_json{2}{1}.png", worker.ConfigFilePath, pic_name, Path.DirectorySeparatorChar), ImageFormat.Png);
                                            // The served path /reports_json/<guid>.png must match
                                            // the folder written above. The caption below the
                                            // image is the graph's name.
                                            table.rows.Add(new TableRow(new List<string> { String.Format("<img src=\"/reports_json/{1}.png\" width=\"{2}\" height=\"{3}\" /> <br>{0}", g.name, 
                                                pic_name, pic.Width, pic.Height) }, css));

                                        }
                                        pic = Structure.getImageFromGraph(g2);
                                        if (pic != null)
                                        {
                                            String pic_name = Guid.NewGuid().ToString();
                                            pic.Save(String.Format("{0}{2}reports_json{2}{1}.png", worker.ConfigFilePath, pic_name, Path.DirectorySeparatorChar), ImageFormat.Png);
                                            table.rows.Add(new TableRow(new List<string> { String.Format("<img src=\"/reports_json/{1}.png\" width=\"{2}\" height=\"{3}\" /><br>{0}", g2.name, 
                                                pic_name, pic.Width, pic.Height) }, css));
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A rendering or file error is logged with the object id.
                                        // The report then continues with the remaining sensors.
                                        worker.AddError("save graph to file in FuelReport. oid=" + obj_uid.ToString(), e);
                                    }
                                }
                            }
                        }
                    }

                    // Built after every sensor was processed, from the series cached in FC_ht. It
                    // needs both diff_chart and show_chart.
                    if (diff_chart & show_chart)//если нужно построить цветной график уровня топлива для всех датчиков объекта
                    {
                        TimeSpan TZ = new TimeSpan((Int32)sess.Time_zone, 0, 0);                     

                        // Eleven colours, one per curve in the order curves are added. A curve
                        // beyond the eleventh throws in colorToHex's indexer, the exception is
                        // swallowed, and the curve keeps its default colour.
                        Color[] colors = new Color[] { Color.Red, Color.Green, Color.Blue, Color.Aquamarine, Color.LightGreen, Color.Orange, Color.Black, Color.Gray, Color.Chocolate, Color.Coral, Color.DeepPink };

                        Graph g = new Graph();
                        g.height = 300;
                        g.width = columnsWidthSum - 50;
                        g.style.width = columnsWidthSum - 50;
                        g.style.margin = "20 0 0 0";
                        g.name = WebStatic.lang.translate("ComparativeChart", sess.Lang);
                        
                        // The first sample of the first cached continuous sensor. It anchors the
                        // discrete-sensor curves so they start at a real level. It stays 0 if
                        // there is none.
                        double first_fuel_level = 0;

                        for (Int32 i = 0; i < fuel_sens.Count; i++)
                        {                            
                            if (!FC_ht.ContainsKey(fuel_sens[i].Sensor_id))
                                continue;
                            
                            if (fuel_sens[i].isFuelDRT())
                            {
                                continue;
                            }
                            else
                            {
                                ApiParamValues vals = (ApiParamValues)FC_ht[fuel_sens[i].Sensor_id];
                                first_fuel_level = vals.vals[0].val;
                                break;
                            }                         
                        }

                        // Speed and ignition each get their own Y axis, numbered from 2 upward.
                        // Fuel curves leave the axis number unset.
                        int yAxisNumber = 2;

                        for (Int32 i = 0; i < fuel_sens.Count; i++)
                        {
                            if (!FC_ht.ContainsKey(fuel_sens[i].Sensor_id))
                                continue;

                            ApiParamValues vals = (ApiParamValues)FC_ht[fuel_sens[i].Sensor_id];

                            GraphCurve curve = new GraphCurve();
                            curve.label = fuel_sens[i].SensorName;
                            try
                            {
                               // The colour is picked by the number of curves already on the
                               // graph, so skipped sensors do not use up a colour.
                               curve.color = CSSStyle.colorToHex(colors[g.curves.Count]);
                            }
                            catch
                            { }
                            if (!fuel_sens[i].isFuelDRT())
                            {
                                for (Int32 j = 0; j < vals.vals.Count; j++)
                                {
                                    curve.points_list.Add(new GraphPoint(((vals.vals[j].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(vals.vals[j].val, 2)));
                                }
                                g.addCurve(curve);
                            }
                            else
                            {
                                // vals1 is the same object stored in FC_ht, so the steps below
                                // rewrite those cached samples in place.
                                ApiParamValues vals1 = vals;
                                vals1.vals[0].val = first_fuel_level;
                                for (int l = 1; l < vals1.vals.Count; l++)
                                {
                                    // Each raw value is treated as an amount taken away from the
                                    // previous level. With a first level of 100 and raw values 2
                                    // and 3 after it, the curve becomes 100, 98, 95.
                                    vals1.vals[l].val = vals1.vals[l - 1].val - vals1.vals[l].val;
                                }

                                if ((Ref_DRp != null)&&(Ref_DRp.Count>0))//если были рефуелы и с этого модема забиралась информация по уровню топлива
                                {
                                    
                                    for(int k=0; k < Ref_DRp.Count; k++)
                                    {
                                        for (int m = 0; m < vals1.vals.Count; m++)
                                        {
                                            if (vals1.vals[m].time > Ref_DRp[k].stop_dt)
                                            {
                                                // Every sample after a refuelling's stop_dt is
                                                // raised by its all_val, or by value when all_val is
                                                // 0. For example, a 50-litre refuelling between the
                                                // second and third samples turns 100, 98, 95 into
                                                // 100, 98, 145.
                                                vals1.vals[m].val += Ref_DRp[k].all_val > 0 ? Ref_DRp[k].all_val : Ref_DRp[k].value; 
                                            }
                                        }
                                    }
                                }

                                for (Int32 j = 0; j < vals1.vals.Count; j++)
                                {
                                    curve.points_list.Add(new GraphPoint(((vals1.vals[j].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(vals1.vals[j].val, 2)));
                                }
                                g.addCurve(curve);
                            }


                        }

                        if (speed_chart)
                        {
                            // Speed is plotted from the track's own points, not the fuel sample
                            // times, rounded to 2 decimals.
                            if (track != null && track.coords.Count > 0)
                            {                          
                                GraphCurve speed_cur = new GraphCurve();
                                speed_cur.yAxisNumber = yAxisNumber; yAxisNumber++;
                                speed_cur.label = WebStatic.lang.translate("sensor_speed_name", sess.Lang);
                                try
                                {
                                    speed_cur.color = CSSStyle.colorToHex(colors[g.curves.Count]);
                                }
                                catch
                                { }
                                for (Int32 i = 0; i < track.coords.Count; i++)
                                {
                                    speed_cur.points_list.Add(new GraphPoint(((track.coords[i].dt - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(track.coords[i].speed, 2)));
                                }
                                g.addCurve(speed_cur);
                            }   
                        }

                        if(ign_chart)
                        {
                            if(ign!=null)
                            {
                                GraphCurve ign_cur = new GraphCurve();
                                ign_cur.label = WebStatic.lang.translate("sensor_ign_name", sess.Lang);
                                ign_cur.yAxisNumber = yAxisNumber; yAxisNumber++;
                                try
                                {
                                    ign_cur.color = CSSStyle.colorToHex(colors[g.curves.Count]);
                                }
                                catch
                                { }
                                // Engine-state samples come straight from the sensor with the
                                // session zone and are rounded to whole numbers, so they plot as a
                                // step line.
                                ApiParamValues ign_vals = (ApiParamValues)ign.GetSensorData(start, stop, "graph;dtz=" + sess.Time_zone.ToString()) ;
                                for (Int32 i = 0; i < ign_vals.vals.Count; i++)
                                {
                                    ign_cur.points_list.Add(new GraphPoint(((ign_vals.vals[i].time - new DateTime(1970, 1, 1)).Add(TZ)).TotalMilliseconds, Math.Round(ign_vals.vals[i].val, 0)));
                                }
                                g.addCurve(ign_cur);
                            }
                        }

                        // Nothing is added when no sensor had cached samples and no speed or
                        // ignition curve applied.
                        if (g.curves.Count > 0)
                        {
                            if (interactive_graph) report.items.Add(new itemClass(g));
                            else
                            {
                                try
                                {

                                    NORTALIN.ReportStructure.Table table = new NORTALIN.ReportStructure.Table();
                                    t0.style.font_color = "#4c4c4c";
                                    t0.header = 0;
                                    t0.width = columnsWidthSum.ToString();
                                    t0.style.margin = "20 0 0 0";

                                    CSSStyle css = new CSSStyle();
                                    css.font_size = "12";
                                    css.font_color = "#367cd1";
                                    css.width = columnsWidthSum;

                                    report.items.Add(new itemClass(table));

                                    Image pic = Structure.getImageFromGraph(g);
                                    if (pic != null)
                                    {
                                        String pic_name = Guid.NewGuid().ToString();
                                        // The same reports_json naming and path scheme as the
                                        // per-sensor images.
                                        pic.Save(String.Format("{0}{2}reports_json{2}{1}.png", worker.ConfigFilePath, pic_name, Path.DirectorySeparatorChar), ImageFormat.Png);
                                        table.rows.Add(new TableRow(new List<string> { String.Format("<img src=\"/reports_json/{1}.png\" width=\"{2}\" height=\"{3}\" /><br>{0}", g.name, pic_name, pic.Width, pic.Height) }, css));

                                    }                                                                        
                                }
                                catch (Exception ss1)
                                {
                                    // A failure here is logged without the object id. Only this
                                    // chart is lost.
                                    worker.AddError("save diff graph to file in FuelReport", ss1);
                                }
                            }
                        }
                    }

                }

            }
            catch (Exception e)
            {
                // Any failure in fetching or building is logged with the object id. The report
                // keeps whatever items were added before the exception.
                worker.AddError("getFuelReport. obj_uid=" + obj_uid.ToString(), e);
            }

            // The same instance that was passed in, returned for call chaining.
            return report;
        }

               
        /// <summary>
        /// Возвращает значение топлива из значений последнего значения, которое раньше указанную дату. Внимание! Значения должны быть отсортированы по возрастанию даты. 
        /// </summary>
        internal static Boolean getFuelValueByTime(ApiParamValues fuel_vals, DateTime date, ref int index, out Double val)
        {
            // NaN marks "no sample at or before date", and the validity check below turns it into
            // false.
            val = Double.NaN;
            Boolean state = false;

            int old_index = index;

            // The scan resumes at the caller's index, so repeated calls with rising dates walk the
            // samples only once.
            for (int i = old_index; i < fuel_vals.vals.Count; i++)
            {
                // The first sample later than date ends the scan. The value kept is the last
                // sample whose time is at or before date.
                if (fuel_vals.vals[i].time > date)
                {
                    break;
                }
                val = fuel_vals.vals[i].val;
                // The index is moved to the sample used. If the very first sample examined is
                // already after date, index is left unchanged.
                index = i;
            }

            // The result is whatever SensorManager.IsValidDoubleValue says about the value found,
            // so NaN from an empty scan gives false.
            if (!SensorManager.IsValidDoubleValue(val)) state = false; else state = true;
            return state;
        }

        /// <summary>
        /// Показывает пробег на каждый момент отсчета. Внимание! Значения пробега должны быть отсортированы по возрастанию даты. 
        /// </summary>
        internal static String getMileageByTime(ApiTrack track, DateTime date, ref int index, ref Double mileage)
        {
            // Distance between the caller's index and the target time. It is added to mileage only
            // when a point at or after date is found.
            Double mil = 0;

            // Each point's dst is added only when its dt is before date. A point at or after date
            // leaves its dst for the next call.
            for (int i = index; i < track.coords.Count; i++)
            {
                // Stopping here with index on this point means the next call counts its dst once
                // its time has passed. For points at t=0 (dst 0), t=10 (dst 50) and t=20 (dst 30),
                // a date of 15 gives index 2 and mileage +50.
                if (track.coords[i].dt > date)
                {
                    index = i;
                    mileage += mil;
                    return "ok";
                }

                // An exact match stops on the same point without counting its dst. This is the
                // same as the later-point case, and both return "ok".
                if (track.coords[i].dt == date)
                {
                    index = i;
                    mileage += mil;
                    return "ok";
                }

                mil += track.coords[i].dst;
            }


            // When the track ends before date, index and mileage are left unchanged and the
            // accumulated distance is dropped. In the example, a later date of 25 keeps mileage at
            // 50 for that sample and all later ones.
            return null;
        }

        /// <summary>
        /// Two header rows that lay out 11 data columns: 1 + 2 (levels) + 3 (moving) + 3 (parking)
        /// + 1 (engine hours) + 1 (total). getReport's data and total rows must supply 11 cells in
        /// this order.
        /// </summary>
        internal static void fillFirtsTableCaptions(ref NORTALIN.ReportStructure.Table tbl, String Lang, Boolean group_by_shifts)
        {
            CSSStyle csst1f = new CSSStyle();
            tbl.style.font_color = "#4c4c4c";
            csst1f.font_color = "#4c4c4c";
            csst1f.font_bold = true;

            // The first caption reads "Shift" when periods come from the schedule, and "Time" for
            // calendar days.
            TableRow tr1 = new TableRow(new List<String> { group_by_shifts?WebStatic.lang.translate("Shift",Lang):WebStatic.lang.translate("Time",Lang), WebStatic.lang.translate("Level_l",Lang),
                                                                                    WebStatic.lang.translate("Moving",Lang), WebStatic.lang.translate("WorkAtParking",Lang),WebStatic.lang.translate("MotoHours",Lang),
                                                                                    WebStatic.lang.translate("TotalConsumption_l",Lang) }, csst1f);
            // Period, engine hours and total span both header rows, so the second row supplies
            // cells only for the grouped columns.
            tr1.cells[0].style.rowspan = 2;
            tr1.cells[4].style.rowspan = 2;
            tr1.cells[5].style.rowspan = 2;

            // The level, moving and parking groups span 2, 3 and 3 sub-columns, matching the 8
            // cells of the second row.
            tr1.cells[1].style.colspan = 2;
            tr1.cells[2].style.colspan = 3;
            tr1.cells[3].style.colspan = 3;
            tbl.rows.Add(tr1);

            // Sub-column captions in order: level begin/end, then moving consumption, average and
            // mileage, then parking consumption, per-hour average and time.
            TableRow tr2 = new TableRow(new List<String>   { WebStatic.lang.translate("Begin",Lang),WebStatic.lang.translate("End",Lang),
                                                             WebStatic.lang.translate("Consumption_l",Lang), WebStatic.lang.translate("AverageConsumption",Lang), 
                                                             WebStatic.lang.translate("Mileage",Lang), 
                                                             WebStatic.lang.translate("Consumption_l",Lang),WebStatic.lang.translate("AverageConsumtionOnOneHour",Lang), 
                                                             WebStatic.lang.translate("Time",Lang)
                                                        }, csst1f);
            tbl.rows.Add(tr2);      
        }

        /// <summary>
        /// One header row for the event table. Its six columns match the six cells of each event
        /// row and the six widths in columnsWidth2.
        /// </summary>
        internal static void fillSecondTableCaptions(ref NORTALIN.ReportStructure.Table tbl, String Lang)
        {
            tbl.style.font_color = "#4c4c4c";
            CSSStyle csst1f = new CSSStyle();
            csst1f.font_color = "#4c4c4c";
            csst1f.font_bold = true;

            // The column order must stay in step with the event rows built in getReport: time,
            // level before, refuel, drain, level after, address.
            TableRow tr4 = new TableRow(new List<String> {WebStatic.lang.translate("Time",Lang), 
                                                          WebStatic.lang.translate("LevelBefore",Lang), 
                                                          WebStatic.lang.translate("Refueling",Lang), 
                                                          WebStatic.lang.translate("Drain",Lang),
                                                          WebStatic.lang.translate("LevelAfter",Lang),
                                                          WebStatic.lang.translate("Address",Lang)}, csst1f);
            tbl.rows.Add(tr4);
        }
    }
}
