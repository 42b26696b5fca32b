/*
 * Builds a fuel quality report for one tracked object from its level, density and optional
 * temperature sensors. GetReportData pairs each fuel sensor with a density sensor, and with a
 * temperature sensor if one matches. It fetches their value series, finds drains and refuelings in
 * them, and reads density and temperature a few minutes after each fuel event ends. GetReport
 * calls it and turns the result into an object caption table and, per sensor, an event table with
 * totals, an optional table of density changes and a graph of the series. The two static width
 * lists fix both the column count and the pixel widths, so caption rows, data rows and totals rows
 * must keep the same cell order.
 */
using System;
using System.Collections.Generic;
using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.Sensors;
using System.Drawing;
using System.Data.SqlClient;
using System.Linq;
namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Every member is static and the only shared state is the two width lists, so the methods are
    /// called without an instance.
    /// </summary>
    public class LCardFuelQualityReport
    {
        /// <summary>
        /// Pixel widths of the ten event table columns in caption order: time, level before,
        /// refueling, drain, level after, mass, density, temperature, address, RFID. Their sum,
        /// 910, is the width of the object and sensor tables, and Count gives the colspan of
        /// full-width rows.
        /// </summary>
        static List<int> table1_widths = new List<int>() { 130, 100, 100, 80, 80, 80, 80, 80, 100, 80  };
        /// <summary>
        /// Widths of the five density change columns (time, density before, delta, density after,
        /// address); their sum, 790, sets the density table width.
        /// </summary>
        static List<int> table2_widths = new List<int>() { 130, 120, 120, 120, 300 };
        
        /// <summary>
        /// Collects, per fuel sensor, its fuel events with the density and temperature read after
        /// each one, its density change events and its raw series. Returns an object with no
        /// sensors if the object has no fuel or no density sensors. Any exception is logged, and
        /// sensors already added are still returned.
        /// </summary>
        public static LCardFuelQualityObjectData GetReportData(FMWork worker, FObject obj, DateTime start, DateTime stop, fmSession sess)//
        {
            int additMinutesAfterOperationEnd = 5;   // сколько минут дополнительно брать от ФУТ, чтобы прочитать после заправки/слива итоговый объем и плотность
            LCardFuelQualityObjectData answer = new LCardFuelQualityObjectData();
            answer.objectID = obj.oid;
            answer.objectName = obj.object_name;
            
            try
            {
                List<Fsensor> fuelSensors = obj.reports_manager.getSensorList4Report("lcard_fuel");
                if (fuelSensors.Count==0) return answer;
                List<Fsensor> densitySensors = obj.reports_manager.getSensorList4Report("lcard_density");
                if (densitySensors.Count == 0) return answer;
                // The address client is created only after both required sensor lists are known to
                // be non-empty; it turns event coordinates into address text.
                NORTALIN.Base.FMAclient acl = new FMAclient(worker, obj.CompanyId, sess.Lang);
                List<Fsensor> thermSensors = obj.reports_manager.getSensorList4Report("lcardtherm");
                // Type numbers must be filled before the loop below, which pairs sensors by
                // SensorTypeNumber.
                foreach (Fsensor fs in densitySensors) fs.FillSensorTypeNumber();
                foreach (Fsensor fs in fuelSensors) fs.FillSensorTypeNumber();
                foreach (Fsensor fs in thermSensors) fs.FillSensorTypeNumber();
                int minInterval = 300;
                // min_stop_time is in minutes and the stops request needs seconds, so 10 becomes
                // 600. If reading or converting the property throws, the default of 300 seconds
                // stays.
                try { minInterval = Convert.ToInt32(obj.ObjectProperties["min_stop_time"])*60; } catch { minInterval = 300; }
                // Track and stops are fetched once for the whole period and shared by every drain
                // and refuling search below.
                ApiTrack track = (ApiTrack)obj.reports_manager.getReportData(start, stop, "track", "track");
                ApiStops stops = (ApiStops)obj.reports_manager.getReportData(start, stop, "stops", "stops=" + minInterval.ToString());
                Fsensor motohours = obj.reports_manager.getSensor4Report("motohours");
                // These two objects are created once and passed to every getDrains call, for fuel
                // and density sensors alike, so whatever they collect carries over from one sensor
                // to the next.
                ApiRepDI repDI = new ApiRepDI();
                ApiRepDI repLls = new ApiRepDI();
                foreach (Fsensor fuel in fuelSensors)
                {
                    Fsensor density = null;
                    // With exactly one fuel and one density sensor they pair regardless of type
                    // number; otherwise the first density sensor with the same type number is
                    // used. A fuel sensor without a match is skipped and does not appear in the
                    // report at all.
                    if (fuelSensors.Count == 1 && densitySensors.Count == 1) density = densitySensors[0];
                    else density = densitySensors.FirstOrDefault(x => x.SensorTypeNumber == fuel.SensorTypeNumber);
                    if (density == null) continue;
                    Fsensor therm = null;
                    // Temperature is paired the same way but is optional: therm may stay null, and
                    // the temperature column then gets -1.
                    if (fuelSensors.Count == 1 && thermSensors.Count == 1) therm = thermSensors[0];
                    else therm = thermSensors.FirstOrDefault(x => x.SensorTypeNumber == fuel.SensorTypeNumber);

                    List <ReportsManager.RefulDrain> fuelMasses = new List<ReportsManager.RefulDrain>();
                    List<ReportsManager.RefulDrain> densities = new List<ReportsManager.RefulDrain>();
                    ApiParamValues fuelData = null;
                    ApiParamValues densityData = null;
                    ApiParamValues thermData = null;

                    LCardFuelQualitySensorData sensor = new LCardFuelQualitySensorData();
                    sensor.sensorID = fuel.Sensor_id;
                    sensor.sensorName = fuel.SensorName;

                    // The series request carries the session time zone. A null result leaves
                    // fuelMasses empty, so the sensor gets no fuel rows.
                    fuelData = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), fuel);
                    if (fuelData != null)
                    {
                        List<ReportsManager.RefulDrain> drains = obj.reports_manager.getDrains(fuel, fuelData, repDI, track, stops, repLls);
                        List<ReportsManager.RefulDrain> fuelups = obj.reports_manager.getRefuelings(fuel, fuelData, track, stops);
                        fuelMasses.AddRange(drains);
                        fuelMasses.AddRange(fuelups);
                        // Drains and refuelings are merged and sorted by start time before
                        // filtering. The filter takes all three lists by ref and may change any of
                        // them; only fuelMasses is used afterwards.
                        fuelMasses = fuelMasses.OrderBy(x => x.start_dt).ToList();
                        obj.reports_manager.filterDrainsAndRefuelings(ref fuelMasses, ref drains, ref fuelups);
                    }
                    densityData = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), density);
                    if (densityData != null)
                    {
                        // The same event search runs on the density series, so density rises and
                        // falls become events of their own; these are only sorted, not filtered.
                        List<ReportsManager.RefulDrain> drains = obj.reports_manager.getDrains(density, densityData, repDI, track, stops, repLls);
                        List<ReportsManager.RefulDrain> filups = obj.reports_manager.getRefuelings(density, densityData, track, stops);
                        densities.AddRange(drains);
                        densities.AddRange(filups);
                        densities = densities.OrderBy(x => x.start_dt).ToList();
                    }
                    if (therm != null) thermData = (ApiParamValues)obj.reports_manager.getReportData(start, stop, "graph", "graph;dtz=" + sess.Time_zone.ToString(), therm);

                    foreach (ReportsManager.RefulDrain fuelMass in fuelMasses)
                    {
                        string label = "";
                        // getDriverOnDate also returns a label through out; when a driver is
                        // found, his name replaces it. The result goes to the RFID column.
                        Reference.fmDriver driv = Reference.fmDriver.getDriverOnDate(worker, obj, fuelMass.start_dt, fuelMass.stop_dt, out label);
                        if (driv != null) label = driv.Name;
                        // -1 marks that no density was found. The first density point later than
                        // five minutes after the event end is taken: for an event ending at 12:00,
                        // that is the first point after 12:05.
                        double density2 = -1;
                        if (densityData != null)
                        {
                            ValuePoint vp = densityData.vals.FirstOrDefault(x => x.time > fuelMass.stop_dt.AddMinutes(additMinutesAfterOperationEnd));
                            if (vp != null) density2 = vp.val;
                        }
                        // If the series has no such point, the sensor is asked directly for the
                        // window from 12:05 to 12:10 (one to two offsets after the end), and the
                        // start value of that window is used.
                        if (density2 == -1)
                        {
                            object sv = density.GetSensorData(fuelMass.stop_dt.AddMinutes(additMinutesAfterOperationEnd), fuelMass.stop_dt.AddMinutes(2 * additMinutesAfterOperationEnd), "start_stop");
                            if (sv != null)
                            {
                                StartStopValues val = sv as StartStopValues;
                                if (val != null) density2 = val.start;
                            }
                        }

                        // Temperature follows the same two steps. The direct query runs only when
                        // a temperature sensor exists; otherwise -1 stays.
                        double therm2 = -1;
                        if (thermData != null)
                        {
                            ValuePoint vp = thermData.vals.FirstOrDefault(x => x.time > fuelMass.stop_dt.AddMinutes(additMinutesAfterOperationEnd));
                            if (vp != null) therm2 = vp.val;
                        }
                        if (therm2 == -1 && therm != null)
                        {
                            object sv = therm.GetSensorData(fuelMass.stop_dt.AddMinutes(additMinutesAfterOperationEnd), fuelMass.stop_dt.AddMinutes(2 * additMinutesAfterOperationEnd), "start_stop");
                            if (sv != null)
                            {
                                StartStopValues val = sv as StartStopValues;
                                if (val != null) therm2 = val.start;
                            }
                        }

                        // Each fuel event becomes one row object of the same shape for drains and
                        // refuelings; isDrain later decides whether the volume goes to the
                        // refueling or the drain column.
                        sensor.fuelVolumes.Add(new LCardFuelQualitySensorRefuelingsData()
                        {
                            isDrain = fuelMass.drain,
                            levelAfter = fuelMass.stop_level,
                            levelBefore = fuelMass.start_level,
                            startTime = fuelMass.start_dt,
                            stopTime = fuelMass.stop_dt,
                            volume = fuelMass.value,
                            address = acl.getAddress(fuelMass.lat, fuelMass.lon, true),
                            rfid = label,
                            density = density2,
                            therm = therm2,
                            lat = fuelMass.lat,
                            lon = fuelMass.lon
                        });
                    }
                    // For density events, the before and after levels are densities, and value
                    // goes to the delta column of the density table.
                    foreach (ReportsManager.RefulDrain dens in densities)
                    {
                        sensor.densityVolumes.Add(new LCardFuelQualitySensorDensityData()
                        {
                            address = acl.getAddress(dens.lat, dens.lon, true),
                            densityAfter = dens.stop_level,
                            densityBefore = dens.start_level,
                            startTime = dens.start_dt,
                            stopTime = dens.stop_dt,
                            volume = dens.value,
                            lat = dens.lat,
                            lon = dens.lon
                        });
                    }
                    // The raw series are kept for the graph; any of them may be null.
                    sensor.densityVals = densityData;
                    sensor.fuelVals = fuelData;
                    sensor.thermVals = thermData;
                    answer.sensors.Add(sensor);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("GetReportData in LCardFuelQualityReport. obj_uid=" + obj.oid.ToString(), ex);
            }
            return answer;
        }
        /// <summary>
        /// Fills report with the title, the period line and the tables for one object. The period
        /// is shown in session time by adding Time_zone hours to start and stop, while the data is
        /// requested with the unshifted times. If the object is unknown, only the title and period
        /// are set; if it has no sensors, a NoData row follows the object caption.
        /// </summary>
        public static Structure GetReport(FMWork worker, DateTime start, DateTime stop, ulong objUid, fmSession sess, Structure report, ObjectsManager OM)
        {
            DateTime time0 = DateTime.Now;
            report.rep_data = WebStatic.lang.translate("PeriodFrom", sess.Lang) + " " + worker.GetCultureDateTime(start.AddHours(sess.Time_zone), sess.Lang) + " " + WebStatic.lang.translate("PeriodTo", sess.Lang) + " " + worker.GetCultureDateTime(stop.AddHours(sess.Time_zone), sess.Lang) + Structure.GetGMTStringForReport(sess.Time_zone);
            report.rep_name = WebStatic.lang.translate("FuelQualityReport", sess.Lang);
            try
            {
                FObject obj = OM.getObject(objUid);
                if (obj == null) return report;
                LCardFuelQualityObjectData rep_data = GetReportData(worker, obj, start, stop, sess);
                Table objectTable = new Table();
                CSSStyle objectCaption = new CSSStyle();
                objectCaption.bg_color = "#D7E4F2";
                objectCaption.font_size = "14";
                // The object caption spans the full 910 pixel width of the event tables.
                objectCaption.width = table1_widths.Sum();
                objectTable.rows.Add(new TableRow(new List<string>() { obj.object_name }, objectCaption));
                objectTable.style.width = objectCaption.width;
                report.items.Add(new itemClass(objectTable));
                if (rep_data.sensors.Count == 0)
                {
                    CSSStyle noDataStyle = new CSSStyle();
                    noDataStyle.colspan = table1_widths.Count;
                    noDataStyle.font_size = "12";
                    noDataStyle.bg_color = CSSStyle.colorToHex(Color.LightPink);
                    objectTable.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoData", sess.Lang) }, noDataStyle));
                    return report;
                }
                // objectCaption is reused for every sensor and density caption, with its width,
                // colspan and background set again before each use.
                foreach (LCardFuelQualitySensorData sensor in rep_data.sensors)
                {
                    Table sensorTable = new Table();
                    objectCaption.width = table1_widths.Sum();
                    objectCaption.colspan = table1_widths.Count;
                    objectCaption.bg_color = "#FFFFFF";
                    report.items.Add(new itemClass(sensorTable));
                    sensorTable.rows.Add(new TableRow(new List<string>() {sensor.sensorName},objectCaption));
                    // A sensor with no fuel events gets a NoData row instead of column captions,
                    // but it still gets a totals row of zeros and the graph.
                    if (sensor.fuelVolumes.Count == 0)
                    {
                        CSSStyle noDataStyle = new CSSStyle();
                        noDataStyle.colspan = table1_widths.Count;
                        noDataStyle.font_size = "12";
                        noDataStyle.bg_color = CSSStyle.colorToHex(Color.LightPink);
                        sensorTable.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("NoData", sess.Lang) }, noDataStyle));
                    }
                    else
                        FillSensorTableCaption(ref sensorTable, sess.Lang);

                    double totalDrain = 0;
                    double totalRefueling = 0;
                    double totalMass =0;
                    // Each event fills all ten cells in table1_widths order. The volume goes to
                    // either the refueling or the drain cell, and the other stays empty. Numbers
                    // are rounded to one decimal, so a density of 832.46 shows as 832.5.
                    foreach (LCardFuelQualitySensorRefuelingsData fvol in sensor.fuelVolumes)
                    {
                        TableRow tr = new TableRow(
                            new List<string>() { 
                                worker.GetCultureDateTime(fvol.startTime.AddHours(sess.Time_zone), sess.Lang), 
                                Math.Round(fvol.levelBefore,1).ToString(), 
                                fvol.isDrain ? "" : Math.Round(fvol.volume,1).ToString(), 
                                !fvol.isDrain ? "" : Math.Round(fvol.volume,1).ToString(), 
                                Math.Round(fvol.levelAfter,1).ToString(), 
                                Math.Round(fvol.mass,1).ToString(), 
                                Math.Round(fvol.density,1).ToString(), 
                                Math.Round(fvol.therm,1).ToString(), 
                                fvol.address,
                                fvol.rfid
                            }, new CSSStyle());
                                
                        // Rows with a longitude get click data for a map. Coordinates are rounded
                        // to five places and printed with six decimals in en-US form, so 37.617634
                        // becomes "37.617630" with a dot separator in any session language. A
                        // longitude of exactly 0 counts as no position.
                        if (fvol.lon != 0) tr.clickData = string.Format("'parking','{0}','{1}','{2}','{3}'", objUid, Math.Round(fvol.lon, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), Math.Round(fvol.lat, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), table1_widths.Count);
                        sensorTable.rows.Add(tr);
                        // Totals add the unrounded volumes and round only once, in the totals row.
                        if (fvol.isDrain)
                            totalDrain += fvol.volume;
                        else
                            totalRefueling += fvol.volume;
                        totalMass += fvol.mass;
                    }
                    // Ten cells again: refueling total in the third column, drain total in the
                    // fourth, mass total in the sixth.
                    TableRow totalrow = new TableRow(new List<string>() { 
                            WebStatic.lang.translate("InTotal", sess.Lang),
                            "",
                            Math.Round(totalRefueling,1).ToString(), 
                            Math.Round(totalDrain,1).ToString(), 
                            "", 
                            Math.Round(totalMass,1).ToString(), 
                            "",
                            "",
                            "",
                            ""
                        },
                        new CSSStyle(true));
                    sensorTable.rows.Add(totalrow);
                    // Widths are applied again after the data and totals rows are added.
                    sensorTable.setWidthToCells(table1_widths);

                    // The density table is added only when density events were found.
                    if (sensor.densityVolumes.Count > 0)
                    {
                        Table densityTable = new Table();
                        objectCaption.width = table2_widths.Sum();
                        objectCaption.colspan = table2_widths.Count;
                        objectCaption.bg_color = "#FFFFFF";
                        report.items.Add(new itemClass(densityTable));
                        densityTable.rows.Add(new TableRow(new List<string>() { WebStatic.lang.translate("DensityDeltaTable", sess.Lang) }, objectCaption));
                        FillDensityTableCaption(ref densityTable, sess.Lang);
                        foreach (LCardFuelQualitySensorDensityData fvol in sensor.densityVolumes)
                        {
                            TableRow tr = new TableRow(
                                new List<string>() { 
                                    worker.GetCultureDateTime(fvol.startTime.AddHours(sess.Time_zone), sess.Lang), 
                                    Math.Round(fvol.densityBefore,1).ToString(), 
                                    Math.Round(fvol.volume,1).ToString(), 
                                    Math.Round(fvol.densityAfter,1).ToString(),
                                    fvol.address
                                }, new CSSStyle());
                            // Same click data as in the event table, with the density table's
                            // column count of 5 as the last argument.
                            if (fvol.lon != 0) tr.clickData = string.Format("'parking','{0}','{1}','{2}','{3}'", objUid, Math.Round(fvol.lon, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), Math.Round(fvol.lat, 5).ToString("0.000000", new System.Globalization.CultureInfo("en-US")), table2_widths.Count);
                            densityTable.rows.Add(tr);
                        }
                        densityTable.setWidthToCells(table2_widths);

                    }

                    // Graph times are shifted by whole hours of the session zone: with zone 3, a
                    // point at 10:00 UTC is plotted at 13:00.
                    TimeSpan tZone = new TimeSpan((int)sess.Time_zone, 0, 0);
                    Graph graph = new Graph();
                    graph.height= 300;
                    // 860 pixels, 50 less than the event tables.
                    graph.width = table1_widths.Sum() - 50;
                    graph.style.width = graph.width;
                    graph.style.margin = "20 0 0 0";
                    // Each present series becomes its own curve on its own y axis (level 1,
                    // density 2, temperature 3), with values rounded to two decimals.
                    if (sensor.fuelVals != null)
                    {
                        GraphCurve gc = new GraphCurve();
                        gc.label = WebStatic.lang.translate("Level", sess.Lang);
                        gc.yAxisNumber = 1;
                        for (int i = 0; i < sensor.fuelVals.vals.Count; i++)
                        {
                            // The x value is milliseconds since the Unix epoch plus the zone
                            // offset; zone 3 adds 10,800,000 ms.
                            TimeSpan s = (sensor.fuelVals.vals[i].time - new DateTime(1970, 1, 1));
                            s = s.Add(tZone);
                            gc.points_list.Add(new GraphPoint(s.TotalMilliseconds, Math.Round(sensor.fuelVals.vals[i].val, 2)));
                        }
                        graph.addCurve(gc);
                    }
                    if (sensor.densityVals != null)
                    {
                        GraphCurve gc = new GraphCurve();
                        gc.label = WebStatic.lang.translate("FuelDensity", sess.Lang);
                        gc.yAxisNumber = 2;
                        gc.color = "#00FF00";
                        for (int i = 0; i < sensor.densityVals.vals.Count; i++)
                        {
                            TimeSpan s = (sensor.densityVals.vals[i].time - new DateTime(1970, 1, 1));
                            s = s.Add(tZone);
                            gc.points_list.Add(new GraphPoint(s.TotalMilliseconds, Math.Round(sensor.densityVals.vals[i].val, 2)));
                        }
                        graph.addCurve(gc);
                    }
                    if (sensor.thermVals != null)
                    {
                        GraphCurve gc = new GraphCurve();
                        gc.label = WebStatic.lang.translate("FuelTherm", sess.Lang);
                        gc.yAxisNumber = 3;
                        gc.color = "#FF0000";
                        for (int i = 0; i < sensor.thermVals.vals.Count; i++)
                        {
                            TimeSpan s = (sensor.thermVals.vals[i].time - new DateTime(1970, 1, 1));
                            s = s.Add(tZone);
                            gc.points_list.Add(new GraphPoint(s.TotalMilliseconds, Math.Round(sensor.thermVals.vals[i].val, 2)));
                        }
                        graph.addCurve(gc);
                    }
                    report.items.Add(new itemClass(graph));
                }
            }
            catch (Exception ex)
            {
                worker.AddError("GetReport in LCardFuelQualityReport. obj_uid=" + objUid.ToString(), ex);
            }
            return report;
        }
        
        /// <summary>
        /// Adds the column caption row of the event table and sets its margin, font color and
        /// widths. The ten captions must stay in the order of the cells built in GetReport; the
        /// last one, RFID, is not translated.
        /// </summary>
        private static void FillSensorTableCaption(ref Table table, string Lang)
        {
            table.style.margin = "15 0 0 0";
            table.style.font_color = "#4c4c4c";
            table.header = 1;
            CSSStyle rowstyle = new CSSStyle();
            rowstyle.font_color = "#4c4c4c";
            rowstyle.font_bold = true;
            rowstyle.width = table1_widths.Sum();
            TableRow tableCaptionRow = new TableRow( //заголовок таблицы
                new List<string>() { 
                    WebStatic.lang.translate("Time", Lang),
                    WebStatic.lang.translate("LevelBefore", Lang), 
                    WebStatic.lang.translate("Refueling", Lang), 
                    WebStatic.lang.translate("Drain", Lang), 
                    WebStatic.lang.translate("LevelAfter", Lang),
                    WebStatic.lang.translate("FuelMass", Lang),
                    WebStatic.lang.translate("FuelDensity", Lang),
                    WebStatic.lang.translate("FuelTherm", Lang),
                    WebStatic.lang.translate("Address", Lang),
                    "RFID"
                }, rowstyle);
            table.rows.Add(tableCaptionRow);
            table.style.width = table1_widths.Sum();
            table.setWidthToCells(table1_widths);

        }

        /// <summary>
        /// Adds the caption row of the density table; the five captions follow the order of the
        /// density rows built in GetReport.
        /// </summary>
        private static void FillDensityTableCaption(ref Table table, string Lang)
        {
            table.style.margin = "15 0 0 0";
            table.style.font_color = "#4c4c4c";
            table.header = 1;
            CSSStyle rowstyle = new CSSStyle();
            rowstyle.font_color = "#4c4c4c";
            rowstyle.font_bold = true;
            rowstyle.width = table2_widths.Sum();
            TableRow tableCaptionRow = new TableRow( //заголовок таблицы
                new List<string>() { 
                    WebStatic.lang.translate("Time", Lang),
                    WebStatic.lang.translate("DensityBefore", Lang), 
                    WebStatic.lang.translate("DensityDelta", Lang), 
                    WebStatic.lang.translate("DensityAfter", Lang), 
                    WebStatic.lang.translate("Address", Lang)
                }, rowstyle);
            table.rows.Add(tableCaptionRow);
            table.style.width = table2_widths.Sum();
            table.setWidthToCells(table2_widths);
        }

    }
}
