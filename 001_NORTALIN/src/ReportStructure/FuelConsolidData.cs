/*
 * Gathers per-period fuel figures for one object. FuelConsolidObjectData.GetObjectData splits the
 * requested range into day periods for the session time zone and calls
 * FuelConsolidObjectDayData.GetPeriodInfo for each one. GetPeriodInfo asks a
 * ReportConstructorHelper for object-level distance, movement, stop and engine-hour values, then
 * builds one record per fuel sensor. For sensors that are not DRT, that record also holds start
 * and stop levels, refuels, drains and graph values. A total day record is appended last, and
 * FuelConsolidSensorData.GetTotal folds a chronological list of sensor records into one total
 * record.
 */
using NORTALIN.Base;
using NORTALIN.ReportStructure;
using NORTALIN.Reference;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Web;
using System.Xml.Serialization;


namespace NORTALIN.ReportStructure
{
    /// <summary>
    /// Fuel figures for one sensor over one period. DRT sensors carry no levels, refuels or graph
    /// values.
    /// </summary>
    class FuelConsolidSensorData
    {
        public UInt64 sid;
        public string name;
        public DateTime day;
        public bool isDRT;
        public double distanceKm;
        public double startFuelLevel;
        public double stopFuelLevel;
        public double allConsumption;
        public double moveConsumption;
        public double stopConsumption;
        public double moveConsumption100km;
        public double stopConsumption1hour;
        /// <summary>
        /// Engine-hour seconds: stopMotohoursSeconds takes the idle engine time and
        /// allMotohoursSeconds the whole engine time, both copied from the object-level values.
        /// </summary>
        public Int64 allMotohoursSeconds;

        public Int64 stopMotohoursSeconds;
        /// <summary>
        /// Sums consumption, distance and engine seconds, concatenates refuels and graph values,
        /// and recomputes the averages from the sums. Example: 12 litres moving over 150 km gives 8
        /// per 100 km, and 3 litres idle over 5400 seconds (1.5 hours) gives 2 per hour. Start and
        /// stop levels come from the first and last items, so the list must be in time order. An
        /// empty list yields a zeroed total.
        /// </summary>
        public static FuelConsolidSensorData GetTotal(List<FuelConsolidSensorData> data)
        {
            FuelConsolidSensorData ds = new FuelConsolidSensorData();
            ds.isTotal = true;

            if (data.Count == 0) return ds;
            foreach (FuelConsolidSensorData x in data)
            {
                ds.allConsumption += x.allConsumption;
                ds.moveConsumption += x.moveConsumption;
                ds.refuelings.AddRange(x.refuelings);
                ds.sensorGraphVals.vals.AddRange(x.sensorGraphVals.vals);
                ds.stopConsumption += x.stopConsumption;
                ds.distanceKm += x.distanceKm;
                ds.stopMotohoursSeconds += x.stopMotohoursSeconds;
                ds.allMotohoursSeconds += x.allMotohoursSeconds;
            }
            ds.moveConsumption100km = (ds.distanceKm > 0) ? (ds.moveConsumption / ds.distanceKm * 100) : 0;
            ds.stopConsumption1hour = (ds.stopMotohoursSeconds > 0) ? ds.stopConsumption / (TimeSpan.FromSeconds(ds.stopMotohoursSeconds).TotalHours) : 0;
            ds.startFuelLevel = data[0].startFuelLevel;
            ds.stopFuelLevel = data[data.Count - 1].stopFuelLevel;
            return ds;
        }
        public bool isTotal = false;
        internal ApiParamValues sensorGraphVals=new ApiParamValues();
        public List<ReportsManager.RefulDrain> refuelings = new List<ReportsManager.RefulDrain>();


    }

    class FuelConsolidObjectDayData
    {


        /// <summary>
        /// Turns a null or empty parameter string into "0" so the numeric conversions below always
        /// get a number.
        /// </summary>
        private static string CheckParameterValue(string val)
        {
            if (String.IsNullOrEmpty(val)) return "0";
            return val;

        }
        /// <summary>
        /// The object-level values are queried once per period; each fuel sensor then gets its own
        /// record from the same helper and period info.
        /// </summary>
        public static FuelConsolidObjectDayData GetPeriodInfo(FMWork worker, DateTime start, DateTime stop,
            FObject obj, fmSession sess)
        {
            FuelConsolidObjectDayData ds = new FuelConsolidObjectDayData();
            ds.startPeriod = start;
            ds.stopPeriod = stop;
            List<Fsensor> fsensors = obj.reports_manager.getSensorList4Report("fuel");


            // rpi is passed by ref to every query, so all of them share this one period instance.
            ReportConstructorHelper rch = new ReportConstructorHelper(obj.reports_manager, sess.Lang);
            ReportPeriodInfo rpi = new ReportPeriodInfo();
            rpi.begin_period = start;
            rpi.end_period = stop;
            rch.fma = new FMAclient(worker, obj.CompanyId, sess.Lang);
            ds.distanceKm = WebStatic.StrToDbl(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "dist" }, ref rpi, sess.Time_zone,sess.Lang)));
            ds.moveTimeSeconds = Convert.ToInt64(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "run_time" }, ref rpi, sess.Time_zone, sess.Lang)));
            // Movement start and end are read from the helper's repProbeg totals after the
            // distance and run-time queries.
            ds.startMove = rch.repProbeg.Total.dt_move_from;
            ds.stopMove = rch.repProbeg.Total.dt_move_end;
            ds.stopTimeSeconds = Convert.ToInt64(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "stop_time" }, ref rpi, sess.Time_zone, sess.Lang)));
            // Idle and total engine time are held locally and copied into every sensor record
            // below.
            Int64 motoidle_time = Convert.ToInt64(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "idle_time" }, ref rpi, sess.Time_zone, sess.Lang)));
            Int64 motohours_time = Convert.ToInt64(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "motohours" }, ref rpi, sess.Time_zone, sess.Lang)));

            foreach (Fsensor fsens in fsensors)
            {
                // The helper's per-sensor fields are cleared before each sensor, so nothing set
                // for the previous sensor is read for this one.
                rch.fuelingReport = null;
                rch.fuelReport = null;
                rch.fuelingVals = null;

                rch.fuelings = null;
            rch.drains = null;

                rch.fuelingsSensor = null;
                rch.fuelSensor = null;
                
                
                // Only non-DRT sensors become the refuelling sensor; every sensor becomes the
                // consumption sensor.
                if (!fsens.isFuelDRT()) rch.fuelingsSensor = fsens;

                rch.fuelSensor = fsens;

                FuelConsolidSensorData fcsd = new FuelConsolidSensorData();


                fcsd.isDRT = fsens.isFuelDRT();
                fcsd.name = fsens.SensorName;
                fcsd.sid = fsens.Sensor_id;
                fcsd.allConsumption = WebStatic.StrToDbl(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "all_fuel" }, ref rpi, sess.Time_zone, sess.Lang)));
                fcsd.moveConsumption = WebStatic.StrToDbl(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "run_fuel" }, ref rpi, sess.Time_zone, sess.Lang)));
                fcsd.moveConsumption100km = WebStatic.StrToDbl(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "avg_dist_run_fuel" }, ref rpi, sess.Time_zone, sess.Lang)));
                fcsd.stopConsumption = WebStatic.StrToDbl(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "idle_fuel" }, ref rpi, sess.Time_zone, sess.Lang)));
                fcsd.stopConsumption1hour = WebStatic.StrToDbl(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "avg_idle_fuel" }, ref rpi, sess.Time_zone, sess.Lang)));

                // Levels, refuels, drains and graph values are read only for non-DRT sensors. DRT
                // records keep zero levels and empty lists.
                if (!fcsd.isDRT)
                {
                    fcsd.startFuelLevel = WebStatic.StrToDbl(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "start_fuel_level" }, ref rpi, sess.Time_zone, sess.Lang)));
                    fcsd.stopFuelLevel = WebStatic.StrToDbl(CheckParameterValue(rch.GetParameterValue(new reportConstructorCell() { name = "stop_fuel_level" }, ref rpi, sess.Time_zone, sess.Lang)));

                    // After this query, the refuels and drains are taken from the helper's
                    // fuelings and drains fields, cloned, merged into one list and sorted by start
                    // time.
                    string fuelings_ = rch.GetParameterValue(new reportConstructorCell() { name = "fuelings" }, ref rpi, sess.Time_zone, sess.Lang);

                    if (rch.fuelings != null)
                    {

                        foreach (ReportsManager.RefulDrain rd in rch.fuelings)
                            fcsd.refuelings.Add(rd.clone());
                    }
                    if (rch.drains != null)
                    {
                        foreach (ReportsManager.RefulDrain rd in rch.drains)
                            fcsd.refuelings.Add(rd.clone());
                    }
                    fcsd.refuelings = fcsd.refuelings.OrderBy((x => x.start_dt)).ToList();
                    if (rch.fuelingVals != null && rch.fuelingVals.vals.Count > 0)
                        fcsd.sensorGraphVals.vals.AddRange(rch.fuelingVals.vals);
                }
                // Object-level distance and engine values are copied into every sensor record, and
                // day is the period start.
                fcsd.distanceKm = ds.distanceKm;
                fcsd.day = ds.startPeriod;
                fcsd.stopMotohoursSeconds = motoidle_time;
                fcsd.allMotohoursSeconds = motohours_time;
                ds.sensorsData.Add(fcsd);

                


            }
            return ds;
        }
        public bool isTotal = false;
        public DateTime startMove;
        public DateTime stopMove;
        public DateTime startPeriod;
        public DateTime stopPeriod;
        public double distanceKm;
        public Int64 moveTimeSeconds;
        public Int64 stopTimeSeconds;
        

        internal List<FuelConsolidSensorData> sensorsData = new List<FuelConsolidSensorData>();
    }


    class FuelConsolidObjectData
    {
        public static FuelConsolidObjectData GetObjectData(FMWork worker, DateTime startPeriod, DateTime stopPeriod,
            bool splitByDay, FObject obj, fmSession sess)
        {
            FuelConsolidObjectData rcod = new FuelConsolidObjectData();
            rcod.name = obj.object_name;
            rcod.oid = obj.oid;
            List<Fsensor> fsensors = obj.reports_manager.getSensorList4Report("fuel");
            // With no fuel sensors the record keeps only its name and oid, with no day rows and no
            // total.
            if (fsensors == null || fsensors.Count == 0)
                return rcod;
            List<ReportsManager.Periods> periods = new List<ReportsManager.Periods>();
            // Day periods are computed by the reports manager from the requested range and the
            // session time-zone offset.
            periods = obj.reports_manager.getUTCPeriodsByDays(startPeriod, stopPeriod, sess.Time_zone);

            foreach (ReportsManager.Periods p in periods)
            {
                rcod.daysData.Add(FuelConsolidObjectDayData.GetPeriodInfo(worker, p.begin, p.end, obj, sess));
            }


            // The total is computed before it is added, so it ends up as the last element of
            // daysData and is not counted in itself.
            FuelConsolidObjectDayData t = GetTotal(rcod);
            rcod.daysData.Add(t);
            return rcod;
        }
        /// <summary>
        /// Sums distance, movement and stop seconds over daysData, so it must be called before a
        /// total record is in the list. Movement start comes from the first day with movement and
        /// movement end from the last such day. Example: days with 0, 3600 and 1800 seconds of
        /// movement take the start from the second day and the end from the third. With no moving
        /// day both stay at their defaults, and the total's sensorsData is left empty.
        /// </summary>
        public static FuelConsolidObjectDayData GetTotal(FuelConsolidObjectData data)
        {

            FuelConsolidObjectDayData d = new FuelConsolidObjectDayData();
            d.isTotal = true;
            d.distanceKm = data.daysData.Sum(x => x.distanceKm);
            d.moveTimeSeconds = data.daysData.Sum(x => x.moveTimeSeconds);
            d.stopTimeSeconds = data.daysData.Sum(x => x.stopTimeSeconds);
            FuelConsolidObjectDayData fod = data.daysData.FirstOrDefault(x => x.moveTimeSeconds > 0);
            if (fod != null) d.startMove = fod.startMove;
            FuelConsolidObjectDayData lod = data.daysData.LastOrDefault(x => x.moveTimeSeconds > 0);
            if (lod != null) d.stopMove = lod.stopMove;

            return d;
        }
        public string name;
        public UInt64 oid;

        internal List<FuelConsolidObjectDayData> daysData = new List<FuelConsolidObjectDayData>();
    }

}
