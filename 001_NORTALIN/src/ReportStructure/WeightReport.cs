/*
 * Builds a weight report for one tracked object and appends it to a Structure passed in. For each
 * weight sensor the report gets a per-day summary table, a table of single load and unload events
 * in time order, and, if asked, two charts of weight plotted against time and against mileage.
 * getReport fetches the track, stops, ignition states and sensor values through the object's
 * reports manager, has it find loads and unloads, and adds tables and graphs to the report in that
 * order. getMileageByTime is called many times with a shared index and a running total, so one
 * forward pass over the track serves every sample. The caption helpers add header rows whose
 * column counts match the width lists in getReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using NORTALIN.Base;
using NORTALIN.Sensors;
using NORTALIN.Web;
using IxmeTec;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Globalization;

namespace NORTALIN.ReportStructure
{
    public class WeightReport
    {
        /// <summary>
        /// Returns the same Structure it was given, with a period line, a report name and an item
        /// list appended. Timestamps are shifted by the session's time-zone hours only when they
        /// are turned into text or chart positions. group_by_day controls only whether per-day rows
        /// are shown; the totals are always computed. Any exception after the period line is set is
        /// logged, and the report goes back with whatever items were added up to that point.
        /// </summary>
        public static Structure getReport(FMWork worker, DateTime start, DateTime stop, UInt64 obj_uid, fmSession sess, bool show_chart, bool group_by_day, Structure report, ObjectsManager OM)
        {
            // Each timing line written through worker.Add below is guarded by this flag, so with
            // false no timing is logged.
            bool debug_report = false;

            // Default minimum stop length is 180 seconds. It is sent to the stops request and can
            // be replaced by the object's own setting below.
            int min_stop_time_s = 60 * 3;
            DateTime check_time = DateTime.Now;

            // The six summary widths (170 + 5×150 = 920) match the six caption columns of the
            // first table. The seven event widths add up to 910 and match the seven caption
            // columns of the second table.
            List<int> tbl1_widths = new List<int>() { 170, 150, 150, 150, 150, 150 };
            List<int> tbl2_widths = new List<int>() { 110, 120, 110, 110, 140, 120, 200 };
            int w1 = 0;
            int w2 = 0;
            foreach (int wd in tbl1_widths)
                w1 += wd;
            foreach (int wd in tbl2_widths)
                w2 += wd;
            // The client is used only to turn event coordinates into address text for the events
            // table.
            FMAclient client = new FMAclient(worker, sess.Current_company, sess.Lang);
            // The period text shifts start and stop by the session's time-zone hours, then adds
            // the GMT label.
            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
                " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) +
                Structure.GetGMTStringForReport(sess.Time_zone);
            report.rep_name = WebStatic.lang.translate("WeightReport", sess.Lang);
            try
            {
                FObject obj = OM.getObject(obj_uid);
                // An unknown uid gives a report with only its period text and name, and no items.
                if (obj == null)
                    return report;

                string obj_name = obj.object_name;

                try
                {
                    // The property is read in minutes, so "5" becomes 300 seconds. A missing key
                    // or a value that will not convert is caught, and the 180 second default
                    // stays.
                    min_stop_time_s = Convert.ToInt32(obj.ObjectProperties["min_stop_time"]) * 60;
                }
                catch
                {
                    //оставляем значение по умолчанию
                }

                // The header table shows the object name in one row and is added to the report
                // before anything else.
                Table tblObj = new Table();
                tblObj.style.font_color = "#4c4c4c";
                tblObj.header = 0;
                tblObj.width = w1.ToString();
                tblObj.style.margin = "20 0 0 0";
                CSSStyle style1 = new CSSStyle();
                style1.bg_color = "#D7E4F2";
                style1.font_size = "14";
                style1.width = w1;
                tblObj.rows.Add(new TableRow(new List<string> { obj.object_name }, style1));
                style1.font_size = string.Empty; 

                report.items.Add(new itemClass(tblObj));

                List<Fsensor> weight_sensors_lst = obj.reports_manager.getSensorList4Report("weight");
                // With no weight sensor, a pink message row goes into the header table and the
                // method returns before any track data is fetched.
                if (weight_sensors_lst == null || weight_sensors_lst.Count == 0)
                {
                    CSSStyle style = new CSSStyle();
                    style.font_size = "12";
                    style.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    tblObj.rows.Add(new TableRow(new List<string> { WebStatic.lang.translate("NoWeightSensor", sess.Lang) }, style));
                    return report;
                }

                // Empty defaults are passed to the unload, load, period and idle calls below
                // whenever the object has no GPS sensor.
                ApiTrack track = new ApiTrack();
                ApiStops stops = new ApiStops();

                Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");
                //получим данные
                if (gps_sensor != null)
                {
                    track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                    if (debug_report)
                    {
                        // 2
                        worker.Add("2. get track obj - " + obj_name + " time - " + (DateTime.Now - check_time).TotalMilliseconds.ToString()); check_time = DateTime.Now;
                    }
                    // The request key carries the minimum stop length in seconds, for example
                    // "stops=180".
                    stops = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + min_stop_time_s.ToString());
                    if (debug_report)
                    {
                        // 3
                        worker.Add("3. get stops obj - " + obj_name + " time - " + (DateTime.Now - check_time).TotalMilliseconds.ToString()); check_time = DateTime.Now;
                    }
                }

                Fsensor ign_sensor = obj.reports_manager.getSensor4Report("motohours");
                //получим данные
                ApiRepDI ignition_states = new ApiRepDI();
                if (ign_sensor != null)
                {
                    // The motohours request carries the session's time-zone offset in hours after
                    // "dtz=".
                    ignition_states = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
                    if (debug_report)
                    {
                        // 4
                        worker.Add("4. get ign obj - " + obj_name + " time - " + (DateTime.Now - check_time).TotalMilliseconds.ToString()); check_time = DateTime.Now;
                    }
                }

                if (weight_sensors_lst != null)
                {
                    // Each sensor gets its own summary table, then its events table if there is at
                    // least one event, then its charts if asked, in that order in report.items.
                    for (int sens_ind = 0; sens_ind < weight_sensors_lst.Count(); sens_ind++)
                    {
                        Table tbl = new Table();
                        tbl.style.margin = "10 0 0 0";
                        // The summary table is added to the report before it has rows. If the
                        // sensor's values are missing, the table stays in the report with only its
                        // name and caption rows.
                        report.items.Add(new itemClass(tbl));

                        tbl.width = w1.ToString();

                        Table tblChanges = new Table();
                        // The events table is filled here but added to the report only later, and
                        // only if at least one event row follows its caption row.
                        fillSecondTableCaptions(ref tblChanges, sess.Lang);
                        tblChanges.width = w1.ToString();
                        tblChanges.style.margin = "20 0 0 0";

                        CSSStyle style = new CSSStyle();
                        // The sensor name row spans all six summary columns and comes before the
                        // caption row.
                        style.colspan = 6;
                        style.bg_color = "#D7E4F2";
                        style.font_size = "12";
                        style.width = w1;
                        tbl.rows.Add(new TableRow(new List<string> { weight_sensors_lst[sens_ind].SensorName }, style));

                        fillFirtsTableCaptions(ref tbl, sess.Lang);

                        bool show_chart_once = false;
                        // The same value series feeds the event search, the unload and load
                        // detection and both charts. A null result skips the sensor.
                        ApiParamValues fuel_values = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), weight_sensors_lst[sens_ind]);
                        if (fuel_values == null)
                            continue;

                        if (debug_report)
                        {
                            // 5
                            worker.Add("5. get fuelvals obj - " + obj_name + " sensor - " + weight_sensors_lst[sens_ind].SensorName + " time - " + (DateTime.Now - check_time).TotalMilliseconds.ToString()); check_time = DateTime.Now;
                        }

                        List<ReportsManager.RefulDrain> drain_list = new List<ReportsManager.RefulDrain>();
                        List<ReportsManager.RefulDrain> refuelings_list = new List<ReportsManager.RefulDrain>();
                        List<ReportsManager.RefulDrain> full_list = new List<ReportsManager.RefulDrain>();

                        double maxWeight = 0;
                        try
                        {
                            // When the property is missing or will not parse, the limit is 0,
                            // which turns off every overweight value and pink mark below.
                            maxWeight = WebStatic.StrToDbl(weight_sensors_lst[sens_ind].SensorProperties["maxAllowedWeight"]);
                        }
                        catch
                        {
                            maxWeight = 0;
                        }
                        // Unloads and loads are found from the same values, track and stops. The
                        // drain flag on each result later tells them apart.
                        drain_list = obj.reports_manager.getUnloads(weight_sensors_lst[sens_ind], fuel_values, track, stops);
                        if (debug_report)
                        {
                            // 6
                            worker.Add("6. get drains obj - " + obj_name + " sensor - " + weight_sensors_lst[sens_ind].SensorName + " time - " + (DateTime.Now - check_time).TotalMilliseconds.ToString()); check_time = DateTime.Now;
                        }
                        refuelings_list = obj.reports_manager.getLoads(weight_sensors_lst[sens_ind], fuel_values, track, stops);
                        if (debug_report)
                        {
                            // 7
                            worker.Add("7. get refuelings obj - " + obj_name + " sensor - " + weight_sensors_lst[sens_ind].SensorName + " time - " + (DateTime.Now - check_time).TotalMilliseconds.ToString()); check_time = DateTime.Now;
                        }

                        // Both lists are merged and sorted by time so the events table is in time
                        // order, whatever order the two lists came in.
                        full_list.AddRange(drain_list);
                        full_list.AddRange(refuelings_list);

                        if (full_list.Count > 0)
                        {
                            full_list = full_list.OrderBy(x => x.dt).ToList();


                            double changes_total_drain = 0, changes_total_refuel = 0;
                            bool show_in_all = false;
                            for (int i = 0; i < full_list.Count; i++)
                            {
                                // Only one of the two value cells is filled per row, depending on
                                // the drain flag.
                                string val_drain = "", val_refuel = "";
                                if (full_list[i].drain)
                                {
                                    val_drain = Math.Round(full_list[i].value, 1).ToString();
                                    // A positive all_val is shown in brackets after the value with
                                    // an asterisk, for example value 12.34 and all_val 20.06 give
                                    // "12.3 (20.1)*". The flag then adds the footnote row after
                                    // the totals.
                                    if (full_list[i].all_val > 0)
                                    {
                                        val_drain += string.Format(" ({0})*", Math.Round(full_list[i].all_val, 1));
                                        show_in_all = true;
                                    }
                                }
                                else
                                {
                                    val_refuel = Math.Round(full_list[i].value, 1).ToString();
                                    if (full_list[i].all_val > 0)
                                    {
                                        val_refuel += string.Format(" ({0})*", Math.Round(full_list[i].all_val, 1));
                                        show_in_all = true;
                                    }
                                }
                                // The overweight is the weight after the event minus the limit,
                                // for example limit 10000 and weight after 10523.47 give 523.5.
                                // Otherwise it stays 0.
                                double overWeight = 0;
                                if (maxWeight > 0)
                                {
                                    if (full_list[i].stop_level > maxWeight)
                                        overWeight = Math.Round(full_list[i].stop_level - maxWeight, 1);
                                }

                                // The cells are, in order: local time, weight before, loaded,
                                // unloaded, weight after, overweight and address. This matches the
                                // captions from fillSecondTableCaptions.
                                TableRow tblRow = new TableRow(new List<string>() { 
                                    worker.GetCultureDateTime(full_list[i].dt.AddHours(sess.Time_zone), sess.Lang),
                                    Math.Round(full_list[i].start_level, 1).ToString(), val_refuel, val_drain, Math.Round(full_list[i].stop_level, 1).ToString(),
                                     overWeight.ToString(), client.getAddress(full_list[i].lat, full_list[i].lon, true) }, new CSSStyle());
                                // Cell 5 is the overweight column and cell 1 is the weight-before
                                // column. Each one turns pink only when its own weight is over the
                                // limit.
                                if (maxWeight > 0 && full_list[i].stop_level > maxWeight) tblRow.cells[5].style.bg_color = CSSStyle.colorToHex(Color.LightPink);
                                if (maxWeight > 0 && full_list[i].start_level > maxWeight) tblRow.cells[1].style.bg_color = CSSStyle.colorToHex(Color.LightPink);
                                // если координаты неизвестны то не будем делать строку кликабельной
                                if (!(full_list[i].lon == 0))
                                {
                                    // The click data lists uid, longitude and latitude, then the
                                    // column count of 7. The coordinates are rounded to 5 places
                                    // but printed with 6 in en-US format, so a dot is always the
                                    // decimal mark. For example, 37.6173456 becomes "37.617350".
                                    tblRow.clickData =
                                        string.Format("'parking','{0}','{1}','{2}','{3}'",
                                                                obj_uid, Math.Round(full_list[i].lon, 5).ToString("0.000000", new CultureInfo("en-US")),
                                                                Math.Round(full_list[i].lat, 5).ToString("0.000000", new CultureInfo("en-US")), tbl2_widths.Count
                                                                );
                                }
                                tblChanges.rows.Add(tblRow);
                                // The totals add up unrounded values. Rounding happens only when
                                // the totals row is printed, so it can differ from the sum of the
                                // rounded cells.
                                if (full_list[i].drain)
                                    changes_total_drain += full_list[i].value;
                                else
                                    changes_total_refuel += full_list[i].value;
                            }


                            if (full_list.Count > 0)
                            {
                                CSSStyle tbl3Style = new CSSStyle() { font_bold = true };
                                // The totals row has seven cells so the sums sit under the loaded
                                // and unloaded columns.
                                TableRow tbl3Row = new TableRow(new List<string>() { WebStatic.lang.translate("InTotal", sess.Lang), "", Math.Round(changes_total_refuel, 1).ToString(), Math.Round(changes_total_drain, 1).ToString(), "", "", "" }, tbl3Style);
                                tblChanges.rows.Add(tbl3Row);
                                if (show_in_all)
                                {
                                    // The footnote row spans all seven event columns.
                                    CSSStyle tbl4Style = new CSSStyle() { colspan = tbl2_widths.Count };
                                    TableRow tbl4Row = new TableRow(new List<string>() { WebStatic.lang.translate("RefuelingSplitDescr", sess.Lang) }, tbl4Style);
                                    tblChanges.rows.Add(tbl4Row);
                                }
                            }


                            if (debug_report)
                            {
                                // 7.1
                                worker.Add("7.1 filter and fill fuelnigs table obj - " + obj_name + " sensor - " + weight_sensors_lst[sens_ind].SensorName + " time - " + (DateTime.Now - check_time).TotalMilliseconds.ToString()); check_time = DateTime.Now;
                            }
                        }

                        // The period list splits start and stop into days by the session's time
                        // zone. Each period gives one summary row.
                        List<ReportsManager.Periods> params_list = obj.reports_manager.getUTCPeriodsByDays(start, stop, sess.Time_zone);

                        double in_total_dist = 0;
                        TimeSpan in_total_move_time = new TimeSpan();
                        TimeSpan in_total_idle_time = new TimeSpan();
                        double in_total_refuel = 0;
                        double in_total_drain = 0;
                        int count = 0;
                        for (int p = 0; p < params_list.Count; p++)
                        {
                            double refuel_val = 0;
                            double drain_val = 0;
                            try
                            {
                                for (int r = 0; r < full_list.Count; r++)
                                {
                                    // Events are counted in a period when their time falls between
                                    // begin and end, with both ends included.
                                    if (full_list[r].dt >= params_list[p].begin && full_list[r].dt <= params_list[p].end)
                                    {
                                        if (full_list[r].drain)
                                            drain_val += full_list[r].value;
                                        else
                                            refuel_val += full_list[r].value;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                            }

                            // The track is cut to the period, and its point distances are added up
                            // in metres before the division turns them into kilometres.
                            ApiTrack tr = obj.reports_manager.filterTrackByPeriod(track, params_list[p].begin, params_list[p].end, true);
                            double dist = 0;
                            for (int l = 0; l < tr.coords.Count; l++)
                                dist += tr.coords[l].dst;

                            // переводим из метров в километры
                            dist /= 1000;

                            // Idle and move intervals come from the ignition states and stops
                            // within the period. Work time is move time plus idle time.
                            List<ReportsManager.IdleMoveTimes> imt_list = obj.reports_manager.getIdleMoveTimes(params_list[p].begin, params_list[p].end, ignition_states, stops);
                            TimeSpan timeMove = obj.reports_manager.getIdleMoveDuration(imt_list, true);
                            TimeSpan timeIdle = obj.reports_manager.getIdleMoveDuration(imt_list, false);
                            TimeSpan timeWork = timeMove + timeIdle;

                            // The per-day row follows the summary captions: local date, loaded,
                            // unloaded, kilometres, idle time and work time. The times use
                            // TimeSpan's own text form, while the totals row uses
                            // WebStatic.ToStringTime.
                            TableRow row = new TableRow(new List<string> { 
                                                    params_list[p].begin.AddHours(sess.Time_zone).ToShortDateString(), 
                                                    Math.Round(refuel_val, 1).ToString(),
                                                    Math.Round(drain_val, 1).ToString(),
                                                    Math.Round(dist, 1).ToString(),
                                                    timeIdle.ToString(),
                                                    timeWork.ToString()},
                                                    new CSSStyle());
                            // Without day grouping, no per-day rows are added, but each period
                            // still adds to the totals and to count.
                            if (group_by_day)
                            {
                                tbl.rows.Add(row);
                            }
                            count++;
                            in_total_dist += dist;
                            // The total shown under the MotoHours caption adds up work time, that
                            // is move plus idle, not move time alone.
                            in_total_move_time += timeWork;
                            in_total_idle_time += timeIdle;
                            in_total_refuel += refuel_val;
                            in_total_drain += drain_val;
                        }


                        // count is zero only when the period list is empty, and then a NoData row
                        // replaces the totals.
                        if (count == 0)
                        {
                            CSSStyle tbl3Style = new CSSStyle() { colspan = 11, bg_color = "#D7E4F2", font_size = "12", width = w1 };
                            TableRow tbl3Row = new TableRow(new List<string>() { WebStatic.lang.translate("NoData", sess.Lang) }, tbl3Style);
                            tbl.rows.Add(tbl3Row);
                        }
                        else
                        {
                            CSSStyle tbl2name3Style = new CSSStyle() { font_bold = true };
                            TableRow tbl2name3Row = new TableRow(new List<string>() { 
                                    WebStatic.lang.translate("InTotal", sess.Lang),
                                    Math.Round(in_total_refuel, 1).ToString(),
                                    Math.Round(in_total_drain, 1).ToString(),                                     
                                    Math.Round(in_total_dist, 1).ToString(), 
                                    WebStatic.ToStringTime( Convert.ToInt64(in_total_idle_time.TotalSeconds), WebStatic.lang, sess.Lang),
                                    WebStatic.ToStringTime(Convert.ToInt64(in_total_move_time.TotalSeconds), WebStatic.lang, sess.Lang),
                                  }, tbl2name3Style);   
                            tbl.rows.Add(tbl2name3Row);
                            // Column widths are applied only when there is at least one period.
                            // The events table gets its widths only when it is added.
                            tbl.setWidthToCells(tbl1_widths);
                            // The events table always has its caption row, so more than one row
                            // means at least one event.
                            if (tblChanges.rows.Count > 1)
                            {
                                tblChanges.setWidthToCells(tbl2_widths);
                                report.items.Add(new itemClass(tblChanges));
                            }

                            // Charts are drawn only after the totals row, so a sensor with no
                            // periods gets no charts even when show_chart is set.
                            if (!show_chart_once && show_chart)
                            {
                                // The offset uses whole hours only. The cast to int drops any
                                // fraction, so a zone of 5.5 shifts chart times by 5 hours.
                                TimeSpan ts = new TimeSpan((int)sess.Time_zone, 0, 0);

                                // The first chart's x values are milliseconds since 1970 plus the
                                // zone offset, so points plot at local time.
                                Graph g1 = new Graph();
                                g1.height = 300;
                                g1.width = w1 - 50;
                                g1.style.width = w1 - 50;
                                g1.style.margin = "20 0 0 0";
                                g1.name = WebStatic.lang.translate("Date", sess.Lang);               //Дата                

                                // The second chart's x axis is numeric, and its x values are
                                // kilometres of cumulative track distance.
                                Graph g2 = new Graph();
                                g2.height = 300;
                                g2.width = w1 - 50;
                                g2.style.width = w1 - 50;
                                g2.style.margin = "20 0 0 0";
                                g2.XAxisType = "double";

                                g2.name = WebStatic.lang.translate("Mileage", sess.Lang);            //Пробег
                                // index and val are carried from call to call, so the track is
                                // read forward only once. This relies on the sample times going up
                                // in order. mileages stores each sample's cumulative metres so the
                                // overlays below can use it again.
                                int index = 0;
                                double val = 0;
                                double[] mileages = new double[fuel_values.vals.Count];

                                GraphCurve gc1 = new GraphCurve();
                                GraphCurve gc2 = new GraphCurve();
                                for (int vi = 0; vi < fuel_values.vals.Count; vi++)
                                {
                                    gc1.points_list.Add(new GraphPoint((fuel_values.vals[vi].time - new DateTime(1970, 1, 1)).Add(ts).TotalMilliseconds, Math.Round(fuel_values.vals[vi].val, 2)));
                                    // The return value is ignored. When a sample lies beyond the
                                    // last track point, val keeps its previous total.
                                    var res = getMileageByTime(track, fuel_values.vals[vi].time, ref index, ref val);
                                    mileages[vi] = val;
                                    gc2.points_list.Add(new GraphPoint(val / 1000, Math.Round(fuel_values.vals[vi].val, 2)));
                                }
                                g1.addCurve(gc1);
                                g2.addCurve(gc2);

                                // Each unload gets a red overlay on both charts, covering samples
                                // start_index through stop_index with both ends included. Samples
                                // with cumulative mileage 0 are left off the mileage chart.
                                for (int drain_index = 0; drain_index < drain_list.Count; drain_index++)
                                {
                                    GraphCurve gc_red = new GraphCurve();
                                    GraphCurve gc_red2 = new GraphCurve();
                                    gc_red2.color = "#FF0000";
                                    gc_red.color = "#FF0000";
                                    for (int vi = drain_list[drain_index].start_index; vi <= drain_list[drain_index].stop_index; vi++)
                                    {
                                        gc_red.points_list.Add(new GraphPoint((fuel_values.vals[vi].time - new DateTime(1970, 1, 1)).Add(ts).TotalMilliseconds, Math.Round(fuel_values.vals[vi].val, 2)));
                                        if (mileages[vi] != 0)
                                        {
                                            gc_red2.points_list.Add(new GraphPoint(mileages[vi] / 1000, Math.Round(fuel_values.vals[vi].val, 2)));
                                        }
                                    }
                                    try
                                    {
                                        // An event spanning one sample would give a one-point
                                        // curve, so the next sample is added when it exists so
                                        // that a line can be drawn.
                                        if (gc_red.points_list.Count == 1)
                                        {
                                            if (fuel_values.vals.Count > drain_list[drain_index].stop_index + 1)
                                            {
                                                gc_red.points_list.Add(new GraphPoint((fuel_values.vals[drain_list[drain_index].stop_index + 1].time - new DateTime(1970, 1, 1)).Add(ts).TotalMilliseconds, Math.Round(fuel_values.vals[drain_list[drain_index].stop_index + 1].val, 2)));
                                                if (mileages[drain_list[drain_index].stop_index + 1] != 0)
                                                {
                                                    gc_red2.points_list.Add(new GraphPoint(mileages[drain_list[drain_index].stop_index + 1] / 1000, Math.Round(fuel_values.vals[drain_list[drain_index].stop_index + 1].val, 2)));
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    g1.addCurve(gc_red);
                                    g2.addCurve(gc_red2);
                                }

                                // Loads are drawn the same way as unloads, but in green.
                                for (int refuel_index = 0; refuel_index < refuelings_list.Count; refuel_index++)
                                {
                                    GraphCurve gc_red = new GraphCurve();
                                    GraphCurve gc_red2 = new GraphCurve();
                                    gc_red.color = "#00FF00";
                                    gc_red2.color = "#00FF00";
                                    for (int vi = refuelings_list[refuel_index].start_index; vi <= refuelings_list[refuel_index].stop_index; vi++)
                                    {
                                        gc_red.points_list.Add(new GraphPoint((fuel_values.vals[vi].time - new DateTime(1970, 1, 1)).Add(ts).TotalMilliseconds, Math.Round(fuel_values.vals[vi].val, 2)));
                                        if (mileages[vi] != 0)
                                        {
                                            gc_red2.points_list.Add(new GraphPoint(mileages[vi] / 1000, Math.Round(fuel_values.vals[vi].val, 2)));
                                        }
                                    }
                                    try
                                    {
                                        if (gc_red.points_list.Count == 1)
                                        {
                                            if (fuel_values.vals.Count > refuelings_list[refuel_index].stop_index + 1)
                                            {
                                                gc_red.points_list.Add(new GraphPoint((fuel_values.vals[refuelings_list[refuel_index].stop_index + 1].time - new DateTime(1970, 1, 1)).Add(ts).TotalMilliseconds, Math.Round(fuel_values.vals[refuelings_list[refuel_index].stop_index + 1].val, 2)));
                                                if (mileages[refuelings_list[refuel_index].stop_index + 1] != 0)
                                                {
                                                    gc_red2.points_list.Add(new GraphPoint(mileages[refuelings_list[refuel_index].stop_index + 1] / 1000, Math.Round(fuel_values.vals[refuelings_list[refuel_index].stop_index + 1].val, 2)));
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    g1.addCurve(gc_red);
                                    g2.addCurve(gc_red2);
                                }

                                // The time chart goes into the report before the mileage chart,
                                // after both of the sensor's tables.
                                report.items.Add(new itemClass(g1));

                                report.items.Add(new itemClass(g2));
                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // The error names the object uid. Items added before the failure stay in the
                // returned report.
                worker.AddError("getFuelReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            return report;
        }

        /// <summary>
        /// Scans forward from index and returns the value of the last sample whose time is at or
        /// before date. It sets index to that sample so later calls with later dates can continue
        /// from there. Example: samples at 10:00, 10:05 and 10:10, date 10:07 and index 0 give the
        /// 10:05 value and index 1. If there is no such sample, val stays NaN. The result is true
        /// only when SensorManager.IsValidDoubleValue accepts val.
        /// </summary>
        internal static bool getFuelValueByTime(ApiParamValues fuel_vals, DateTime date, ref int index, out double val)
        {
            val = double.NaN;
            bool result = false;
            int start_ind = index;
            for (int fi = start_ind; fi < fuel_vals.vals.Count; fi++)
            {
                if (fuel_vals.vals[fi].time <= date)
                {
                    val = fuel_vals.vals[fi].val;
                    index = fi;
                }
                else
                {
                    // Samples are assumed to be in time order, so the first one later than date
                    // ends the scan.
                    break;
                }
            }
            if (SensorManager.IsValidDoubleValue(val))
                result = true;
            else
                result = false;
            return result;
        }

        /// <summary>
        /// Adds up dst of the track points from index that lie before date. At the first point at
        /// or after date it adds the sum to mileage, sets index to that point and returns "ok".
        /// That point's own dst is counted on the next call with a later date. Example: points at
        /// t1, t2, t3 with dst 0, 100, 200 and date between t2 and t3 add 100 and set index to t3's
        /// position. If the track ends first, the partial sum is dropped, mileage and index stay as
        /// they were, and null is returned.
        /// </summary>
        internal static string getMileageByTime(ApiTrack track, DateTime date, ref int index, ref double mileage)
        {

            double val = 0;
            for (int fi = index; fi < track.coords.Count; fi++)
            {
                if (track.coords[fi].dt > date)
                {
                    index = fi;
                    mileage += val;
                    return "ok";
                }
                else if (track.coords[fi].dt == date)
                {
                    index = fi;
                    mileage += val;
                    return "ok";
                }
                else
                {
                    val += track.coords[fi].dst;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a bold caption row whose six columns match the per-day and totals rows built in
        /// getReport, and sets the table's font colour.
        /// </summary>
        internal static void fillFirtsTableCaptions(ref Table tbl, string Lang)
        {
            CSSStyle style3 = new CSSStyle();
            tbl.style.font_color = "#4c4c4c";
            style3.font_color = "#4c4c4c";            
            style3.font_bold = true;
            TableRow name3Row = new TableRow(
            new List<string>() { 
                 WebStatic.lang.translate("Time", Lang),  
                 WebStatic.lang.translate("Loaded", Lang),
                 WebStatic.lang.translate("Unloaded", Lang),                                     
                 WebStatic.lang.translate("Mileage", Lang),
                 WebStatic.lang.translate("WorkAtParking", Lang),
                 WebStatic.lang.translate("MotoHours", Lang)
            }, style3);
            tbl.rows.Add(name3Row);
        }

        /// <summary>
        /// Adds a bold caption row whose seven columns match the event rows and tbl2_widths in
        /// getReport. getReport relies on this row when it checks for more than one row.
        /// </summary>
        internal static void fillSecondTableCaptions(ref Table tbl, string Lang)
        {
            tbl.style.font_color = "#4c4c4c";
            CSSStyle style3 = new CSSStyle();
            style3.font_color = "#4c4c4c";            
            style3.font_bold = true;
            TableRow name3Row = new TableRow(
            new List<string>() { 
                WebStatic.lang.translate("Time", Lang),
                WebStatic.lang.translate("WeightBefore", Lang),
                WebStatic.lang.translate("Loaded", Lang),
                WebStatic.lang.translate("Unloaded", Lang),
                WebStatic.lang.translate("WeightAfter", Lang),
                WebStatic.lang.translate("maxAllowedWeightOver", Lang),
                WebStatic.lang.translate("Address", Lang)

            }, style3);
            tbl.rows.Add(name3Row);
        }
    }
}
