/*
 * Builds a fuel refueling and distribution report for one object over a period, adding rows to the
 * first table of the Structure passed in, and optionally adding a per-sensor summary table and a
 * comparison chart. The main getReport reads server and object settings and gathers operations
 * from every fuel distribution sensor of the object. Level sensors get their refuelings and drains
 * from the reports manager, while distribution counters have their increments grouped into
 * operations here. All operations are then sorted by time and written one row each, with driver
 * and address. With receipt control on, each distribution is matched through RFID data to a
 * recipient object, and that recipient's own refueling is compared with the distributed volume.
 * getDriverName, GetRecipientObject, GetRecipientRefueling and getFuelLevelOnTime are helpers used
 * from the row loop, and distributions are also handed back as data through an out list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Web;
using System.Globalization;
using NORTALIN.Sensors;
using NORTALIN.Reference;
using System.Data;
using NORTALIN.ReportStructure;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Отчет о раздаче топлива: заправки и раздачи по датчикам объекта
    /// </summary>
    public class FuelDistributionReport
    {
        /// <summary>
        /// Создает отчет о заправках / раздачах для объекта obj_uid и периода
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="obj_uid"></param>
        /// <param name="sess"></param>
        /// <param name="report"></param>
        /// <param name="OM"></param>
        /// <param name="diff_chart"></param>
        /// <param name="speed_chart"></param>
        /// <param name="ign_chart"></param>
        /// <returns></returns>
        public static Structure getReport(
            FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, bool diff_chart = false,
            bool speed_chart = false, bool ign_chart = false, bool group_by_sensors = false, bool controlRecieveFuel = false, bool showSensorInfo = false)
        {
            // Convenience overload: the callee's out assignment replaces this list, and the result
            // is discarded, so callers receive only the report.
            List<FuelDistributionOperation> distrOper = new List<FuelDistributionOperation>();
            return getReport(worker, start, stop, obj_uid, sess, report, OM, diff_chart, speed_chart, ign_chart, group_by_sensors, controlRecieveFuel, showSensorInfo, out distrOper);
        }

        /// <summary>
        /// Создает отчет о заправках / раздачах для объекта obj_uid и периода
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="obj_uid"></param>
        /// <param name="sess"></param>
        /// <param name="report"></param>
        /// <param name="OM"></param>
        /// <param name="diff_chart"></param>
        /// <param name="speed_chart"></param>
        /// <param name="ign_chart"></param>
        /// <returns></returns>
        public static Structure getReport(
            FMWork worker, DateTime start, DateTime stop, ulong obj_uid, fmSession sess, Structure report, ObjectsManager OM, bool diff_chart,
            bool speed_chart, bool ign_chart, bool group_by_sensors, bool controlRecieveFuel, bool showSensorInfo, out List<FuelDistributionOperation> distrOper)
        {
            // Assigned before anything else so the out list exists even when the method returns
            // early (unknown object, no fuel sensors) or when an exception is caught and logged
            // below.
            distrOper = new List<FuelDistributionOperation>();
            // Defaults: MinStopTime is the minimum stop length in seconds for the stops query.
            // drtTimeSeconds is the idle gap in seconds that closes a counter-based distribution.
            // drtMinDelta is the increment at or below which a counter sample is treated as zero.
            // rfidSeconds moves the start of the RFID search window earlier.
            int MinStopTime = 300;
            int drtTimeSeconds = 60;
            double drtMinDelta = 0;
            double rfidSeconds = 0;
            // Column widths in pixels; their count also serves as the colspan of full-width rows,
            // so it has to match the number of data columns: 8 normally, 14 when receipt control
            // adds the recipient sub-columns.
            List<int> width_list = new List<int>() { 150, 70, 80, 70, 90, 110, 160, 160 };
            // Receipt control needs 14 columns, so the page switches to landscape and the first
            // and recipient columns are narrowed.
            if (controlRecieveFuel)
            {
                report.land_scape = true;
                width_list = new List<int>() { 130, 70, 80, 70, 90, 110, 160, 120, 100, 100, 100, 100, 100, 140 };
            }
            // Sum of the widths, used for the header style and the chart width; the default list
            // gives 890 and the receipt-control list gives 1470.
            int total_width = 0;
            foreach (int w in width_list)
                total_width += w;

            // Geocoding client, used in the row loop to turn operation coordinates into addresses
            // in the session language.
            FMAclient client = new FMAclient(worker, sess.Current_company, sess.Lang);
            try
            {
                //Сброс максимального времени простоя, меньше которого слив или заправка сливается или не будет учтена
                bool logDistrHours = true;
                // logDistrHours stays true unless the server sets a usable nonzero
                // distribTimeSeconds; while it is true, each counter sensor may override the gap
                // with its own distribTimeSeconds property.
                string distribTimeSeconds = worker.SelectField("f_server_properties", "value", "key=distribTimeSeconds", "");
                if (!string.IsNullOrEmpty(distribTimeSeconds))
                {
                    // A non-numeric value or 0 falls back to 60 seconds and leaves sensor
                    // overrides enabled; any other parsed value, e.g. 120, becomes the gap and
                    // disables the per-sensor override.
                    if (!Int32.TryParse(distribTimeSeconds, out drtTimeSeconds))
                        drtTimeSeconds = 60;
                    else
                        if (drtTimeSeconds == 0) drtTimeSeconds = 60;
                        else logDistrHours = false;
                }

                // distribMinDelta: counter increments not above this value are zeroed; an
                // unparsable value leaves 0, so only zero and negative increments are dropped.
                string drtMinDeltaS = worker.SelectField("f_server_properties", "value", "key=distribMinDelta", "");
                if (!string.IsNullOrEmpty(drtMinDeltaS))
                {
                    if (!NORTALIN.Web.WebStatic.StrToDbl(drtMinDeltaS, out drtMinDelta))
                        drtMinDelta = 0;
                }

                // distribRfidSeconds: how many seconds before an operation's start RFID readings
                // are still taken into account when looking up the driver.
                string rfidSecondsS = worker.SelectField("f_server_properties", "value", "key=distribRfidSeconds", "");
                if (!string.IsNullOrEmpty(rfidSecondsS))
                {
                    if (!NORTALIN.Web.WebStatic.StrToDbl(rfidSecondsS, out rfidSeconds))
                        rfidSeconds = 0;
                }

                // For an unknown object the report comes back unchanged, without even an
                // object-name row.
                FObject obj = OM.getObject(obj_uid);
                if (obj == null) return report;
                string obj_name = obj.object_name;

                try
                {
                    // The object setting is in minutes and is converted to seconds, e.g. 10
                    // becomes 600; when it is missing or not numeric the exception is swallowed
                    // and 300 stays.
                    MinStopTime = Convert.ToInt32(obj.ObjectProperties["min_stop_time"]) * 60;
                }
                catch
                {

                }
                // Minutes added on both sides of a distribution when looking for the recipient
                // object and its refueling; defaults to 30 when unset or unparsable.
                double fuelRecipientInt = 30;
                string fuelRecInterval = worker.SelectField("f_server_properties", "value", "key=fuelRecipientInterval", "");
                if (!string.IsNullOrEmpty(fuelRecInterval))
                {
                    if (!NORTALIN.Web.WebStatic.StrToDbl(fuelRecInterval, out fuelRecipientInt))
                        fuelRecipientInt = 30;
                }
                Table table = new Table();

                // A new table with header is built when a chart or sensor summary is requested or
                // the report has no items yet; otherwise this object's rows are appended to the
                // table already at items[0], which lets several objects share one table across
                // calls.
                bool get_header = false;
                if (diff_chart) get_header = true;
                else if (report.items.Count == 0) get_header = true;
                if (showSensorInfo)
                    get_header = true;
                // Header creation also sets the report title and period text; in the append case
                // these are left as the first call set them.
                if (get_header)
                {
                    table.style.font_color = "#4c4c4c";
                    table.header = 1;

                    CSSStyle style = new CSSStyle();
                    style.font_color = "#4c4c4c"; style.font_bold = true;
                    style.width = total_width;

                    TableRow row = new TableRow(new List<string>() {
                            WebStatic.lang.translate("Date",sess.Lang),
                            WebStatic.lang.translate("LevelBefore",sess.Lang),
                            WebStatic.lang.translate("Refueling",sess.Lang),
                            WebStatic.lang.translate("Distribution",sess.Lang),
                            WebStatic.lang.translate("LevelAfter",sess.Lang),
                            WebStatic.lang.translate("Sensor",sess.Lang),
                            WebStatic.lang.translate("Driver",sess.Lang),
                            WebStatic.lang.translate("Address",sess.Lang)
                        }, style);
                    // Receipt control uses a two-row header: the first row's FuelRecipient cell
                    // spans the seven recipient sub-columns, and every other first-row cell spans
                    // both rows.
                    if (controlRecieveFuel)
                    {
                        row = new TableRow(new List<string>() {
                            WebStatic.lang.translate("Date",sess.Lang),
                            WebStatic.lang.translate("LevelBefore",sess.Lang),
                            WebStatic.lang.translate("Refueling",sess.Lang),
                            WebStatic.lang.translate("Distribution",sess.Lang),
                            WebStatic.lang.translate("LevelAfter",sess.Lang),
                            WebStatic.lang.translate("Sensor",sess.Lang),
                            WebStatic.lang.translate("FuelRecipient",sess.Lang),
                            WebStatic.lang.translate("Address",sess.Lang),
                        }, style);
                        // Cell 6 of the first row is FuelRecipient; with colspan 7 and the row2
                        // cells below it, the header covers 7 + 7 = 14 columns, matching the 14
                        // widths.
                        row.cells[6].style.colspan = 7;
                        row.cells[0].style.rowspan = 2;
                        row.cells[1].style.rowspan = 2;
                        row.cells[2].style.rowspan = 2;
                        row.cells[3].style.rowspan = 2;
                        row.cells[4].style.rowspan = 2;
                        row.cells[5].style.rowspan = 2;
                        row.cells[7].style.rowspan = 2;
                        table.rows.Add(row);
                        TableRow row2 = new TableRow(new List<string>() {
                            WebStatic.lang.translate("Driver",sess.Lang),
                            WebStatic.lang.translate("Object",sess.Lang),
                            WebStatic.lang.translate("LevelBefore",sess.Lang),
                            WebStatic.lang.translate("Refueling",sess.Lang),
                            WebStatic.lang.translate("LevelAfter",sess.Lang),
                            WebStatic.lang.translate("DeltaLiters",sess.Lang),
                            WebStatic.lang.translate("DeltaPercent",sess.Lang),
                        }, style);
                        table.rows.Add(row2);
                    }
                    else
                        table.rows.Add(row);
                    // The table is registered as a report item here, so later calls with
                    // get_header false find it at items[0].
                    report.items.Add(new itemClass(table));

                    // Period bounds are stored in UTC and shifted by the session time zone in
                    // hours for display, followed by the GMT suffix text.
                    report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) +
                        " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
                    report.rep_name = WebStatic.lang.translate("FuelDistributionReport", sess.Lang);

                }
                else
                    table = report.items[0].table;

                // Full-width style for the object-name row; later reused for sensor-name rows when
                // grouping by sensor.
                CSSStyle object_name_style = new CSSStyle();
                object_name_style.colspan = width_list.Count; object_name_style.bg_color = "#D7E4F2";
                object_name_style.font_size = "14";
                object_name_style.width = total_width;

                // Each object's block begins with its name row, so rows of several objects in one
                // table stay apart.
                table.rows.Add(new TableRow(new List<string>() { obj_name }, object_name_style));
                // The size is cleared after the object row is built, before the same style object
                // is reused for sensor-name rows.
                object_name_style.font_size = string.Empty;

                // Fuel sensors used by this report; both tank level sensors and distribution
                // counters (isFuelDRT) come from this list.
                List<Fsensor> fsensors = obj.reports_manager.getFuelDistribSensor();

                // Without any fuel sensor the object gets a single pink notice row and nothing
                // else is computed.
                if (fsensors == null || fsensors.Count == 0)
                {
                    CSSStyle no_sensor_info = new CSSStyle();
                    no_sensor_info.colspan = width_list.Count;
                    no_sensor_info.font_size = "12";
                    no_sensor_info.bg_color = CSSStyle.colorToHex(System.Drawing.Color.LightPink);
                    table.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoFuelSensor", sess.Lang) }, no_sensor_info));
                    return report;
                }

                // When the object has both counter and level sensors and rows are not grouped by
                // sensor, level-sensor drains are kept out of the table so that the counters alone
                // report the distributions; they still count in the sensor summary.
                bool drainsOperGroup = true;
                bool isDRT = false;
                bool isNotDRT = false;
                for (int k = 0; k < fsensors.Count; k++)
                {
                    if (fsensors[k].isFuelDRT())
                        isDRT = true;
                    else
                        isNotDRT = true;
                }
                if (isNotDRT && isDRT && !group_by_sensors)
                    drainsOperGroup = false;

                // Empty instances rather than null, so later loops over track and stops see zero
                // items when the object has no GPS sensor.
                ApiTrack track = new ApiTrack();
                ApiStops stops = new ApiStops();

                Fsensor gps_sensor = obj.reports_manager.getSensor4Report("gps");

                if (gps_sensor != null)
                {
                    track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                    // The stops query receives the minimum stop length in seconds, e.g.
                    // "stops=300".
                    stops = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + MinStopTime.ToString());
                }

                // Motohours sensor; its data (ah) is fetched once, on the first level sensor, and
                // passed to every drain search.
                Fsensor fuel_motohours = obj.reports_manager.getSensor4Report("motohours");
                ApiRepDI ah = null;


                // rd collects operations from all sensors before sorting and output.
                List<ReportsManager.RefulDrain> rd = new List<ReportsManager.RefulDrain>();

                // Sensor and object properties are parsed with a dot as decimal separator,
                // whatever the server culture.
                NumberFormatInfo nfi = new NumberFormatInfo();
                nfi.NumberDecimalSeparator = ".";

                // When true, counter-based distributions are kept only if they overlap a stop; a
                // missing or unparsable property means false.
                bool fuelingsOnlyOnParking = false;
                try
                {
                    string str1 = obj.ObjectProperties["fuelingsOnlyOnParking"];
                    if (String.IsNullOrEmpty(str1))
                        fuelingsOnlyOnParking = false;
                    else
                        fuelingsOnlyOnParking = Convert.ToBoolean(str1, nfi);
                }
                catch { }

                // panning_tank is the level series of the first level sensor, used to fill levels
                // for counter operations; tanksLevel maps sensor ids to any series with data, for
                // the chart.
                ApiParamValues panning_tank = null;
                Hashtable tanksLevel = new Hashtable();

                ///Список заправок первого датчика уровня
                List<ReportsManager.RefulDrain> reportList = null;

                // One summary entry per sensor for the optional summary table, in sensor order.
                List<SensorPeriodInfo> sensorPeriodInfoList = new List<SensorPeriodInfo>();

                //Сбор данных
                for (int i = 0; i < fsensors.Count; i++)
                {
                    // Tank level sensor: refuelings and drains are computed by the reports manager
                    // from the level graph.
                    if (!fsensors[i].isFuelDRT())
                    {
                        // Level graph for the period, requested with the session time zone offset.
                        ApiParamValues tank_vals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), fsensors[i]);
                        // Taken from the first level sensor even if its series is empty, in which
                        // case getFuelLevelOnTime later yields 0 levels.
                        if (panning_tank == null) panning_tank = tank_vals;
                        if (tank_vals.vals.Count > 0)
                            tanksLevel[fsensors[i].Sensor_id] = tank_vals;

                        // Refuelings always enter rd regardless of drainsOperGroup.
                        List<ReportsManager.RefulDrain> reportList2 = obj.reports_manager.getRefuelings(fsensors[i], tank_vals, track, stops);
                        if (reportList2 != null && reportList2.Count > 0)
                        {
                            rd.AddRange(reportList2);
                            // reportList keeps the first non-empty refueling list; the chart adds
                            // these volumes back to the counter curves.
                            if (reportList == null) reportList = reportList2;
                        }

                        // Start and stop levels are the first and last samples of the series, or 0
                        // when the sensor has no data.
                        SensorPeriodInfo sensorPeriodInfo = new SensorPeriodInfo() {
                            sensorId = fsensors[i].sensor_id,
                            startLevel = (tank_vals.vals.Count > 0 ? tank_vals.vals[0].val : 0),
                            stopLevel = (tank_vals.vals.Count > 0 ? tank_vals.vals[tank_vals.vals.Count - 1].val : 0),
                            sensorName = fsensors[i].SensorName,
                        };

                        // deltaLevel is consumption over the period: start minus stop plus
                        // refueled volume, e.g. 200 − 150 + 100 = 150 litres.
                        sensorPeriodInfo.deltaLevel = 
                            sensorPeriodInfo.startLevel - sensorPeriodInfo.stopLevel + (reportList2 != null ? reportList2.Sum(x => x.value) : 0);

                        if (fuel_motohours != null && ah == null)
                        {
                            ah = (ApiRepDI)obj.reports_manager.getReportData(start, stop, "motohours", "motohours;dtz=" + sess.Time_zone.ToString());
                        }
                        // summOperations adds drains whether or not they are added to rd, so the
                        // summary compares consumption with all detected drains.
                        List<ReportsManager.RefulDrain> reportList3 = obj.reports_manager.getDrains(fsensors[i], tank_vals, ah, track, stops);
                        if (reportList3 != null && reportList3.Count > 0)
                        {
                            sensorPeriodInfo.summOperations += reportList3.Sum(x => x.value);
                            if (drainsOperGroup)
                                rd.AddRange(reportList3);
                        }
                        sensorPeriodInfoList.Add(sensorPeriodInfo);
                    }
                    else
                    {
                        /// Сброс максимального времени простоя, при котором учитывается расход/заправка в настройках сенсоров
                        if (logDistrHours)
                        {
                            // Per-sensor override, used only when the server value did not disable
                            // it; a missing, non-numeric or non-positive property keeps the
                            // current value.
                            int drtTimeSeconds1 = 0;
                            try
                            {
                                drtTimeSeconds1 = Convert.ToInt32(fsensors[i].SensorProperties["distribTimeSeconds"], nfi);
                            }
                            catch { }
                            if (drtTimeSeconds1 > 0)
                                drtTimeSeconds = drtTimeSeconds1;
                        }
                        // Guards against a zero gap, which would close an operation on every zero
                        // sample.
                        if (drtTimeSeconds == 0) drtTimeSeconds = 60;
                        // Counter series: each sample holds the amount dispensed since the
                        // previous one, not a tank level.
                        ApiParamValues drt_vals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graphrt_distr", "graphrt_distr", fsensors[i]);
                        int sensorMaxDistribInterval = 0;
                        // Maximum allowed time between two samples; a larger gap closes the
                        // current operation at once. An unparsable or missing value leaves 0,
                        // which disables the check.
                        Int32.TryParse(fsensors[i].getSensorsProperty("maxDistribInterval"), out sensorMaxDistribInterval);
                        // Accumulated volumes must be strictly greater than this to become an
                        // operation; default 10, kept if the property is missing or unparsable.
                        double minDrainValue = 10;
                        try
                        {
                            minDrainValue = Convert.ToDouble(fsensors[i].SensorProperties["minDrainValue"], nfi);
                        }
                        catch
                        {

                        }
                        // Grouping state: loc_val is the volume being accumulated, last_val marks
                        // that the previous sample opened a zero gap, change_time is when that gap
                        // began, and real_start_time/real_end_time are the first and last positive
                        // samples of the operation.
                        double loc_val = 0;
                        bool last_val = false;
                        DateTime change_time = DateTime.MinValue;
                        DateTime real_start_time = DateTime.MinValue;
                        DateTime real_end_time = DateTime.MinValue;
                        if (drt_vals.vals.Count > 0)
                            tanksLevel[fsensors[i].Sensor_id] = drt_vals;

                        SensorPeriodInfo sensorPeriodInfo = new SensorPeriodInfo()
                        {
                            sensorId = fsensors[i].sensor_id,
                            sensorName = fsensors[i].SensorName,
                            isDRT = true
                        };

                        // Example with 60 s sampling, gap 60 s and minDrainValue 10: values 8, 8,
                        // 0 accumulate 16 from t0; at t2 the gap starts at t1, lasts 60 s, and an
                        // operation of 16 from t0 to t1 is emitted.
                        for (int j = 0; j < drt_vals.vals.Count; j++)
                        {
                            double dif_val = drt_vals.vals[j].val;
                            int halts = 0;
                            // halts is the time in seconds to the next sample; it stays 0 for the
                            // last sample, so the interval check never fires there.
                            if (j + 1 < drt_vals.vals.Count)
                            {
                                TimeSpan t1 = drt_vals.vals[j + 1].time - drt_vals.vals[j].time;
                                halts = (int)t1.TotalSeconds;
                            }
                            bool dephesSensorChange = false;
                            // dephesSensorChange forces the current operation to close when the
                            // next sample is further away than maxDistribInterval.
                            if (sensorMaxDistribInterval > 0 && halts > 0)
                            {
                                if (halts > sensorMaxDistribInterval) dephesSensorChange = true;
                            }
                            // Small or negative increments are treated as no flow.
                            if (dif_val <= drtMinDelta)
                            {
                                dif_val = 0;
                            }
                            // deltaLevel sums every kept increment, including those that never
                            // form an operation above minDrainValue.
                            sensorPeriodInfo.deltaLevel += dif_val;
                            // The gap branch runs on a zero sample, on the last sample, on a
                            // positive sample right after a zero (last_val), or on a forced close;
                            // otherwise, for continuous flow, the else branch just accumulates.
                            if (!(dif_val != 0 && j != drt_vals.vals.Count - 1) || (dif_val > 0 && last_val) || dephesSensorChange)
                            {
                                // On the last sample or a forced close the current increment
                                // belongs to the operation being closed, and its time becomes the
                                // end.
                                if (j == drt_vals.vals.Count - 1 || dephesSensorChange)
                                {
                                    loc_val += dif_val;
                                    real_end_time = drt_vals.vals[j].time;
                                }
                                // The first zero after flow starts the gap, timed from the
                                // previous sample, i.e. the last time flow was seen.
                                if (!last_val)
                                {
                                    last_val = true;
                                    if (j > 0)
                                        change_time = drt_vals.vals[j - 1].time;
                                    else
                                        change_time = drt_vals.vals[j].time;
                                }
                                if (dif_val > 0 && real_start_time == DateTime.MinValue)
                                    real_start_time = drt_vals.vals[j].time;
                                // After a close change_time is MinValue, so the gap length is
                                // forced to 0 and further zeros do not emit again until new flow
                                // appears.
                                TimeSpan ts1 = drt_vals.vals[j].time - change_time;
                                if (change_time == DateTime.MinValue) ts1 = new TimeSpan();
                                // The operation closes once the gap has lasted at least
                                // drtTimeSeconds, at the end of the data, or on a forced close.
                                if (ts1.TotalSeconds >= drtTimeSeconds || j == drt_vals.vals.Count - 1 || dephesSensorChange)
                                {
                                    if (loc_val > minDrainValue)
                                    {
                                        ReportsManager.RefulDrain drain = new ReportsManager.RefulDrain();
                                        drain.is_drt_sensor = true;
                                        drain.drain = true;
                                        drain.dt = real_start_time;
                                        // Coordinates come from the first track point at or after
                                        // the operation start; with no such point lat and lon stay
                                        // 0.
                                        if (track != null)
                                        {
                                            //ищем подходящие координаты из трека
                                            for (int ii = 0; ii < track.coords.Count; ii++)
                                            {
                                                if (track.coords[ii].dt >= drain.dt)
                                                {
                                                    drain.lat = track.coords[ii].lat;
                                                    drain.lon = track.coords[ii].lon;
                                                    break;
                                                }
                                            }
                                        }
                                        // The stop time is the last positive sample if one was
                                        // recorded, otherwise the current sample, and at least the
                                        // start time.
                                        drain.start_dt = real_start_time;
                                        drain.stop_dt = drt_vals.vals[j].time;
                                        if (real_end_time != DateTime.MinValue)
                                            drain.stop_dt = real_end_time;
                                        if (drain.stop_dt == DateTime.MinValue)
                                            drain.stop_dt = drain.start_dt;
                                        drain.value = loc_val;
                                        drain.sensor_name = fsensors[i].SensorName;
                                        drain.sensorId = fsensors[i].sensor_id;
                                        bool addDRT = true;

                                        // The stop check runs when parking is required or the
                                        // operation has no coordinates; in the latter case it is
                                        // used only to borrow the stop's position.
                                        if (fuelingsOnlyOnParking || drain.lat == 0)
                                        {
                                            addDRT = false;
                                            if (stops != null)
                                            {
                                                // Each condition tests a different overlap between
                                                // the operation interval and the stop interval [dt,
                                                // dt + duration]; any overlap accepts the operation.
                                                for (int k = 0; k < stops.stops.Count; k++)
                                                {
                                                    if ((stops.stops[k].dt >= drain.start_dt && stops.stops[k].dt < drain.stop_dt))
                                                        addDRT = true;
                                                    if ((stops.stops[k].dt.AddSeconds(stops.stops[k].duration) > drain.start_dt &&
                                                         stops.stops[k].dt.AddSeconds(stops.stops[k].duration) <= drain.stop_dt))
                                                        addDRT = true;
                                                    if ((drain.start_dt >= stops.stops[k].dt && drain.stop_dt <= stops.stops[k].dt.AddSeconds(stops.stops[k].duration)))
                                                        addDRT = true;
                                                    if ((stops.stops[k].dt >= drain.start_dt && stops.stops[k].dt.AddSeconds(stops.stops[k].duration) <= drain.stop_dt))
                                                        addDRT = true;
                                                    if ((drain.start_dt >= stops.stops[k].dt && drain.start_dt <= stops.stops[k].dt.AddSeconds(stops.stops[k].duration)) ||
                                                        drain.stop_dt >= stops.stops[k].dt && drain.stop_dt <= stops.stops[k].dt.AddSeconds(stops.stops[k].duration))
                                                        addDRT = true;
                                                    // The first overlapping stop ends the search and
                                                    // gives its coordinates when the operation had none.
                                                    if (addDRT)
                                                    {
                                                        if (drain.lat == 0)
                                                        {
                                                            drain.lat = stops.stops[k].lat;
                                                            drain.lon = stops.stops[k].lon;
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                            // Without the parking requirement the operation is
                                            // kept whether or not a stop matched.
                                            if (!fuelingsOnlyOnParking)
                                                addDRT = true;
                                        }
                                        if (addDRT)
                                        {
                                            // Only accepted operations reach the table and the
                                            // sensor's operation total.
                                            rd.Add(drain);
                                            sensorPeriodInfo.summOperations += drain.value;
                                        }
                                    }
                                    // Reset after every close, even when the volume was too small
                                    // and nothing was added.
                                    change_time = DateTime.MinValue;
                                    real_start_time = DateTime.MinValue;
                                    loc_val = 0;
                                }
                                // A positive sample after a zero gap shorter than drtTimeSeconds
                                // continues the same operation, so brief pauses do not split one
                                // distribution; on a forced close the value already went into the
                                // closed operation and is not added again.
                                if (dif_val > 0 && last_val)
                                {
                                    if (!dephesSensorChange)
                                    {
                                        loc_val += dif_val;
                                        if (real_start_time == DateTime.MinValue)
                                            real_start_time = drt_vals.vals[j].time;
                                    }
                                    last_val = false;
                                    change_time = DateTime.MinValue;
                                }
                            }
                            else
                            {
                                // Continuous flow: the volume is added and any pending gap
                                // cancelled.
                                loc_val += dif_val;
                                if (real_start_time == DateTime.MinValue)
                                    real_start_time = drt_vals.vals[j].time;

                                last_val = false;
                                change_time = DateTime.MinValue;
                            }
                            // real_end_time always follows the latest positive sample, so an
                            // operation ends at its last flow, not at the sample that closed it.
                            if (dif_val > 0)
                            {
                                real_end_time = drt_vals.vals[j].time;
                            }
                        }

                        sensorPeriodInfoList.Add(sensorPeriodInfo);

                    }
                }

                // One time-ordered list across all sensors; OrderBy is stable, so equal times keep
                // their collection order.
                rd = rd.OrderBy(x => x.dt).ToList();

                // Without grouping a single pass writes all operations; with grouping each sensor
                // gets its own name row, rows and totals.
                int total_cnt = 1;
                if (group_by_sensors) total_cnt = fsensors.Count;
                for (int cnt = 0; cnt < total_cnt; cnt++)
                {
                    double sum_refuels = 0;
                    double sum_drains = 0;
                    double sum_refuels_receiver = 0;
                    List<ReportsManager.RefulDrain> list = rd;
                    if (group_by_sensors)
                    {
                        // Filters by sensor id; operations of a sensor appear only under that
                        // sensor's block.
                        list = rd.Where(x => x.sensorId == fsensors[cnt].sensor_id).ToList();
                        table.rows.Add(new TableRow(new List<string> { fsensors[cnt].SensorName }, object_name_style));
                    }
                    for (int i = 0; i < list.Count; i++)
                    {

                        //заполняем start_level и stop_level
                        if (list[i].is_drt_sensor && panning_tank != null)
                        {
                            // Counter operations carry no levels of their own, so the first level
                            // sensor's samples within 60 s of start and stop are used, giving 0
                            // when none is close.
                            list[i].start_level = getFuelLevelOnTime(list[i].start_dt, panning_tank);
                            list[i].stop_level = getFuelLevelOnTime(list[i].stop_dt, panning_tank);
                        }

                        //получаем адрес точки
                        string address = "";
                        // Reverse geocoding only when both coordinates are nonzero.
                        if (list[i].lat != 0 && list[i].lon != 0)
                            address = client.getAddress(list[i].lat, list[i].lon, true);
                        // For a failed or empty lookup the last GPS position at the operation stop
                        // is used, and the operation takes those coordinates so the click data
                        // below points to the same place.
                        if (address == "Не определен" || string.IsNullOrEmpty(address))
                        {
                            NORTALIN.Sensors.GPSinfo g = (NORTALIN.Sensors.GPSinfo)obj.reports_manager.getReportData(list[i].stop_dt, list[i].stop_dt, "prevgpsinfo", "prevgpsinfo");
                            if (g != null)
                            {
                                address = client.getAddress(g.lat, g.lon);
                                list[i].lat = g.lat;
                                list[i].lon = g.lon;
                            }
                        }

                        string last_rfid = "";
                        ulong receiverId = 0;
                        // Drivers are looked up from rfidSeconds before the start to the stop; the
                        // RFID found and a possible recipient object id come back through the out
                        // values.
                        string driver = getDriverName(worker, obj, list[i].start_dt.AddSeconds(-rfidSeconds), list[i].stop_dt, controlRecieveFuel, out last_rfid, out receiverId);

                        // Level columns stay blank when both levels are 0 or less; the volume goes
                        // to the refueling or the distribution column depending on the drain flag.
                        TableRow row = new TableRow(new List<string>() {
                        worker.GetCultureDateTime(list[i].dt.AddHours(sess.Time_zone), sess.Lang),
                        (list[i].start_level > 0 || list[i].stop_level > 0 ? Math.Round(list[i].start_level,1).ToString() : ""),
                        (!list[i].drain ? Math.Round(list[i].value,1).ToString() : ""),
                        (list[i].drain ? Math.Round(list[i].value,1).ToString() : ""),
                        (list[i].start_level > 0 || list[i].stop_level > 0 ? Math.Round(list[i].stop_level,1).ToString() : ""),
                        list[i].sensor_name, driver, address},
                                new CSSStyle()
                            );

                        // Receipt control without a recipient match: six blank recipient cells
                        // keep the 14-column layout.
                        if (controlRecieveFuel)
                        {
                            row = new TableRow(new List<string>() {
                        worker.GetCultureDateTime(list[i].dt.AddHours(sess.Time_zone), sess.Lang),
                        (list[i].start_level > 0 || list[i].stop_level > 0 ? Math.Round(list[i].start_level,1).ToString() : ""),
                        (!list[i].drain ? Math.Round(list[i].value,1).ToString() : ""),
                        (list[i].drain ? Math.Round(list[i].value,1).ToString() : ""),
                        (list[i].start_level > 0 || list[i].stop_level > 0 ? Math.Round(list[i].stop_level,1).ToString() : ""),
                        list[i].sensor_name, driver,"","","","","","", address },
                                new CSSStyle()
                            );
                        }
                        // Empty refueling with value 0, so rows and totals still work when no
                        // recipient is found.
                        ReportsManager.RefulDrain receiverData = new ReportsManager.RefulDrain();
                        FObject receiver = null;
                        // Default 100 percent stands for "nothing matched" in the output list when
                        // receipt control is off or no comparison is possible.
                        int deltaPercent = 100;
                        if (controlRecieveFuel && list[i].drain)
                        {
                            // A recipient from the park mapping takes precedence; otherwise the
                            // object bound to the driver RFID fuelRecipientInt minutes after the
                            // distribution ends is used.
                            if (receiverId == 0)
                                receiver = GetRecipientObject(worker, last_rfid, list[i].stop_dt.AddMinutes(fuelRecipientInt));
                            else
                            {
                                receiver = new FObject(worker, receiverId, true, "ru-ru", null);
                                if (receiver != null && receiver.oid != 0)
                                    receiver.SetWorkReport();
                            }
                            // The recipient's refuelings are searched from interval minutes before
                            // the start to interval minutes after the stop, choosing the one
                            // nearest to the distribution time.
                            if (receiver != null)
                                receiverData = GetRecipientRefueling(worker, receiver, list[i].start_dt.AddMinutes(-fuelRecipientInt), list[i].stop_dt.AddMinutes(fuelRecipientInt), sess.Time_zone, sess.Lang, list[i].dt);

                            double deltaL = list[i].value;
                            // Example: 100 distributed and 95 received gives dd 100, delta 5, 5
                            // percent and 5 litres; if only one side is 0, the row shows 100
                            // percent and the distributed volume as delta.
                            if (receiverData.value > 0 && list[i].value > 0)
                            {
                                double dd = Math.Max(receiverData.value, list[i].value);
                                double delta = Math.Abs(receiverData.value - list[i].value);
                                deltaPercent = (int)Math.Round((double)(delta * 100) / (double)dd, 0);
                                deltaL = delta;
                            }
                            // Both sides zero count as a perfect match, 0 percent.
                            if (receiverData.value == 0 && list[i].value == 0)
                                deltaPercent = 0;

                            // Full 14-cell row; recipient levels are blank when both are 0 or
                            // less, but the received volume is always shown.
                            row = new TableRow(new List<string>() {
                        worker.GetCultureDateTime(list[i].dt.AddHours(sess.Time_zone), sess.Lang),
                        (list[i].start_level > 0 || list[i].stop_level > 0 ? Math.Round(list[i].start_level,1).ToString() : ""),
                        (!list[i].drain ? Math.Round(list[i].value,1).ToString() : ""),
                        (list[i].drain ? Math.Round(list[i].value,1).ToString() : ""),
                        (list[i].start_level > 0 || list[i].stop_level > 0 ? Math.Round(list[i].stop_level,1).ToString() : ""),
                        list[i].sensor_name, driver, (receiver == null) ? "" : receiver.object_name,
                        (receiverData.start_level > 0 || receiverData.stop_level > 0 ? Math.Round(receiverData.start_level,1).ToString() : ""),
                        Math.Round(receiverData.value,1).ToString(),
                        (receiverData.start_level > 0 || receiverData.stop_level > 0 ? Math.Round(receiverData.stop_level,1).ToString() : ""),
                        Math.Round(deltaL,1).ToString(),
                        deltaPercent.ToString(), address},
                                new CSSStyle()
                            );
                            // Received volumes add up only for drains under receipt control.
                            sum_refuels_receiver += receiverData.value;
                        }


                        // Click data lists longitude before latitude, both rounded to 5 digits but
                        // printed with 6 decimals in invariant-style en-US format, followed by the
                        // column count.
                        if (list[i].lon != 0)
                        {
                            row.clickData = String.Format("'parking','{0}','{1}','{2}','{3}'", obj_uid, Math.Round(list[i].lon, 5).ToString("0.000000", new CultureInfo("en-US")),
                                Math.Round(list[i].lat, 5).ToString("0.000000", new CultureInfo("en-US")), width_list.Count);
                        }
                        table.rows.Add(row);

                        // Drains and refuelings are summed separately for the totals row.
                        if (list[i].drain) sum_drains += list[i].value;
                        else sum_refuels += list[i].value;

                        // Every drain goes into the out list, with receiver fields left as
                        // defaults (0 volume, 100 percent) when receipt control is off or nothing
                        // matched.
                        if (list[i].drain)
                        {
                            FuelDistributionOperation distrOperData = new FuelDistributionOperation()
                            {
                                distributorId = obj_uid,
                                deltaPercent = deltaPercent,
                                distribVolume = list[i].value,
                                driverName = driver,
                                driverRfid = last_rfid,
                                endDistribDate = list[i].stop_dt,
                                receivedVolume = receiverData.value,
                                receiverId = receiver == null ? 0 : receiver.oid,
                                sensorId = list[i].sensorId,
                                sensorName = list[i].sensor_name,
                                startDistribDate = list[i].start_dt,
                                distributorName = obj.object_name,
                                receiverName = receiver == null ? "" : receiver.object_name,
                                address = address,
                                lat = list[i].lat,
                                lon = list[i].lon,
                                startFuelLevel = list[i].start_level,
                                stopFuelLevel = list[i].stop_level,
                            };
                            distrOper.Add(distrOperData);
                        }
                    }

                    // Totals row for the current block, one per sensor when grouping.
                    CSSStyle bold = new CSSStyle();
                    bold.font_bold = true;
                    TableRow summ_row = new TableRow(new List<string>() {
                        WebStatic.lang.translate("InTotal",sess.Lang),"",
                        Math.Round(sum_refuels,1).ToString(),
                        Math.Round(sum_drains,1).ToString(),
                        "","","",""
                    }, bold);
                    if (controlRecieveFuel)
                    {
                        int deltaPercent = 100;
                        // The litre difference is always the absolute difference of totals, while
                        // the percent follows the same rules as single rows.
                        double deltaL = Math.Abs(sum_refuels_receiver - sum_drains);
                        if (sum_refuels_receiver > 0 && sum_drains > 0)
                        {
                            double dd = Math.Max(sum_refuels_receiver, sum_drains);
                            double delta = Math.Abs(sum_refuels_receiver - sum_drains);
                            deltaPercent = (int)Math.Round((double)(delta * 100) / (double)dd, 0);
                        }
                        if (sum_refuels_receiver == 0 && sum_drains == 0)
                            deltaPercent = 0;

                        summ_row = new TableRow(new List<string>() {
                        WebStatic.lang.translate("InTotal",sess.Lang),"",
                        Math.Round(sum_refuels,1).ToString(),
                        Math.Round(sum_drains,1).ToString(),
                        "","","","","",
                        Math.Round(sum_refuels_receiver,1).ToString(),
                        "",
                        Math.Round(deltaL,1).ToString(),
                        deltaPercent.ToString(),
                        "",
                    }, bold);
                    }
                    table.rows.Add(summ_row);

                    // Widths are applied after each block, so rows added in this pass also get
                    // them.
                    table.setWidthToCells(width_list);
                }

                // Summary table with one row per sensor, added as a separate report item.
                if (showSensorInfo)
                {
                    List<int> width_list2 = new List<int>() { 180, 130, 130, 130, 130, 130 };
                    Table tableSensorInfo = new Table();
                    tableSensorInfo.style.font_color = "#4c4c4c";
                    tableSensorInfo.style.margin = "10 0 10 0";
                    tableSensorInfo.header = 1;

                    CSSStyle styleSensorInfo = new CSSStyle();
                    styleSensorInfo.font_color = "#4c4c4c"; styleSensorInfo.font_bold = true;
                    styleSensorInfo.width = width_list2.Sum();

                    CSSStyle object_name_style2 = new CSSStyle();
                    object_name_style2.colspan = width_list2.Count; object_name_style2.bg_color = "#D7E4F2";
                    object_name_style2.font_size = "14";
                    object_name_style2.width = width_list2.Sum();

                    // The title row uses the main table's full-width style.
                    tableSensorInfo.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("ConsolidSensorInfo",sess.Lang)}, object_name_style));
                    TableRow row = new TableRow(new List<string>() {
                            WebStatic.lang.translate("Sensor",sess.Lang),
                            WebStatic.lang.translate("LevelBefore",sess.Lang),
                            WebStatic.lang.translate("LevelAfter",sess.Lang),
                            WebStatic.lang.translate("TotalConsumption_l",sess.Lang),
                            WebStatic.lang.translate("FuelDistributionVolume",sess.Lang),
                            WebStatic.lang.translate("DeltaLiters",sess.Lang),
                        }, styleSensorInfo);
                    // The table is added as an item before its rows; rows added afterwards still
                    // appear because the same table object is referenced.
                    report.items.Add(new itemClass(tableSensorInfo));
                    tableSensorInfo.rows.Add(row);
                    foreach (var sensor in sensorPeriodInfoList)
                    {
                        // Counter sensors have no tank levels, so those cells stay blank.
                        TableRow row1 = new TableRow(new List<string>() {
                            sensor.sensorName,
                            (sensor.isDRT ? "" : Math.Round(sensor.startLevel,1).ToString()),
                            (sensor.isDRT ? "" : Math.Round(sensor.stopLevel, 1).ToString()),
                            Math.Round(sensor.deltaLevel,1).ToString(),
                            Math.Round(sensor.summOperations,1).ToString(),
                            Math.Abs(Math.Round(sensor.summOperations - sensor.deltaLevel,1)).ToString(),
                        }, new CSSStyle());
                        tableSensorInfo.rows.Add(row1);
                    }
                    tableSensorInfo.setWidthToCells(width_list2);
                }
                // Chart of level curves and counter-derived curves, plus optional speed and
                // ignition curves on extra y axes.
                if (diff_chart)
                {
                    // Whole hours only: a fractional time zone is truncated by the cast.
                    TimeSpan ts = new TimeSpan((int)sess.Time_zone, 0, 0);

                    // Colors are taken by curve index; from the 12th curve on the index fails, the
                    // exception is swallowed and the curve keeps its default color.
                    System.Drawing.Color[] colors_array = new System.Drawing.Color[]{System.Drawing.Color.Red, System.Drawing.Color.Green, System.Drawing.Color.Blue,
                        System.Drawing.Color.Aquamarine,System.Drawing.Color.LightGreen,System.Drawing.Color.Orange,
                        System.Drawing.Color.Black,System.Drawing.Color.Gray,System.Drawing.Color.Chocolate,System.Drawing.Color.Coral,
                        System.Drawing.Color.DeepPink
                    };


                    Graph gr = new Graph();
                    gr.height = 300;
                    gr.width = total_width - 50; gr.style.width = total_width - 50;
                    gr.style.margin = "20 0 0 0";
                    gr.name = WebStatic.lang.translate("ComparativeChart", sess.Lang);

                    /// Определение отправной точки расхода топлива
                    double startFuelLevel = 0;
                    // Starting level for the counter curves is the first sample of the first level
                    // sensor with data, or 0 if there is none.
                    for (int x = 0; x < fsensors.Count; x++)
                    {
                        if (!tanksLevel.ContainsKey(fsensors[x].Sensor_id)) continue;

                        if (fsensors[x].isFuelDRT())
                            continue;
                        ApiParamValues vals = (ApiParamValues)tanksLevel[fsensors[x].Sensor_id];
                        startFuelLevel = vals.vals[0].val;
                        break;
                    }

                    for (int j = 0; j < fsensors.Count; j++)
                    {
                        if (!tanksLevel.ContainsKey(fsensors[j].Sensor_id)) continue;

                        ApiParamValues vals1 = (ApiParamValues)tanksLevel[fsensors[j].Sensor_id];
                        GraphCurve curve = new GraphCurve();
                        curve.label = fsensors[j].SensorName;
                        try
                        {
                            // Color chosen by the number of curves already added.
                            curve.color = CSSStyle.colorToHex(colors_array[gr.curves.Count]);
                        }
                        catch { }

                        if (!fsensors[j].isFuelDRT())
                        {
                            for (int i = 0; i < vals1.vals.Count; i++)
                            {
                                // X values are milliseconds since 1970-01-01 shifted by the time
                                // zone, Y values rounded to 2 decimals.
                                curve.points_list.Add(new GraphPoint((vals1.vals[i].time - new DateTime(1970, 1, 1)).Add(ts).TotalMilliseconds,
                                    Math.Round(vals1.vals[i].val, 2)));
                            }
                            gr.addCurve(curve);
                        }
                        else
                        {
                            // vvv is the same object stored in tanksLevel, so its samples are
                            // overwritten in place; this happens after all table output has used
                            // the counter data.
                            ApiParamValues vvv = vals1;
                            vvv.vals[0].val = startFuelLevel;
                            // Turns increments into a falling level: with a start of 500 and
                            // increments 0, 10, 5 the curve becomes 500, 490, 485. The first
                            // sample's own increment is replaced by the start level.
                            for (int i = 1; i < vvv.vals.Count; i++)
                            {
                                vvv.vals[i].val = vvv.vals[i - 1].val - vvv.vals[i].val;
                            }

                            // Refuelings of the first level sensor raise every later point by the
                            // refueled volume (all_val if positive, else value), so the counter
                            // curve follows the tank after refills.
                            if (reportList != null && reportList.Count > 0)
                            {
                                for (int i = 0; i < reportList.Count; i++)
                                {
                                    for (int k = 0; k < vvv.vals.Count; k++)
                                    {
                                        if (vvv.vals[k].time > reportList[i].stop_dt)
                                            vvv.vals[k].val = vvv.vals[k].val + (reportList[i].all_val > 0 ? reportList[i].all_val : reportList[i].value);
                                    }
                                }
                            }

                            for (int i = 0; i < vvv.vals.Count; i++)
                            {
                                curve.points_list.Add(new GraphPoint((vvv.vals[i].time - new DateTime(1970, 1, 1)).Add(ts).TotalMilliseconds,
                                    Math.Round(vvv.vals[i].val, 2)));
                            }
                            gr.addCurve(curve);
                        }
                    }

                    // Y axis 1 holds fuel; speed and ignition take the next free axis numbers, 2
                    // and 3.
                    int ax_y = 2;
                    if (speed_chart)
                    {
                        // Speed is plotted only when the track has points, i.e. when a GPS sensor
                        // existed.
                        if (track != null && track.coords.Count > 0)
                        {
                            GraphCurve track_curve = new GraphCurve();
                            track_curve.label = WebStatic.lang.translate("sensor_speed_name", sess.Lang);
                            track_curve.yAxisNumber = ax_y; ax_y++;
                            try
                            {
                                track_curve.color = CSSStyle.colorToHex(colors_array[gr.curves.Count]);
                            }
                            catch { }
                            for (int i = 0; i < track.coords.Count; i++)
                            {
                                track_curve.points_list.Add(new GraphPoint((track.coords[i].dt - new DateTime(1970, 1, 1)).Add(ts).TotalMilliseconds,
                                    Math.Round(track.coords[i].speed, 2)));
                            }
                            gr.addCurve(track_curve);
                        }
                    }
                    if (ign_chart && fuel_motohours != null)
                    {
                        GraphCurve ign_curve = new GraphCurve();
                        ign_curve.label = WebStatic.lang.translate("sensor_ign_name", sess.Lang);
                        ign_curve.yAxisNumber = ax_y; ax_y++;
                        try
                        {
                            ign_curve.color = CSSStyle.colorToHex(colors_array[gr.curves.Count]);
                        }
                        catch { }
                        // Ignition values are read straight from the motohours sensor for the
                        // period, rounded to whole numbers.
                        ApiParamValues ignition = (ApiParamValues)fuel_motohours.GetSensorData(start, stop, "graph;dtz=" + sess.Time_zone.ToString());
                        for (int i = 0; i < ignition.vals.Count; i++)
                        {
                            ign_curve.points_list.Add(new GraphPoint((ignition.vals[i].time - new DateTime(1970, 1, 1)).Add(ts).TotalMilliseconds,
                                Math.Round(ignition.vals[i].val, 0)));
                        }
                        gr.addCurve(ign_curve);
                    }

                    // The chart is added only if it has at least one curve.
                    if (gr.curves.Count > 0)
                        report.items.Add(new itemClass(gr));

                }

            }
            catch (Exception ex)
            {
                // Any failure is logged with the object id and the report is returned with the
                // rows built so far.
                worker.AddError("getFuelDistributionReport. obj_uid=" + obj_uid.ToString(), ex);
            }
            return report;
        }

        /// <summary>
        /// Ищет объект для заправок с данным табельным, с подходящим временем
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="rfid">объекта</param>
        /// <param name="endPeriod">период в пределах действия</param>
        /// <returns>FObject или null</returns>
        static FObject GetRecipientObject(FMWork worker, string rfid, DateTime endPeriod)
        {
            // Finds which object the given RFID was bound to at endPeriod; no binding or object id
            // 0 yields null.
            fmDriverObj driverobj = fmDriverObj.LoadByDriverRFIDAndPeriod(worker, rfid, endPeriod);
            if (driverobj == null || driverobj.Object_id == 0) return null;
            // The object is loaded with the "ru-ru" language and prepared with SetWorkReport only
            // when its oid is nonzero.
            FObject obj = new FObject(worker, driverobj.Object_id, true, "ru-ru", null);
            if (obj != null && obj.oid != 0)
                obj.SetWorkReport();

            return obj;
        }

        /// <summary>
        /// Ищет заправки объекта в периоде start - stop
        /// Из нескольких заправок берет ближайшую ко времени раздачи
        /// </summary>
        static ReportsManager.RefulDrain GetRecipientRefueling(FMWork worker, FObject obj, DateTime start, DateTime stop, double timeZone, string lang, DateTime distributionTime)
        {
            // Empty result with value 0 is returned for a null object, no refuelings, an error, or
            // no refueling close enough.
            ReportsManager.RefulDrain res = new ReportsManager.RefulDrain();
            if (obj == null) return res;
            try
            {
                ReportConstructorHelper reportHelper = new ReportConstructorHelper(obj.reports_manager, lang);
                ReportPeriodInfo settings = new ReportPeriodInfo()
                {
                    begin_period = start,
                    end_period = stop
                };
                reportConstructorCell f_cell = new reportConstructorCell()
                {
                    name = "fuelings",
                    format = "d.ddd",
                };
                // Runs the report constructor's "fuelings" parameter over the window, which fills
                // reportHelper.fuelings.
                reportHelper.GetParameterValue(f_cell, ref settings, timeZone, "");
                List<ReportsManager.RefulDrain> list = reportHelper.fuelings;

                if (list == null || list.Count == 0) return res;
                // A single refueling is returned whatever its distance from the distribution time.
                if (list.Count == 1) return list[0];

                // With several refuelings only those within 36000 seconds of the distribution
                // count, and the nearest wins; ties keep the earlier one in list order.
                double diff_milisec = 36000;
                foreach (ReportsManager.RefulDrain rr in list)
                {
                    double dif = Math.Abs((distributionTime - rr.dt).TotalSeconds);
                    if (dif < diff_milisec)
                    {
                        diff_milisec = dif;
                        res = rr;
                    }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("GetRecipientRefueling", ex);
            }
            return res;
        }

        /// <summary>
        /// Возвращает уровень топлива в заданное время
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="fuel_dut_vals"></param>
        /// <returns></returns>
        static double getFuelLevelOnTime(DateTime dt, ApiParamValues fuel_dut_vals)
        {
            // Nearest sample within 60 seconds of dt; 0 when there is none or the series is null.
            int sec = 60;
            double res = 0;
            try
            {
                for (int i = 0; i < fuel_dut_vals.vals.Count; i++)
                    if (Math.Abs((fuel_dut_vals.vals[i].time - dt).TotalSeconds) < sec)
                    {
                        // The distance is truncated to whole seconds, e.g. 30.7 s gives 30, and a
                        // later sample must then be under 30 s to replace it.
                        sec = (int)Math.Abs((fuel_dut_vals.vals[i].time - dt).TotalSeconds);
                        res = fuel_dut_vals.vals[i].val;
                        // A sample within 2 seconds is taken at once without scanning further.
                        if (sec <= 2) return res;
                    }
            }
            catch { return res; }

            return res;
        }

        /// <summary>
        /// Возвращает имя водителя по объекту, обрабатывая датчик RFID
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string getDriverName(FMWork worker, FObject obj, DateTime start, DateTime stop, bool needReceiver, out string driverRfid, out ulong receiverId)
        {
            // Returns the name of the newest known driver, or the newest raw RFID value if none
            // has a name, and "" without readings; on error the method returns null.
            string driver = "";
            driverRfid = "";
            receiverId = 0;
            try
            {
                // Company driver RFIDs are loaded once so most readings are matched in memory
                // before querying the name.
                List<Fsensor> rfid_sensors = obj.reports_manager.getSensorList4Report("rfid");
                ulong companyId = obj.CompanyId;
                /// все табельные компании для выгрузки сопоставленных Ф.И.О.
                List<string> rfids = worker.SelectList("f_drivers", "rfid", String.Format("company_id={0}", companyId), false, "");
                /// получение информации о принадлежности объекта к парку у каких водителей он был в указанный период
                List<fmRFIDToObj> rfidsInPark = new List<fmRFIDToObj>();
                if (needReceiver)
                {
                    // Park bindings valid at the stop time, loaded only when a recipient is
                    // needed.
                    rfidsInPark = fmRFIDToObj.LoadByPeriodInCompany(worker, stop, obj.CompanyId);
                }
                string def_driver = "";
                bool driverFound = false;
                bool receiverFound = false;
                foreach (Fsensor s in rfid_sensors)
                {
                    ApiParamValues rfids_vals = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "rfid", "rfid", s);
                    if (rfids_vals == null) continue;
                    // Samples are read newest first, so the latest RFID in the window wins; zero
                    // values mean no card and are skipped.
                    for (int i = rfids_vals.vals.Count - 1; i >= 0; i--)
                    {
                        if (rfids_vals.vals[i].val == 0) continue;
                        // Once a named driver is found, later (older) readings no longer change
                        // the driver, but can still match a recipient.
                        if (!driverFound)
                        {
                            /// сопоставление rfid с Ф.И.О.
                            if (rfids.Contains(rfids_vals.vals[i].val.ToString()))
                            {
                                /// получение Ф.И.О.
                                string dr = worker.SelectField("f_drivers", "name", String.Format("rfid={0} and company_id={1}", rfids_vals.vals[i].val, companyId), "");
                                if (!string.IsNullOrEmpty(dr))
                                {
                                    driverRfid = rfids_vals.vals[i].val.ToString();
                                    driver = dr;
                                    driverFound = true;
                                }
                            }
                            // def_driver keeps the newest nonzero reading as a fallback;
                            // driverRfid is also set here, so an unknown card is still reported.
                            if (def_driver == "")
                            {
                                def_driver = rfids_vals.vals[i].val.ToString();
                                driverRfid = rfids_vals.vals[i].val.ToString();
                            }
                        }
                        if (!receiverFound && needReceiver)
                        {
                            try
                            {
                                // Recipient is the first (newest) reading that matches a park
                                // binding; an exception here is swallowed and the scan continues.
                                fmRFIDToObj receiver = rfidsInPark.FirstOrDefault(x => x.RFID == (ulong)rfids_vals.vals[i].val);
                                if (receiver != null)
                                {
                                    receiverId = receiver.Object_id;
                                    receiverFound = true;
                                }
                            }
                            catch { }
                        }
                    }
                }
                // если не нашли нужного rfid в списке сопоставленных, то определяем Ф.И.О. с самым поздним временем
                if (String.IsNullOrEmpty(driver)) driver = def_driver;
            }
            catch (Exception ex)
            {
                // Errors are logged with object id and window, and null is returned; getReport
                // then writes a null driver into the row.
                worker.AddError("getDriverName in FuelDistributionReport.cs. obj_id=" + obj.oid.ToString() + ", date=" + start.ToString() + " - " + stop.ToString(), ex);
                return null;
            }
            return driver;
        }
    }
}
