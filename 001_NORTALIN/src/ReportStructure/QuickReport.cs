/*
 * Builds an activity log for one object over one time window: movement and parking periods, plus
 * refuelings and drains when requested, each as a row with distance, fuel, engine hours and a
 * start address. FillReportData is the entry point. It prepares a fixed set of data sources
 * against one shared ReportHelper and turns the helper's move, stop and sensor-cache results into
 * QuickReportAction rows. It then sorts the rows, computes QuickReportTotal and converts row times
 * to the session's local zone. FillActionParams queries the same prepared sources once per row, so
 * preparation must finish before any row is built.
 */
using NORTALIN.Base;
using NORTALIN.ReportDesigner;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Web;

namespace NORTALIN.ReportStructure
{
    public class QuickReport
    {
        public ulong oid { set; get; }
        /// <summary>
        /// Set to "Ok" by the constructor and switched to "error" only when the object cannot be
        /// loaded; extension then carries the translated message.
        /// </summary>
        public string result { set; get; }
        public string extension { set; get; }
        public List<QuickReportAction> actions { set; get; }
        public QuickReportTotal total { set; get; }

        public QuickReport()
        {
            actions = new List<QuickReportAction>();
            result = "Ok";
        }

        public void FillReportData(QuickReportSettings reportSettings, fmSession session, FMWork worker)
        {
            FObject obj = new FObject(worker, reportSettings.oid, true, session.Lang, null);
            obj.SetWorkReport();
            // An object whose oid is 0 counts as missing: the row list stays empty and no totals
            // are computed, so total remains null.
            if (obj == null || obj.oid == 0)
            {
                result = "error";
                extension = WebStatic.lang.translate("ErrorObjectNotExisits", session.Lang);
                return;
            }

            DateTime from = session.GetUTCTime(reportSettings.from);
            DateTime to = session.GetUTCTime(reportSettings.to);
            DateTime now = DateTime.UtcNow;
            // The end of the window is clamped to the current UTC moment, truncated to whole
            // seconds: with now at 12:30:45.678, a requested end of 13:00 becomes 12:30:45.
            if (to > now)
                to = new DateTime(now.Year, now.Month, now.Day,
                now.Hour , now.Minute , now.Second);
            
            // One helper covers just this object; every data source is prepared and later queried
            // against it.
            ReportHelper helper = new ReportHelper(
                new ReportSettings() { from = from, objUids = new List<ulong>() { reportSettings.oid }, to = to }, obj, session);  

            // Each lookup uses First, so a data source missing from the catalogue throws
            // InvalidOperationException instead of being skipped.
            List<DataSource> all = DataSource.GetAll(session.Lang);
            List<DataSource> needDataSources = new List<DataSource>();
            needDataSources.Add(all.First(x => x.sysName == "dist"));
            needDataSources.Add(all.First(x => x.sysName == "all_fuel"));
            needDataSources.Add(all.First(x => x.sysName == "motohours"));
            needDataSources.Add(all.First(x => x.sysName == "start_address"));
            needDataSources.Add(all.First(x => x.sysName == "stop_time"));

            // The drain and fueling sources are prepared only when requested, which matches the
            // later loop that reads refuelings and drains from the sensor cache.
            if (reportSettings.showFuelingsDrains)
            {
                needDataSources.Add(all.First(x => x.sysName == "drains"));
                needDataSources.Add(all.First(x => x.sysName == "fuelings"));
            }
            
            // Preparation runs for all sources before any period is read from the helper below.
            foreach (DataSource ds in needDataSources)
                ds.PrepareDataForReport(helper);

            foreach (Period p in helper.movesPeriods)
            {
                QuickReportAction act = new QuickReportAction();
                act.actionType = QuickReportActionEnum.Move;
                act.start = p.start;
                act.stop = p.stop;
                act.duration = p.Duration;
                act.actionName = QuickReportAction.GetActionName(QuickReportActionEnum.Move, session.Lang);
                act.icon = "icon-46";
                FillActionParams(act, helper, needDataSources);
                actions.Add(act);
            }

            foreach (Period p in helper.stopsPeriods)
            {
                QuickReportAction act = new QuickReportAction();
                act.actionType = QuickReportActionEnum.Parking;
                act.start = p.start;
                act.stop = p.stop;
                act.duration = p.Duration;
                act.actionName = QuickReportAction.GetActionName(QuickReportActionEnum.Parking, session.Lang);
                act.icon = "icon-70";
                FillActionParams(act, helper, needDataSources);
                actions.Add(act);
            }

            if (reportSettings.showFuelingsDrains)
            {
                // sensorCache is enumerated as DictionaryEntry values; entries that are not
                // SensorCacheData, or that hold no refuelings or drains, add no rows.
                foreach (DictionaryEntry entry in helper.sensorCache)
                {
                    SensorCacheData data = entry.Value as SensorCacheData;
                    if (data == null || data.refuelingsAndDrains == null || data.refuelingsAndDrains.Count == 0)
                        continue;

                    foreach (ReportsManager.RefulDrain refDrain in data.refuelingsAndDrains)
                    {
                        QuickReportAction act = new QuickReportAction();
                        // One row per event: the drain flag picks the type, and the measured
                        // amount goes both into the name, formatted to one decimal, and into
                        // actionDoubleValue, which FillTotal sums.
                        act.actionType = (refDrain.drain ? QuickReportActionEnum.Drain : QuickReportActionEnum.Refueling);
                        act.start = refDrain.start_dt;
                        act.stop = refDrain.stop_dt;
                        act.duration = refDrain.stop_dt - refDrain.start_dt;
                        act.icon = "icon-58";
                        act.actionName = QuickReportAction.GetActionName(act.actionType, session.Lang) + ": " + WebStatic.doubleToStr(refDrain.value, 1);
                        act.actionDoubleValue = refDrain.value;
                        FillActionParams(act, helper, needDataSources);
                        actions.Add(act);
                    }

                }
            }

            // OrderBy is stable, so rows with equal start times keep their insertion order: moves,
            // then parkings, then fuel events.
            actions = actions.OrderBy(x => x.start).ToList();
            // Totals are taken while times are still UTC and before row fuel is rounded; with two
            // rows of 0.14, each row shows 0.1 but total fuel is 0.28, rounded to 0.3.
            FillTotal();
            foreach (QuickReportAction act in actions)
            {
                // Conversion to local time happens last, so sorting and totals both work on UTC
                // values.
                act.start = session.GetLocalTime(act.start);
                act.stop = session.GetLocalTime(act.stop);
                act.fuel = Math.Round(act.fuel, 1);
            }


        }


        /// <summary>
        /// Sums the rows into a fresh QuickReportTotal. Distance, fuel and engine hours come only
        /// from move and parking rows, so the values FillActionParams also computes for refueling
        /// and drain rows are left out of these sums.
        /// </summary>
        private void FillTotal()
        {
            total = new QuickReportTotal();
            foreach (QuickReportAction act in actions)
            {
                bool isPeriod = act.actionType == QuickReportActionEnum.Move || act.actionType == QuickReportActionEnum.Parking;
                if (isPeriod)
                    total.distance += act.distance;
                if (act.actionType == QuickReportActionEnum.Drain)
                    total.drains += act.actionDoubleValue;
                if (act.actionType == QuickReportActionEnum.Refueling)
                    total.refielings += act.actionDoubleValue;
                if (isPeriod)
                {
                    total.fuel += act.fuel;
                    total.motoHours += act.motoHours;
                }
                // Move and parking times are taken as stop minus start, not from the duration
                // field.
                if (act.actionType == QuickReportActionEnum.Parking)
                    total.parkingTime += act.stop - act.start;
                if (act.actionType == QuickReportActionEnum.Move)
                    total.moveTime += act.stop - act.start;
            }

            // Only fuel, drains and refuelings are rounded here; distance is already a sum of
            // values that the QuickReportAction.distance setter rounded to one decimal.
            total.fuel = Math.Round(total.fuel, 1);
            total.drains = Math.Round(total.drains, 1);
            total.refielings = Math.Round(total.refielings, 1);
           
            
        }

        /// <summary>
        /// Fills distance, fuel, engine hours and address for one row by asking each prepared
        /// source for a value over the row's own start-to-stop window. The same filter and out
        /// variable are reused, and each call overwrites val before it is read.
        /// </summary>
        private void FillActionParams(QuickReportAction act, ReportHelper helper, List<DataSource> needDataSources)
        {
            double val = 0;
            FilterForData filter = new FilterForData();
            DataSource ds = needDataSources.First(x => x.sysName == "dist");
            ds.GetValueByPeriod( new List<ReportHelper>() { helper },
                new List<Period>() { new Period() { start = act.start, stop = act.stop } }, out val, filter, null);
            act.distance = val;
            // Parking rows always report zero distance, whatever the distance source returns for
            // that window.
            if (act.actionType == QuickReportActionEnum.Parking)
                act.distance = 0;
            ds = needDataSources.First(x => x.sysName == "all_fuel");
            ds.GetValueByPeriod( new List<ReportHelper>() { helper },
                new List<Period>() { new Period() { start = act.start, stop = act.stop } }, out val, filter, null);
            act.fuel = val;
            ds = needDataSources.First(x => x.sysName == "motohours");
            ds.GetValueByPeriod(new List<ReportHelper>() { helper },
                new List<Period>() { new Period() { start = act.start, stop = act.stop } }, out val, filter, null);
            // The engine-hours value is read as seconds, so 5400 becomes a TimeSpan of 1:30:00.
            act.motoHours = TimeSpan.FromSeconds(val);
            ds = needDataSources.First(x => x.sysName == "start_address");
            // For the address, the string returned by GetValueByPeriod is kept and the out value
            // is ignored.
            act.address = ds.GetValueByPeriod(new List<ReportHelper>() { helper },
                new List<Period>() { new Period() { start = act.start, stop = act.stop } }, out val, filter, null);
            
        }
    }

    /// <summary>
    /// Input to FillReportData: from and to are converted with session.GetUTCTime there, and
    /// showFuelingsDrains defaults to true.
    /// </summary>
    public class QuickReportSettings
    {
        public DateTime from { set; get; }
        public DateTime to { set; get; }
        public ulong oid { set; get; }
        public bool showFuelingsDrains { set; get; }
        public QuickReportSettings()
        {
            showFuelingsDrains = true;
        }
    }

    /// <summary>
    /// One row of the report; start and stop hold UTC while FillReportData builds and totals the
    /// rows, and local time once it returns.
    /// </summary>
    public class QuickReportAction
    {
        public QuickReportActionEnum actionType { set; get; }
        public DateTime start { set; get; }
        public DateTime stop { set; get; }
        public TimeSpan duration { set; get; }
        public string actionName { set; get; }
        public string address { set; get; }
        public string icon { set; get; }
        /// <summary>
        /// Every assigned value is rounded to one decimal, so 12.37 is stored as 12.4 and the
        /// totals add the rounded values.
        /// </summary>
        public double distance {
            set { _distance = Math.Round(value, 1);}
            get { return _distance;}                       
        }
        
        public double fuel { set; get; }
        public TimeSpan motoHours { set; get; }
        public double actionDoubleValue { set; get; }

        /// <summary>
        /// Returns the translated label for a row type, or an empty string for any value the switch
        /// does not list; parking rows use the key "Stopping".
        /// </summary>
        public static string GetActionName(QuickReportActionEnum actionType, string lang)
        {
            string res = "";
            switch (actionType)
            {
                case QuickReportActionEnum.Drain:
                    res = WebStatic.lang.translate("Drain", lang);
                    break;

                case QuickReportActionEnum.Refueling:
                    res = WebStatic.lang.translate("Refueling", lang);
                    break;
                case QuickReportActionEnum.Move:
                    res = WebStatic.lang.translate("Moving", lang);
                    break;
                case QuickReportActionEnum.Parking:
                    res = WebStatic.lang.translate("Stopping", lang);
                    break;
            }

            return res;

        }

        double _distance = 0;

    }

    /// <summary>
    /// Aggregates filled by FillTotal: fuel, drains and refielings are rounded to one decimal, and
    /// the two time fields are sums of stop minus start.
    /// </summary>
    public class QuickReportTotal
    {
        public double distance { set; get; }
        public double fuel { set; get; }
        public TimeSpan motoHours { set; get; }
        public TimeSpan moveTime { set; get; }
        public TimeSpan parkingTime { set; get; }
        public double refielings { set; get; }
        public double drains { set; get; }


    }
}
