/*
 * Computes the text value of one named report cell for one reporting period of the object held by
 * the reports manager. The constructor resolves the object's sensors once. GetParameterValue
 * switches on the lowercased cell name, fetches data through the reports manager and formats it
 * with WebStatic. Fetched data is kept in public fields so later cells of the same period reuse
 * it: mileage report, ignition periods, stops, fuel reports, track, fuel series, refuelings,
 * drains and temperature statistics. Some cases also write companion values into the period with
 * SetParam. Two static helpers list {name} placeholders in a formula and evaluate an arithmetic
 * expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Sensors;
using NORTALIN.Base;
using NORTALIN.Reference;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// State is per period. The cache fields below are filled on first use and nothing in this
    /// class clears them. A cached case called for a different period on the same instance
    /// therefore returns data fetched for the first period, unless the fields are reset from
    /// outside.
    /// </summary>
    public class ReportConstructorHelper
    {
        #region fields
        /// <summary>
        /// Sensor references resolved by the constructor; any of them can be null when the object
        /// has no such sensor. Cases that depend on one of them test it first and leave the cell
        /// empty otherwise.
        /// </summary>
        public Fsensor gpsSens;
        public Fsensor ignSens;
        public Fsensor fuelSensor;
        public Fsensor canDistSens;
        public Fsensor distSens;
        /// <summary>
        /// Address lookup client, used by start_address and stop_address to turn coordinates into
        /// an address string.
        /// </summary>
        public FMAclient fma;
        public Fsensor addSens;
        public Fsensor counter;
        public Fsensor therm;

        /// <summary>
        /// Source of the object, its properties and every report data request made here.
        /// </summary>
        private ReportsManager reportManager;

        /// <summary>
        /// Lazily filled caches shared between switch cases. A null value means not fetched yet, or
        /// the fetch returned null, so a null result is requested again by the next cell that needs
        /// it.
        /// </summary>
        public RepProbeg repProbeg = null;
        public ApiRepDI ignPeriods = null;
        public ReportsManager.FuelConsumption fuelReport = null;
        public ReportsManager.FuelConsumption fuelingReport = null;
        public List<ReportsManager.RefulDrain> fuelings = null;
        public List<ReportsManager.RefulDrain> drains = null;
        public ApiTrack track = null;
        public ApiParamValues fuelingVals = null;
        public ApiStops stops = null;
        public MinMaxAvgVal minMaxTherm = null;
        /// <summary>
        /// Sensor used for refuelings, drains and start/stop fuel levels; set by the constructor
        /// either to fuelSensor or to a separate fuelings sensor.
        /// </summary>
        public Fsensor fuelingsSensor = null;
        /// <summary>
        /// Engine-on periods of the addequip sensor, passed to getDrains. They are loaded once, by
        /// whichever of the fuelings or drains cases computes drains first.
        /// </summary>
        public ApiRepDI addSensPeriods = null;

        //это значение передаётся снаружи
        public double fuelLevelOnEndOfPrevPeriod = -1;
        #endregion

        #region constructs

        /// <summary>
        /// Resolves all sensors up front through the object's reports and sensor managers, so
        /// GetParameterValue only needs null checks. lang is handed to the address client.
        /// </summary>
        public ReportConstructorHelper(ReportsManager reportManager, string lang)
        {
            this.reportManager = reportManager;
            this.gpsSens = reportManager.fobject.reports_manager.getSensor4Report("gps");
            this.ignSens = reportManager.fobject.reports_manager.getSensor4Report("motohours");
            this.fuelSensor = reportManager.fobject.reports_manager.getSensor4Report("fuel");
            this.canDistSens = reportManager.fobject.sensorManager.getHighLevelSensor("can_dist");
            this.distSens = reportManager.fobject.sensorManager.getHighLevelSensor("dist");
            // The main fuel sensor doubles as the fuelings sensor unless it is missing or
            // isFuelDRT reports true. In that case the dedicated fuelings sensor is looked up, and
            // that lookup can also give null.
            if (fuelSensor != null && !fuelSensor.isFuelDRT())
                fuelingsSensor = fuelSensor;
            else 
                fuelingsSensor = reportManager.fobject.reports_manager.getSensor4Report("fuelings");
            this.fma = new FMAclient(reportManager.LocalWorker, 0ul, lang);
            this.addSens = reportManager.fobject.reports_manager.getSensor4Report("addequip");
            this.counter = reportManager.fobject.reports_manager.getSensor4Report("cnt");
            this.therm = reportManager.fobject.reports_manager.getSensor4Report("therm");
        }

        #endregion

        #region subroutines
        /// <summary>
        /// Returns the formatted value of the cell named by param for the given period. The result
        /// is an empty string when the name is unknown, a required sensor or data set is missing,
        /// or an exception occurs. timeZone is an hour offset, sent to data requests as dtz and
        /// added to reported times. The first cell that needs a data set pays for its fetch; later
        /// cells read the cache.
        /// </summary>
        public string GetParameterValue(reportConstructorCell param, ref ReportPeriodInfo period, double timeZone, string userLang)
        {
            string res = string.Empty;
            try
            {
                string pname = param.name.ToLower();

                // Matching ignores case because the name is lowercased. There is no default
                // branch, so unlisted names leave res empty.
                switch (pname.ToLower())
                {
                    #region задание названия периода
                    case "period_name":
                        res = period.name;
                        break;
                    #endregion

                    #region подстановка телефона
                    case "phone":
                        res = reportManager.fobject.getObjectProperty("tel_number");
                        break;
                    #endregion

                    #region подстановка imei
                    case "imei":
                        res = reportManager.fobject.IMEI;
                        break;
                    #endregion

                    #region подстановка гос.номера
                    case "state_number":
                        res = reportManager.fobject.getObjectProperty("state_number");
                        break;
                    #endregion

                    #region подстановка продолжительности в секундах
                    // Length of the period in whole seconds, e.g. 08:00 to 09:30 gives 5400.
                    case "duration":
                        res = (period.end_period - period.begin_period).TotalSeconds.ToString("0");
                        break;
                    #endregion

                    #region подстановка пробега
                    // Mileage from the cached repprobeg report divided by 1000, e.g. 12345 becomes
                    // 12.345, then passed to doubleToStr with 3.
                    case "dist":
                        if (gpsSens != null)
                        {
                            GetRepProbeg(period, timeZone);
                            if (repProbeg != null)
                                res = WebStatic.doubleToStr(repProbeg.Total.probeg / 1000d, 3);
                        }
                        break;
                    // run_time and stop_time pass the report's durations through without the
                    // scaling dist applies.
                    case "run_time":
                        if (gpsSens != null)
                        {
                            GetRepProbeg(period, timeZone);
                            if (repProbeg != null)
                                res = WebStatic.doubleToStr(repProbeg.Total.duration);
                        }
                        break;
                    case "stop_time":
                        if (gpsSens != null)
                        {
                            GetRepProbeg(period, timeZone);
                            if (repProbeg != null)
                                res = WebStatic.doubleToStr(repProbeg.Total.stop_duration);
                        }
                        break;
                    // Idle time needs both ignition periods and stops. getIdleMoveTimes builds
                    // spans from the two, and getIdleMoveDuration(times, true) reduces them to a
                    // TimeSpan whose total seconds are returned. If either data set is null the
                    // cell stays empty.
                    case "idle_time":
                        if (gpsSens != null && ignSens != null)
                        {
                            GetIgnPeriods(period, timeZone);
                            if (ignPeriods != null)
                            {
                                GetStops(period);
                                if (stops != null)
                                {
                                    List<ReportsManager.IdleMoveTimes> times = reportManager.getIdleMoveTimes(period.begin_period, period.end_period, ignPeriods, stops);
                                    TimeSpan ts = reportManager.getIdleMoveDuration(times, true);
                                    res = WebStatic.doubleToStr(ts.TotalSeconds);
                                }
                            }
                        }
                        break;
                    case "max_speed":
                        if (gpsSens != null)
                        {
                            GetRepProbeg(period, timeZone);
                            if (repProbeg != null)
                                res = WebStatic.doubleToStr(repProbeg.Total.max_speed, 3);
                        }
                        break;
                    // Besides the average speed, stores the run time on the period with SetParam,
                    // so the matching run_time value is set together with it.
                    case "avg_speed":
                        if (gpsSens != null)
                        {
                            GetRepProbeg(period, timeZone);
                            if (repProbeg != null)
                            {
                                res = WebStatic.doubleToStr(repProbeg.Total.avg_speed, 3);
                                period.SetParam("run_time", WebStatic.doubleToStr(repProbeg.Total.duration));
                            }
                        }
                        break;
                    // Engine hours from the ignition periods, reduced by getMotohours to a
                    // TimeSpan and emitted as total seconds.
                    case "motohours":
                        if (ignSens != null)
                        {
                            GetIgnPeriods(period, timeZone);
                            if (ignPeriods != null)
                            {
                                TimeSpan ts = reportManager.getMotohours(period.begin_period, period.end_period, ignPeriods);
                                res = WebStatic.doubleToStr(ts.TotalSeconds);
                            }
                        }
                        break;
                    // The year check skips a start time that was never set (any date in 2010 or
                    // earlier), and the duration check skips periods without movement. The stored
                    // time is shifted by timeZone hours, e.g. 06:15 with timeZone 3 prints 09:15.
                    case "start_move_time":
                        if (gpsSens != null)
                        {
                            GetRepProbeg(period, timeZone);
                            if (repProbeg != null)
                            {
                                if (repProbeg.Total.dt_move_from.Year > 2010 && repProbeg.Total.duration > 0)
                                    res = repProbeg.Total.dt_move_from.AddHours(timeZone).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }
                        break;
                    case "stop_move_time":
                        if (gpsSens != null)
                        {
                            GetRepProbeg(period, timeZone);
                            if (repProbeg != null)
                            {
                                if (repProbeg.Total.dt_move_end.Year > 2010 && repProbeg.Total.duration > 0)
                                    res = repProbeg.Total.dt_move_end.AddHours(timeZone).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }
                        break;
                    // all_fuel, run_fuel and idle_fuel read three fields of the same cached
                    // fuelReport, so only the first of them triggers getFuelConsumption.
                    case "all_fuel":
                        if (fuelSensor != null)
                        {
                            GetFuelReport(period, timeZone);
                            if (fuelReport != null)
                                res = WebStatic.doubleToStr(fuelReport.consumption, 3);
                        }
                        break;
                    case "run_fuel":
                        if (fuelSensor != null)
                        {
                            GetFuelReport(period, timeZone);
                            if (fuelReport != null)
                                res = WebStatic.doubleToStr(fuelReport.moveconsumption, 3);
                        }
                        break;
                    case "idle_fuel":
                        if (fuelSensor != null)
                        {
                            GetFuelReport(period, timeZone);
                            if (fuelReport != null)
                                res = WebStatic.doubleToStr(fuelReport.idleconsumption, 3);
                        }
                        break;
                    // Start and stop fuel levels come from fuelingReport. GetFuelingReport shares
                    // it with fuelReport when both sensors have the same id.
                    case "start_fuel_level":
                        if (fuelingsSensor != null)
                        {
                            GetFuelingReport(period, timeZone);
                            if (fuelingReport != null)
                                res = WebStatic.doubleToStr(fuelingReport.start_value, 3);
                        }
                        break;
                    case "stop_fuel_level":
                        if (fuelingsSensor != null)
                        {
                            GetFuelingReport(period, timeZone);
                            if (fuelingReport != null)
                                res = WebStatic.doubleToStr(fuelingReport.stop_value, 3);
                        }
                        break;
                    // Normative fuel equals a movement norm from mileage and month plus an idle
                    // norm from engine hours not spent moving. Ignition periods are fetched only
                    // when an ignition sensor exists; without them the idle part stays 0.
                    case "normal_fuel":
                        if (gpsSens != null)
                        {
                            if (ignSens != null)
                            {
                                GetIgnPeriods(period, timeZone);
                            }

                            GetRepProbeg(period, timeZone);
                            if (repProbeg != null)
                            {
                                // Defaults apply when an object property is missing or unparsable:
                                // summer norm 0, winter increase 10, winter from month 11 to month
                                // 5, engine-hour norm 0.
                                double summerFuelCost = 0;
                                int moveWinterIncreaseNorma = 10;
                                int beginWinterMonth = 11;
                                int endWinterMonth = 5;
                                double motoHoursNorma = 0;

                                // Properties are parsed with '.' as the decimal separator whatever
                                // the server culture, e.g. "12.5" reads as 12.5.
                                System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
                                nfi.NumberDecimalSeparator = ".";

                                #region получить параметры
                                // Each property is read in its own try, so one bad or missing
                                // value falls back only to its own default.
                                try
                                {
                                    summerFuelCost = Convert.ToDouble(reportManager.fobject.ObjectProperties["objSummerFuelCost"], nfi);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    moveWinterIncreaseNorma = Convert.ToInt32(reportManager.fobject.ObjectProperties["winterFuelConsumptionIncrease"], nfi);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    beginWinterMonth = Convert.ToInt32(reportManager.fobject.ObjectProperties["beginWinterPeriod"], nfi);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    endWinterMonth = Convert.ToInt32(reportManager.fobject.ObjectProperties["endWinterPeriod"], nfi);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    motoHoursNorma = Convert.ToDouble(reportManager.fobject.ObjectProperties["objMotoHoursFuel"], nfi);
                                }
                                catch
                                {
                                }
                                #endregion

                                double idleConsumptionByNorma = 0;
                                if (ignPeriods != null)
                                {
                                    TimeSpan motoHours = reportManager.getMotohours(period.begin_period, period.end_period, ignPeriods);
                                    // Idle time is engine seconds minus moving seconds, e.g. 7200
                                    // - 5400 = 1800 s = 0.5 h, passed with the engine-hour norm.
                                    // When moving time exceeds engine time no idle norm is added.
                                    // The (int) cast drops fractions of a second.
                                    if (motoHours.TotalSeconds >= (double)repProbeg.Total.duration)
                                    {
                                        TimeSpan idleTime = new TimeSpan(0, 0, (int)(motoHours.TotalSeconds - repProbeg.Total.duration));
                                        idleConsumptionByNorma = reportManager.idleConsumptionByNorma(idleTime.TotalHours, motoHoursNorma);
                                    }
                                }
                                // The movement norm uses the raw mileage and the month of the
                                // report's start date; that month decides whether the winter
                                // increase applies.
                                double moveConsumptionByNorma = reportManager.moveConsumptionByNorma(repProbeg.Total.probeg, repProbeg.Total.dt_from.Month, summerFuelCost, moveWinterIncreaseNorma, beginWinterMonth, endWinterMonth);

                                res = WebStatic.doubleToStr(moveConsumptionByNorma + idleConsumptionByNorma, 3);
                            }
                        }
                        break;
                    // Fuel per 100 units of mileage is moveconsumption / mileage * 100, e.g. 12 /
                    // 150 * 100 = 8. Zero mileage gives an empty cell instead of dividing. Run
                    // fuel and mileage are also stored on the period. Here dist is the fuel
                    // report's mileage as given, without the division by 1000 used in the dist
                    // case.
                    case "avg_dist_run_fuel":
                        if (fuelSensor != null)
                        {
                            GetFuelReport(period, timeZone);
                            if (fuelReport != null)
                            {
                                res = fuelReport.mileage > 0 ? WebStatic.doubleToStr(fuelReport.moveconsumption / fuelReport.mileage * 100d, 3) : "";
                                period.SetParam("run_fuel", WebStatic.doubleToStr(fuelReport.moveconsumption, 3));
                                period.SetParam("dist", WebStatic.doubleToStr(fuelReport.mileage, 3));
                            }
                        }
                        break;
                    // Fuel per hour of movement: run seconds are converted to hours, e.g. 9 over
                    // 5400 s (1.5 h) gives 6. No movement gives an empty cell.
                    case "avg_time_run_fuel":
                        if (fuelSensor != null && gpsSens != null)
                        {
                            GetFuelReport(period, timeZone);
                            if (fuelReport != null)
                            {
                                GetRepProbeg(period, timeZone);
                                if (repProbeg != null)
                                {
                                    res = repProbeg.Total.duration / 3600d > 0 ? WebStatic.doubleToStr(fuelReport.moveconsumption / (repProbeg.Total.duration / 3600d), 3) : "";
                                    period.SetParam("run_fuel", WebStatic.doubleToStr(fuelReport.moveconsumption, 3));
                                    period.SetParam("run_time", WebStatic.doubleToStr(repProbeg.Total.duration));
                                }
                            }
                        }
                        break;
                    // Idle fuel per idle hour, e.g. 2 over 1800 s (0.5 h) gives 4. The idle
                    // seconds stored on the period come from the fuel report, not from the
                    // idle_time calculation.
                    case "avg_idle_fuel":
                        if (fuelSensor != null)
                        {
                            GetFuelReport(period, timeZone);
                            if (fuelReport != null)
                            {
                                res = fuelReport.idlehours.TotalHours > 0 ? WebStatic.doubleToStr(fuelReport.idleconsumption / fuelReport.idlehours.TotalHours, 3) : "";
                                period.SetParam("idle_fuel", WebStatic.doubleToStr(fuelReport.idleconsumption, 3));
                                period.SetParam("idle_time", WebStatic.doubleToStr(fuelReport.idlehours.TotalSeconds));
                            }
                        }
                        break;
                    // Total fuel per 100 units of mileage. Same formula and empty-on-zero rule as
                    // avg_dist_run_fuel, but with total consumption.
                    case "avg_all_fuel":
                        if (fuelSensor != null)
                        {
                            GetFuelReport(period, timeZone);
                            if (fuelReport != null)
                            {
                                res = fuelReport.mileage > 0 ? WebStatic.doubleToStr(fuelReport.consumption / fuelReport.mileage * 100d, 3) : "";
                                period.SetParam("all_fuel", WebStatic.doubleToStr(fuelReport.consumption, 3));
                                period.SetParam("dist", WebStatic.doubleToStr(fuelReport.mileage, 3));
                            }
                        }
                        break;
                    // Total fuel per engine hour, e.g. 30 over 36000 s (10 h) gives 3. Zero engine
                    // hours leave the cell empty.
                    case "avg_all_moto_fuel":
                        if (fuelSensor != null)
                        {
                            GetFuelReport(period, timeZone);
                            if (fuelReport != null)
                            {
                                res = fuelReport.motohours.TotalHours > 0 ? WebStatic.doubleToStr(fuelReport.consumption / fuelReport.motohours.TotalHours, 3) : "";
                                period.SetParam("all_fuel", WebStatic.doubleToStr(fuelReport.consumption, 3));
                                period.SetParam("motohours", WebStatic.doubleToStr(fuelReport.motohours.TotalSeconds));
                            }
                        }
                        break;
                    // Sum of refuelings. Requires a fuelings sensor for which isFuelDRT is false,
                    // plus GPS. It builds the track, stops and fuel series, detects refuelings and
                    // drains, reconciles them and adds up the refuelings that remain. Every
                    // intermediate is cached and shared with the drains case.
                    case "fuelings":
                        if (fuelingsSensor != null && !fuelingsSensor.isFuelDRT() && gpsSens != null)
                        {
                            // The track comes from the GPS sensor here, while the drains case
                            // requests it from the reports manager. Whichever case runs first
                            // decides the cached track.
                            if (track == null) track = (ApiTrack)gpsSens.GetSensorData(period.begin_period, period.end_period, "track");
                            GetStops(period);
                            if (fuelingVals == null)
                            {
                                // Fuel level series with the dtz offset, loaded once and reused by
                                // drains.
                                fuelingVals = (ApiParamValues)reportManager.getReportData(period.begin_period, period.end_period, "graph", "graph;dtz=" + timeZone.ToString(), fuelingsSensor);
                                // When a positive end level of the previous period is known, it is
                                // prepended at the time of the first sample, so the series opens
                                // at that level; with -1 or 0 nothing is added. Only this case
                                // does this, so if drains loads the series first, the cached
                                // series has no such point.
                                if (!fuelingsSensor.isFuelDRT() && fuelLevelOnEndOfPrevPeriod > 0
                                    && fuelingVals.vals.Count > 0)
                                {
                                    fuelingVals.vals.Insert(0, new ValuePoint() { time=fuelingVals.vals[0].time, val=fuelLevelOnEndOfPrevPeriod });
                                }
                            }
                            // A missing or empty series leaves the cell empty and skips detection.
                            if (fuelingVals != null && fuelingVals.vals.Count > 0)
                            {
                                if (fuelings == null)
                                {
                                    fuelings = reportManager.getRefuelings(fuelingsSensor, fuelingVals, track, stops);
                                }
                                if (drains == null)
                                {
                                    // Drains also need the engine-on periods of the addequip
                                    // sensor and the ignition periods; each is fetched only if not
                                    // cached.
                                    if (addSens != null && addSensPeriods == null)
                                    {
                                        addSensPeriods = (ApiRepDI)reportManager.getReportData(period.begin_period, period.end_period, "motohours", "motohours;dtz=" + timeZone.ToString(), addSens);
                                    }
                                    if (ignPeriods == null) GetIgnPeriods(period, timeZone);
                                    drains = reportManager.getDrains(fuelingsSensor, fuelingVals, ignPeriods, track, stops, addSensPeriods);
                                }
                                // Refuelings and drains are merged in start-time order and handed
                                // to filterDrainsAndRefuelings. That call receives both lists by
                                // reference and can replace them. The filter runs on every call,
                                // including on lists already filtered for an earlier cell.
                                List<ReportsManager.RefulDrain> common_list = new List<ReportsManager.RefulDrain>();
                                common_list.AddRange(fuelings);
                                common_list.AddRange(drains);
                                common_list = common_list.OrderBy(x => x.start_dt).ToList();
                                reportManager.filterDrainsAndRefuelings(ref common_list, ref drains, ref fuelings);
                                double tt = 0;
                                // Sum over the refuelings left after filtering; a null list yields
                                // 0.
                                if (fuelings != null)
                                {
                                    for (int i = 0; i < fuelings.Count; i++)
                                    {
                                        tt += fuelings[i].value;
                                    }
                                }
                                res = WebStatic.doubleToStr(tt, 3);
                            }
                        }
                        break;
                    // Sum of drains, built from the same cached data as fuelings. It differs in
                    // where the track comes from and in not prepending the previous period's
                    // level.
                    case "drains":
                        if (fuelingsSensor != null && !fuelingsSensor.isFuelDRT() && gpsSens != null)
                        {
                            if (track == null) track = (ApiTrack)reportManager.getReportData(period.begin_period, period.end_period, "track", "track");
                            if (stops == null)
                            {
                                GetStops(period);
                            }
                            if (fuelingVals == null)
                            {
                                fuelingVals = (ApiParamValues)reportManager.getReportData(period.begin_period, period.end_period, "graph", "graph;dtz=" + timeZone.ToString(), fuelingsSensor);
                            }
                            if (fuelingVals != null && fuelingVals.vals.Count > 0)
                            {
                                if (ignSens != null)
                                {
                                    // Ignition periods are loaded here only when an ignition
                                    // sensor exists. If they are still null, GetIgnPeriods below
                                    // makes the same request regardless of the sensor.
                                    if (ignPeriods == null) ignPeriods = (ApiRepDI)reportManager.getReportData(period.begin_period, period.end_period, "motohours", "motohours;dtz=" + timeZone.ToString());
                                }
                                if (drains == null)
                                {
                                    if (addSens != null && addSensPeriods == null)
                                    {
                                        addSensPeriods = (ApiRepDI)reportManager.getReportData(period.begin_period, period.end_period, "motohours", "motohours;dtz=" + timeZone.ToString(), addSens);
                                    }
                                    if (ignPeriods == null) GetIgnPeriods(period, timeZone);
                                    drains = reportManager.getDrains(fuelingsSensor, fuelingVals, ignPeriods, track, stops, addSensPeriods);
                                }
                                // Refuelings are needed even for the drains total because the
                                // filter takes both lists.
                                if (fuelings == null) fuelings = reportManager.getRefuelings(fuelingsSensor, fuelingVals, track, stops);
                                List<ReportsManager.RefulDrain> common_list = new List<ReportsManager.RefulDrain>();
                                common_list.AddRange(fuelings);
                                common_list.AddRange(drains);
                                common_list = common_list.OrderBy(x => x.start_dt).ToList();
                                reportManager.filterDrainsAndRefuelings(ref common_list, ref drains, ref fuelings);
                                double tt = 0;
                                if (drains != null)
                                {
                                    for (int i = 0; i < drains.Count; i++)
                                    {
                                        tt += drains[i].value;
                                    }
                                }
                                res = WebStatic.doubleToStr(tt, 3);
                            }
                        }
                        break;
                    #endregion

                    #region подстановка адресов
                    // Addresses come from the first GPS fix of the period here and the last one in
                    // stop_address. Neither result is cached, so each cell makes its own requests.
                    case "start_address":
                        if (gpsSens != null)
                        {
                            GPSinfo info = (GPSinfo)reportManager.getReportData(period.begin_period, period.end_period, "firstgpsinfo", "firstgpsinfo");
                            if (info != null)
                            {
                                string addr = fma.getAddress(info.lat, info.lon);
                                res = addr;
                            }
                        }
                        break;
                    case "stop_address":
                        if (gpsSens != null)
                        {
                            GPSinfo info = (GPSinfo)reportManager.getReportData(period.begin_period, period.end_period, "lastgpsinfoperiod", "lastgpsinfoperiod");
                            if (info != null)
                            {
                                string addr = fma.getAddress(info.lat, info.lon);
                                res = addr;
                            }
                        }
                        break;
                    #endregion

                    // Sums engine time over every addequip sensor, making one motohours request
                    // per sensor, and emits the total in seconds. The cell stays empty when the
                    // object has no such sensors.
                    case "add_equip_time":
                        List<Fsensor> addSenss = reportManager.getSensorList4Report("addequip");
                        if (addSenss != null && addSenss.Count > 0)
                        {
                            TimeSpan addTime = new TimeSpan();
                            foreach (Fsensor sens in addSenss)
                            {
                                ApiRepDI periods = (ApiRepDI)reportManager.getReportData(period.begin_period, period.end_period, "motohours", "motohours;dtz=" + timeZone.ToString(), sens);
                                addTime += reportManager.getMotohours(period.begin_period, period.end_period, periods);
                            }
                            res = WebStatic.doubleToStr(addTime.TotalSeconds);
                        }
                        break;
                    // The three CAN distance cases each request start/stop values anew. A null
                    // response, or a result other than "Ok", breaks out of the switch with the
                    // cell empty.
                    case "start_can_dist":
                        if (canDistSens != null)
                        {
                            StartStopValues probeg = (StartStopValues)reportManager.getReportData(period.begin_period, period.end_period, "start_stop", "start_stop", canDistSens);
                            if (probeg == null) break;
                            if (probeg.result != "Ok") break;
                            res = WebStatic.doubleToStr(probeg.start, 3);
                        }
                        break;
                    case "stop_can_dist":
                        if (canDistSens != null)
                        {
                            StartStopValues probeg = (StartStopValues)reportManager.getReportData(period.begin_period, period.end_period, "start_stop", "start_stop", canDistSens);
                            if (probeg == null) break;
                            if (probeg.result != "Ok") break;
                            res = WebStatic.doubleToStr(probeg.stop, 3);
                        }
                        break;
                    case "can_dist":
                        if (canDistSens != null)
                        {
                            StartStopValues probeg = (StartStopValues)reportManager.getReportData(period.begin_period, period.end_period, "start_stop", "start_stop", canDistSens);
                            if (probeg == null) break;
                            if (probeg.result != "Ok") break;
                            res = WebStatic.doubleToStr(probeg.diff, 3);
                        }
                        break;
                    // Summing consecutive differences reduces to last value minus first, e.g. 100,
                    // 105, 112 gives 12. Fewer than two values give 0.
                    case "counter":
                        if (counter != null)
                        {
                            ApiParamValues counterPeriods = (ApiParamValues)reportManager.getReportData(period.begin_period, period.end_period, "graphrt_distr", "graphrt_distr", counter);
                            double counterVal = 0;
                            for (int i = 1; i < counterPeriods.vals.Count; i++)
                                counterVal += counterPeriods.vals[i].val - counterPeriods.vals[i - 1].val;
                            res = WebStatic.doubleToStr(counterVal, 3);
                        }
                        break;
                    // Adds up every odometer value of the period and divides by 1000, e.g. 800 +
                    // 1450 gives 2.25.
                    case "odo_dist":
                        if (distSens != null)
                        {
                            ApiParamValues probeg = (ApiParamValues)reportManager.getReportData(period.begin_period, period.end_period, "odometer", "odometer", distSens);
                            if (probeg == null) break;
                            if (probeg.result != "Ok") break;
                            double dist = 0;
                            for (int i = 0; i < probeg.vals.Count; i++)
                                dist += probeg.vals[i].val;
                            res = WebStatic.doubleToStr(dist / 1000, 3);
                        }
                        break;
                    // Driver active during the period. When none is found, the link string
                    // returned through the out parameter is used instead.
                    case "driver":
                        {
                            string drLink = "";
                            fmDriver driver = fmDriver.getDriverOnDate(reportManager.LocalWorker, reportManager.fobject, period.begin_period, period.end_period, out drLink);
                            if(driver != null)
                                res = driver.Name;
                            else
                                res = drLink;
                        }
                        break;
                    // The three temperature cases share minMaxTherm, computed once from the
                    // temperature series. A result of "Empty data" leaves the cell empty.
                    case "min_therm":
                        if (therm != null)
                        {
                            if (minMaxTherm == null)
                            {
                                ApiParamValues thermVals = (ApiParamValues)reportManager.getReportData(period.begin_period, period.end_period, "graph", "graph;dtz="+timeZone.ToString(), therm);
                                minMaxTherm = ReportsManager.getMinMaxAvg(thermVals);
                            }
                            if (minMaxTherm != null && minMaxTherm.result != "Empty data")
                                res = WebStatic.doubleToStr(minMaxTherm.min, 3);
                        }
                        break;
                    case "avg_therm":
                        if (therm != null)
                        {
                            if (minMaxTherm == null)
                            {
                                ApiParamValues thermVals = (ApiParamValues)reportManager.getReportData(period.begin_period, period.end_period, "graph", "graph;dtz=" + timeZone.ToString(), therm);
                                minMaxTherm = ReportsManager.getMinMaxAvg(thermVals);
                            }
                            if (minMaxTherm != null && minMaxTherm.result != "Empty data")
                                res = WebStatic.doubleToStr(minMaxTherm.avg, 3);
                        }
                        break;
                    case "max_therm":
                        if (therm != null)
                        {
                            if (minMaxTherm == null)
                            {
                                ApiParamValues thermVals = (ApiParamValues)reportManager.getReportData(period.begin_period, period.end_period, "graph", "graph;dtz=" + timeZone.ToString(), therm);
                                minMaxTherm = ReportsManager.getMinMaxAvg(thermVals);
                            }
                            if (minMaxTherm != null && minMaxTherm.result != "Empty data")
                                res = WebStatic.doubleToStr(minMaxTherm.max, 3);
                        }
                        break;
                    // Fuel burned while additional equipment was on, summed over every addequip
                    // sensor and each of its on intervals; needs the main fuel sensor.
                    case "add_equip_fuel":
                        if (fuelSensor == null) break;
                        List<Fsensor> addSensF = reportManager.getSensorList4Report("addequip");
                        if (addSensF == null || addSensF.Count == 0) break;
                        double fuelCons = 0;
                        foreach (Fsensor sens in addSensF)
                        {
                            ApiRepDI periods = (ApiRepDI)reportManager.getReportData(period.begin_period, period.end_period, "motohours", "motohours;dtz=" + timeZone.ToString(), sens);
                            double fuelConsNormAddEquip = 0;
                            // The per-hour norm is an object property, read again for each sensor;
                            // if reading it throws, it stays 0.
                            try { fuelConsNormAddEquip = WebStatic.StrToDbl(reportManager.fobject.ObjectProperties["objAdditEquipFuel"]); }
                            catch { }
                            // Each sensor's useFuelByNorma property chooses between the norm and
                            // the measured fuel; a missing or unparsable value means measured.
                            bool usetFuelByNorma = false;
                            try { usetFuelByNorma = Convert.ToBoolean(sens.SensorProperties["useFuelByNorma"]); }
                            catch { }
                            foreach (RepDIon ign in periods.Igns)
                            {
                                if (usetFuelByNorma)
                                {
                                    // Norm times hours on, e.g. a norm of 6 over 1800 s gives 3.
                                    fuelCons += (fuelConsNormAddEquip * (double)ign.ign_duration) / 60 / 60;
                                }
                                else
                                {
                                    // Measured consumption from the main fuel sensor over exactly
                                    // the on interval, with no previous level (-1).
                                    ReportsManager.FuelConsumption fc = reportManager.getFuelConsumption(fuelSensor, ign.dt, ign.dt.AddSeconds(ign.ign_duration), null, -1, false, timeZone);
                                    if (fc != null)
                                        fuelCons += fc.consumption;
                                }
                            }
                        }
                        res = WebStatic.doubleToStr(fuelCons, 3);
                        break;
                    // Distance covered while additional equipment was on: one repprobeg request
                    // per on interval of every addequip sensor, summed and divided by 1000.
                    case "add_equip_dist":
                        List<Fsensor> addSensD = reportManager.getSensorList4Report("addequip");
                        if (addSensD == null || addSensD.Count == 0) break;
                        double distCons = 0;
                        foreach (Fsensor sens in addSensD)
                        {
                            ApiRepDI periods = (ApiRepDI)reportManager.getReportData(period.begin_period, period.end_period, "motohours", "motohours;dtz=" + timeZone.ToString(), sens);
                            foreach (RepDIon ign in periods.Igns)
                            {
                                RepProbeg rp = (RepProbeg)reportManager.getReportData(ign.dt, ign.dt.AddSeconds(ign.ign_duration), "repprobeg", "repprobeg=0;dtz=" + timeZone.ToString());
                                if (rp != null)
                                    distCons += rp.Total.probeg;
                            }
                        }
                        res = WebStatic.doubleToStr(distCons / 1000, 3);
                        break;
                    // Counts rows of the object's data table whose p_time lies in the period, both
                    // ends included; the bounds are converted by LocalWorker.GetDateTime. An empty
                    // answer leaves the cell empty.
                    case "packets_count":
                        {
                            string tblname = "f_d_" + reportManager.fobject.oid.ToString();
                            string flds = "p_time";
                            string filter = String.Format("p_time>={0} and p_time <={1}", reportManager.LocalWorker.GetDateTime(period.begin_period), reportManager.LocalWorker.GetDateTime(period.end_period));
                            string tmp = reportManager.LocalWorker.SelectField(tblname, flds, filter, fmFunctionDB.Count, "");
                            if (!string.IsNullOrEmpty(tmp))
                            {
                                res = tmp;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the cell name and swallowed; the caller gets whatever res
                // held at that point, normally empty.
                reportManager.LocalWorker.AddError("GetParameterValue in ReportConstructorHelper. param=" + param.name, ex);
            }
            return res;
        }
        #endregion

        #region subroutines fuel
        /// <summary>
        /// Uses the main fuel sensor.
        /// </summary>
        private void GetFuelReport(ReportPeriodInfo period, double timeZone)
        {
            GetFuelReport(period, timeZone, fuelSensor);
        }

        /// <summary>
        /// Fetches only while fuelReport is null; after that the cached report is kept whatever
        /// sensor is passed. The previous period's end level is forwarded to getFuelConsumption.
        /// </summary>
        private void GetFuelReport(ReportPeriodInfo period, double timeZone, Fsensor sens)
        {
            if (fuelReport == null)
            {
                fuelReport = reportManager.getFuelConsumption(sens, period.begin_period, period.end_period, null, this.fuelLevelOnEndOfPrevPeriod, false, timeZone);
            }
        }

        private void GetFuelingReport(ReportPeriodInfo period, double timeZone)
        {
            // When the fuelings sensor is the main fuel sensor, one report serves both and no
            // second request is made. Otherwise fuelingReport gets its own cached request on the
            // fuelings sensor. Callers check that fuelingsSensor is not null before calling.
            if (fuelSensor != null && this.fuelingsSensor.sensor_id == fuelSensor.sensor_id)
            {
                GetFuelReport(period, timeZone);
                this.fuelingReport = fuelReport;
            }
            else if (fuelingReport == null)
            {
                fuelingReport = reportManager.getFuelConsumption(fuelingsSensor, period.begin_period, period.end_period, null, this.fuelLevelOnEndOfPrevPeriod, false, timeZone);
            }
        }
        #endregion

        #region subroutines ignPeriods
        /// <summary>
        /// Ignition periods with the dtz offset, requested without a sensor argument and fetched
        /// once.
        /// </summary>
        private void GetIgnPeriods(ReportPeriodInfo period, double timeZone)
        {
            if (ignPeriods == null)
                ignPeriods = (ApiRepDI)reportManager.getReportData(period.begin_period, period.end_period, "motohours", "motohours;dtz=" + timeZone.ToString());
        }
        /// <summary>
        /// Mileage report, requested with repprobeg=0 and the dtz offset, fetched once.
        /// </summary>
        private void GetRepProbeg(ReportPeriodInfo period, double timeZone)
        {
            if (repProbeg == null)
                repProbeg = (RepProbeg)reportManager.getReportData(period.begin_period, period.end_period, "repprobeg", "repprobeg=0;dtz=" + timeZone.ToString());
        }

        /// <summary>
        /// Stops are requested with a minimum stop length in seconds, taken from the object's
        /// min_stop_time in minutes, e.g. 10 gives 600. A missing or unparsable value keeps 300.
        /// Returns at once when stops are cached.
        /// </summary>
        private void GetStops(ReportPeriodInfo period)
        {
            if (stops != null) return;

            int stop_duration = 300;
            try
            {
                stop_duration = Convert.ToInt32(reportManager.fobject.ObjectProperties["min_stop_time"]) * 60;
            }
            catch
            {
            }
            stops = (ApiStops)reportManager.getReportData(period.begin_period, period.end_period, "stops", "stops=" + stop_duration.ToString());
        }
        #endregion

        #region вспомогательные функции
        /// <summary>
        /// Lists the names written as {name} in a formula, each name once in order of first
        /// appearance, e.g. "{a}+{b}*{a}" gives a and b.
        /// </summary>
        public static List<string> GetFormulaParameters(string formula)
        {
            List<string> res = new List<string>();
            try
            {
                string tmp = formula;
                int guard = 0;
                // The guard caps the loop at 100 iterations, so at most 100 names are returned.
                while (tmp.IndexOf("{") >= 0)
                {
                    guard++;
                    if (guard > 100)
                    {
                        break;
                    }

                    // Takes the text after the first '{' up to the first '}'. A '}' before the
                    // first '{', or no '}' at all, makes Substring throw, and the list gathered so
                    // far is returned.
                    int b = tmp.IndexOf("{") + 1;
                    int e = tmp.IndexOf("}");
                    string tag = tmp.Substring(b, e - b);

                    res.Add(tag);

                    // Replace removes every occurrence of the placeholder, which is why a repeated
                    // name appears only once.
                    tmp = tmp.Replace("{" + tag + "}", "");
                }
            }
            catch (Exception ex)
            {
            }
            return res;
        }

        /// <summary>
        /// Evaluates an arithmetic expression with DataTable.Compute, e.g. "(12.5+7.5)/2" gives 10.
        /// NaN signals empty input, an evaluation error, or a result whose text does not parse as a
        /// double.
        /// </summary>
        public static double CountFormulaValue(string formula)
        {
            double res = double.NaN;
            if (string.IsNullOrEmpty(formula)) return res;
            try
            {
                System.Data.DataTable table = new System.Data.DataTable();
                var val = table.Compute(formula, null);
                if (val != null)
                {
                    if (!double.TryParse(val.ToString(), out res))
                        res = double.NaN;
                }
            }
            catch (Exception ex)
            {
            }
            return res;
        }
        #endregion
    }

}
