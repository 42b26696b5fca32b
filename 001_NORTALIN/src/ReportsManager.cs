/*
 * Turns one tracked object's sensor data into report figures: fuel consumption, refuel and drain
 * events, idle and moving time, mileage, speeding runs and schedule or shift periods. It picks a
 * sensor for each report kind and fetches data through that sensor with getReportData. Refuels and
 * drains are detected in a fuel-level series, neighbouring opposite events can be merged away, and
 * events are split at day or period borders before getFuelConsumption totals them. Interval
 * helpers clip, invert and intersect period lists, held either as start plus duration in seconds
 * (ApiRepDI) or as begin and end (Periods). Several loops break at the first item past the window,
 * so they expect inputs sorted by time, and many methods catch exceptions, logging them through
 * LocalWorker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Web;
using NORTALIN.Sensors;
using System.Globalization;
using NORTALIN.Schedules;
using NORTALIN.ReportStructure;

namespace NORTALIN
{
    /// <summary>
    /// Holds one object (fobject) and the worker used for logging. Sensor lookups, object and
    /// sensor properties and data fetches all go through fobject.
    /// </summary>
    public class ReportsManager
    {
        /// <summary>
        /// ISListAddPoint lets a new state overwrite a stored No or Have, but it never overwrites a
        /// stored Begin or End.
        /// </summary>
        public enum PointStates { No, Begin, End, Have }

        /// <summary>
        /// A time mark that carries an ignition state and a stop state. ISListAddPoint merges marks
        /// that share the same dt.
        /// </summary>
        public class Points
        {
            public DateTime dt;
            public PointStates Ign;
            public PointStates Stop;

            public Points(DateTime dt, PointStates Ign, PointStates Stop)
            {
                this.dt = dt;
                this.Ign = Ign;
                this.Stop = Stop;
            }
        }

        /// <summary>
        /// Result of getFuelConsumption. mileage is in kilometres (track dst summed, then divided
        /// by 1000). moveaverageConsumption is per 100 km and idleaverageConsumption is per idle
        /// hour. The volumes are in the fuel sensor's own units.
        /// </summary>
        public class FuelConsumption
        {
            public DateTime start_dt;
            public DateTime stop_dt;
            public double start_value;
            public int start_index;
            public double stop_value;
            public int stop_index;
            public double consumption;
            public TimeSpan motohours ;
            public TimeSpan idlehours ;
            public double idleconsumption;
            public double parkingConsumption;
            public double moveconsumption;
            public double moveaverageConsumption;
            public double idleaverageConsumption;
            public double mileage ;
            /// <summary>
            /// Left empty by the code shown.
            /// </summary>
            public string day_name = "";
            public double drainsVolume = 0;
            public double refuelingsVolume = 0;
        }

        /// <summary>
        /// A single fuel event. drain is true for a loss and false for a gain. value is the
        /// positive amount, start_index and stop_index point into the fuel series used to detect
        /// it, and dt is the time used to decide which report period the event belongs to.
        /// </summary>
        public class RefulDrain
        {
            public bool drain { get; set; }
            public double value { get; set; }
            public DateTime dt { get; set; }
            public DateTime start_dt { get; set; }
            public DateTime stop_dt { get; set; }
            public int start_index { get; set; }
            public int stop_index { get; set; }
            public double start_level { get; set; }
            public double stop_level { get; set; }
            public double lat { get; set; }
            public double lon { get; set; }
            /// <summary>
            /// all_val keeps the event's full amount after a split cuts value into parts.
            /// hasCountedForConsumption stops getFuelConsumption from adding the same refuel twice
            /// when one list is reused for several periods. sensor_name and sensorId record the
            /// source sensor.
            /// </summary>
            [NonSerialized]
            public double all_val = 0;
            [NonSerialized]
            public bool hasCountedForConsumption = false;
            [NonSerialized]
            public string sensor_name;
            [NonSerialized]
            public bool is_drt_sensor;
            [NonSerialized]
            public UInt64 sensorId;

            /// <summary>
            /// Used when an event is cut in two. In the copy, hasCountedForConsumption starts out
            /// false, so the second part of a split refuel is counted for consumption on its own.
            /// </summary>
            public RefulDrain clone()
            {
                RefulDrain rd = new RefulDrain();
                rd.drain = this.drain;
                rd.dt = this.dt;
                rd.lat = this.lat;
                rd.lon = this.lon;
                rd.start_dt = this.start_dt;
                rd.start_index = this.start_index;
                rd.start_level = this.start_level;
                rd.stop_dt = this.stop_dt;
                rd.stop_index = this.stop_index;
                rd.stop_level = this.stop_level;
                rd.value = this.value;
                rd.all_val = this.all_val;
                rd.sensor_name = this.sensor_name;
                return rd;
            }
        }

        /// <summary>
        /// An interval produced by getIdleMoveTimes. duration is in seconds and end equals dt plus
        /// duration. isIdle is true for ignition-on time during stops and false for moving time.
        /// </summary>
        public class IdleMoveTimes
        {
            public DateTime dt;
            public int duration;
            public bool isIdle;
            public DateTime end;
        }

        /// <summary>
        /// Target for error and debug logs. Several methods check it for null before use.
        /// </summary>
        public FMWork LocalWorker;
        public NORTALIN.Base.FObject fobject;
        /// <summary>
        /// getReportData hands this client to the gps sensor before it fetches stops.
        /// </summary>
        public NORTALIN.Base.FMAclient FMA = null;

        /// <summary>
        /// A named time range. duration is recomputed from begin and end on each read.
        /// </summary>
        public class Periods
        {
            public DateTime begin;
            public DateTime end;
            public TimeSpan duration
            {
                get
                {
                    return (end - begin);
                }
            }
            public string name = "";

            public Periods()
            {
            }
            public Periods(DateTime start, DateTime stop, string _name)
            {
                begin = start;
                end = stop;
                name = _name;
            }

            /// <summary>
            /// Returns a new list holding the periods that last at least min_duration_seconds, and
            /// leaves the input unchanged. With 300, a 5-minute period stays and a 299-second
            /// period is dropped.
            /// </summary>
            public static List<Periods> filterByDuration(List<Periods> data, int min_duration_seconds)
            {
                List<Periods> all = new List<Periods>();

                foreach (Periods p in data)
                {
                    if ((p.end - p.begin).TotalSeconds >= min_duration_seconds) all.Add(p);
                }

                return all;
            }
        }

        public class PeriodsWithDistPlaton : PeriodsWithDist
        {
            public string routeName = "";
            /// <summary>
            /// The comparison is strict: with dist_m 1000, a period of exactly 1000 m is dropped.
            /// </summary>
            public static List<PeriodsWithDistPlaton> filterByMinDist(List<PeriodsWithDistPlaton> list, double dist_m)
            {
                List<PeriodsWithDistPlaton> res = new List<PeriodsWithDistPlaton>();
                foreach (PeriodsWithDistPlaton period in list)
                    if (period.dist > dist_m)
                        res.Add(period);
                return res;
            }
        }

        /// <summary>
        /// A time range with a distance. dist starts at 0 and unEnded starts false.
        /// </summary>
        public class PeriodsWithDist
        {
            public DateTime begin;
            public DateTime end;
            public double dist = 0;
            public bool unEnded = false;

            public PeriodsWithDist()
            {
            }
            public PeriodsWithDist(DateTime start, DateTime stop)
            {
                begin = start;
                end = stop;
            }
        }

        public ReportsManager(NORTALIN.Base.FObject _fo, FMWork _worker)
        {
            fobject = _fo;
            LocalWorker = _worker;
        }

        /// <summary>
        /// Maps a report kind to one sensor. "probeg" is answered with the gps sensor. "fuel" goes
        /// through the type-priority choice in getFuelConsumptionSensor. "ign", "motohours" and
        /// unknown kinds return the first allowed sensor of that kind. gps and the acceleration
        /// kinds come straight from the sensor manager without the allowed-for-report filter. Any
        /// exception is logged and the method returns null.
        /// </summary>
        public Sensors.Fsensor getSensor4Report(string report)
        {
            try
            {
                switch (report)
                {
                    case "probeg": return getSensor4Report("gps");
                    case "fuel": return getFuelConsumptionSensor();

                    case "ign":
                    case "motohours":
                        List<Sensors.Fsensor> fsl = getSensorList4Report("motohours");
                        if (fsl.Count > 0) return fsl[0];
                        return null;

                    case "gps":
                    case "acc_x_max":
                    case "acc_x_min":
                    case "acc_y_max":
                    case "acc_y_min":
                        return fobject.sensorManager.getHighLevelSensor(report);

                    case "fuelings": return getFuelingsSensor();

                    default:
                        List<Sensors.Fsensor> fsl2 = getSensorList4Report(report);
                        if (fsl2.Count > 0) return fsl2[0];
                        return null;
                }
            }
            catch (Exception x)
            {
                if (LocalWorker != null) LocalWorker.AddError("ReportsManager getSensor4Report, object_id=" + fobject.oid, x);
            }
            return null;
        }

        /// <summary>
        /// Keeps only the sensors whose isAllowedForReport is true. If the sensor manager throws,
        /// the error is logged and the sensors collected so far are returned, so an empty list can
        /// mean either no sensors or a failure.
        /// </summary>
        public List<Fsensor> getSensorList4Report(string report)
        {
            List<Fsensor> allowedSensors = new List<Fsensor>();
            List<Fsensor> allSensors = new List<Fsensor>();
            try
            {
                allSensors = fobject.sensorManager.getHighLevelSensors(report, false);
                foreach (Fsensor fs in allSensors)
                {
                    if (fs.isAllowedForReport()) allowedSensors.Add(fs);
                }
            }
            catch (Exception x)
            {
                if (LocalWorker != null) LocalWorker.AddError("ReportsManager getSensorList4Report, object_id=" + fobject.oid, x);
            }
            return allowedSensors;
        }

        /// <summary>
        /// Optional clean-up, switched on by the object property filterSerialRefuelings. It removes
        /// pairs of neighbouring events of opposite kind that are close in time and similar in
        /// size. Example: a drain of 50 at 10:00 and a refuel of 48 at 10:06 are 6 minutes apart
        /// and differ by |48-50|/50 = 4%, so both go when the limits are 10 and 10. all must be
        /// sorted by time, because only adjacent entries are compared. The three lists are changed
        /// in place.
        /// </summary>
        public void filterDrainsAndRefuelings(ref List<RefulDrain> all, ref List<RefulDrain> drains, ref List<RefulDrain> refuels)
        {
            bool mergeDrainsAndRefulings = false;
            int mergeDrainsAndRefulingsTime = 10;   //минуты
            int mergeDrainsAndRefulingsValue = 10;  //проценты
            // With fewer than two events there is no pair to check.
            if (all.Count <= 1) return;
            try
            {
                string sttmp;
                // A failure while reading or converting this property falls into the outer empty
                // catch, and all three lists are left untouched.
                sttmp = fobject.ObjectProperties["filterSerialRefuelings"];
                if (String.IsNullOrEmpty(sttmp)) mergeDrainsAndRefulings = false;
                else mergeDrainsAndRefulings = Convert.ToBoolean(sttmp);
                if (!mergeDrainsAndRefulings) return;

                try //по умолчанию - 10
                {
                    // A value that does not convert leaves the default minutes.
                    sttmp = fobject.ObjectProperties["filterSerialTime"];
                    if (!String.IsNullOrEmpty(sttmp)) mergeDrainsAndRefulingsTime = Convert.ToInt32(sttmp);
                }
                catch { }
                try //по умолчанию - 10
                {
                    sttmp = fobject.ObjectProperties["filterSerialPercent"];
                    if (!String.IsNullOrEmpty(sttmp)) mergeDrainsAndRefulingsValue = Convert.ToInt32(sttmp);
                }
                catch { }
                List<DateTime> timesToDelete = new List<DateTime>();
                bool isEnd = false;
                // Events of the same kind never pair. After a pair is found, isEnd skips the next
                // index, so an event can join at most one pair.
                for (int i = 0; i < all.Count - 1; i++) //фильтрация
                {
                    if (isEnd)
                    {
                        isEnd = false;
                        continue;
                    }
                    if (all[i].drain == all[i + 1].drain) continue;
                    if (Math.Abs((all[i + 1].dt - all[i].dt).TotalMinutes) <= mergeDrainsAndRefulingsTime)
                    {
                        // The difference is taken relative to the earlier event's size. If that
                        // event's value is 0, the ratio is Infinity or NaN, the test below fails
                        // and no pair is made.
                        double persVal = (Math.Abs(Math.Abs(all[i + 1].value) - Math.Abs(all[i].value)) / Math.Abs(all[i].value)) * 100.0d;
                        if (persVal <= mergeDrainsAndRefulingsValue)
                        {
                            timesToDelete.Add(all[i + 1].dt);
                            timesToDelete.Add(all[i].dt);
                            isEnd = true;
                            continue;
                        }
                    }
                }
                // Deletion matches by dt and removes only the first entry with that time from each
                // list. An event is therefore found in drains or refuels by its time stamp, not by
                // reference.
                for (int i = 0; i < timesToDelete.Count; i++)
                {
                    for (int j = 0; j < all.Count; j++)
                    {
                        if (all[j].dt == timesToDelete[i])
                        {
                            all.Remove(all[j]);
                            break;
                        }
                    }
                    for (int j = 0; j < drains.Count; j++)
                    {
                        if (drains[j].dt == timesToDelete[i])
                        {
                            drains.Remove(drains[j]);
                            break;
                        }
                    }
                    for (int j = 0; j < refuels.Count; j++)
                    {
                        if (refuels[j].dt == timesToDelete[i])
                        {
                            refuels.Remove(refuels[j]);
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds refuels in a fuel-level series. A run opens at the first strict rise. It closes on
        /// a drop, on a confirmed flat stretch, or at the end of the series. It is kept when the
        /// total rise exceeds min_ref, and, if required, only when it overlaps a stop. The location
        /// is the first track point at or after the run's start.
        /// </summary>
        public List<RefulDrain> getRefuelings(Fsensor fsensors, ApiParamValues fuel_vals, ApiTrack track, ApiStops stops)
        {
            // Defaults: a minimum rise of 20, no parking requirement, and a plateau window of 30
            // seconds. The sensor, the object and the server property table can override them.
            double min_ref = 20;
            bool only_on_parking = false;
            int minTime = 30;
            NumberFormatInfo format_us = new NumberFormatInfo();
            format_us.NumberDecimalSeparator = ".";

            try
            {
                min_ref = Convert.ToDouble(fsensors.SensorProperties["minRefuelingsValue"], format_us);
            }
            catch { }

            try
            {
                string st = fobject.ObjectProperties["fuelingsOnlyOnParking"];
                if (String.IsNullOrEmpty(st)) only_on_parking = false;
                else only_on_parking = Convert.ToBoolean(st, format_us);

                int temporary = 0;
                // The server property is read as whole seconds. A value that does not parse leaves
                // minTime at 30.
                if (Int32.TryParse(LocalWorker.SelectField("f_server_properties", "value", "key=minRefuelingDiration", ""), out temporary))
                    minTime = temporary;
            }
            catch { }

            List<RefulDrain> refuelings = new List<RefulDrain>();
            int start_index = -1;
            int end_index = 0;

            for (int i = 0; i < fuel_vals.vals.Count - 1; i++)
            {
                double val_prev = fuel_vals.vals[i].val;
                double val_next = fuel_vals.vals[i + 1].val;

                // Equal neighbouring values do not open a run; only a strict increase does.
                if (val_next - val_prev > 0) //>=0 - неадекватное поведение датчика вандера при сровненых уровнях. оно считает заправкой.
                {
                    if (start_index == -1) //заполение бака началось
                    {
                        start_index = i;
                    }
                }

                bool end_refuelling = false;
                // A drop ends the run at once. A flat step ends it only when the next three
                // samples equal the level after the step and either span at least minTime seconds,
                // or the look-ahead below settles the question.
                if (val_next - val_prev <= 0)
                {
                    if (val_next - val_prev < 0) end_refuelling = true;
                    if (val_next - val_prev == 0)
                    {
                        // The flat-step test needs at least four samples after i. Close to the end
                        // of the series, a flat step does not close the run here, and the
                        // last-step check further down closes it instead.
                        if (i + 3 < fuel_vals.vals.Count - 1)
                        {
                            if ((fuel_vals.vals[i + 1].val == fuel_vals.vals[i + 2].val) &&
                                (fuel_vals.vals[i + 1].val == fuel_vals.vals[i + 3].val))
                            {
                                if ((fuel_vals.vals[i + 3].time - fuel_vals.vals[i].time).TotalSeconds >= minTime) end_refuelling = true;
                                else
                                {
                                    int tcur = 4;
                                    bool flfound = false;
                                    // Looks further ahead within minTime seconds, for at most 1000
                                    // samples. A later sample below val_prev ends the run. A
                                    // sample above it means the level is still rising, so the run
                                    // stays open. Reaching the end of the series ends the run.
                                    while ((fuel_vals.vals[i + tcur].time - fuel_vals.vals[i].time).TotalSeconds <= minTime)
                                    {
                                        if (tcur >= 1000) break;
                                        if ((i + tcur) < fuel_vals.vals.Count - 1)
                                        {
                                            if (val_prev > fuel_vals.vals[i + tcur].val) //пришли вниз, на новое верхнее значение
                                            {
                                                end_refuelling = true; flfound = true; break;
                                            }
                                            if (val_prev < fuel_vals.vals[i + tcur].val) //пришли наверх, не на новое верхнее значение
                                            {
                                                end_refuelling = false; flfound = true; break;
                                            }
                                        }
                                        else
                                        {
                                            end_refuelling = true;
                                            flfound = true;
                                            break;
                                        }
                                        tcur++;
                                    }
                                    // If the window passes with no change in level, the flat
                                    // stretch counts as the end of the refuel.
                                    if (!flfound) end_refuelling = true;
                                }
                            }
                        }
                    }
                }



                // A run is closed when a stop signal arrived or when this is the last pair of
                // samples. end_index is the sample before the step that broke the rise.
                if ((end_refuelling || i == fuel_vals.vals.Count - 2) && start_index >= 0)
                {
                    end_index = i;
                    if (i == fuel_vals.vals.Count - 2) //конец заправки
                    {
                        // On the final step, end_index moves to the last sample only when that
                        // sample is lower than the one before it.
                        if (fuel_vals.vals[i].val > fuel_vals.vals[i + 1].val) end_index = i + 1;
                    }
                    double vol_diff = fuel_vals.vals[end_index].val - fuel_vals.vals[start_index].val;
                    // Strictly greater than min_ref. Example: start 40 and end 95 give a rise of
                    // 55, which passes a limit of 20. A rise of exactly 20 is dropped.
                    if (vol_diff > min_ref)
                    {
                        bool ins_in_stop = true;
                        // The six overlap tests together accept any stop [dt, dt+duration] that
                        // touches the run [start, end]. When parking is required and stops is
                        // null, the refuel is rejected.
                        if (only_on_parking)
                        {
                            ins_in_stop = false;

                            if (stops != null)
                            {
                                for (int j = 0; j < stops.stops.Count; j++)
                                {
                                    if (stops.stops[j].dt >= fuel_vals.vals[start_index].time && stops.stops[j].dt < fuel_vals.vals[end_index].time) ins_in_stop = true;
                                    if ((stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration) > fuel_vals.vals[start_index].time) && ((stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration)) <= fuel_vals.vals[end_index].time)) ins_in_stop = true;
                                    if ((fuel_vals.vals[start_index].time >= stops.stops[j].dt) && (fuel_vals.vals[end_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                    if ((stops.stops[j].dt >= fuel_vals.vals[start_index].time) && (stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration) <= fuel_vals.vals[end_index].time)) ins_in_stop = true;
                                    if ((fuel_vals.vals[start_index].time >= stops.stops[j].dt) && (fuel_vals.vals[start_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                    if ((fuel_vals.vals[end_index].time >= stops.stops[j].dt) && (fuel_vals.vals[end_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                }
                            }
                        }
                        if (ins_in_stop)
                        {
                            RefulDrain rd = new RefulDrain();
                            rd.start_level = fuel_vals.vals[start_index].val;
                            rd.stop_level = fuel_vals.vals[end_index].val;
                            rd.dt = fuel_vals.vals[start_index].time;
                            // Uses the first track point at or after the refuel start. If no point
                            // qualifies, lat and lon stay 0.
                            if (track != null)
                            {
                                for (int j = 0; j < track.coords.Count; j++)
                                {
                                    if (track.coords[j].dt >= rd.dt)
                                    {
                                        rd.lat = track.coords[j].lat;
                                        rd.lon = track.coords[j].lon;
                                        break;
                                    }
                                }
                            }
                            rd.start_index = start_index;
                            rd.start_dt = fuel_vals.vals[start_index].time;
                            rd.stop_dt = fuel_vals.vals[end_index].time;
                            rd.stop_index = end_index;
                            rd.drain = false;
                            rd.value = fuel_vals.vals[end_index].val - fuel_vals.vals[start_index].val;
                            rd.sensor_name = fsensors.SensorName;
                            rd.sensorId = fsensors.sensor_id;
                            refuelings.Add(rd);
                        }
                    }

                    // Resets for the next run whether or not this one was recorded, so a small
                    // rise is simply discarded.
                    start_index = -1;
                    end_index = 0;
                }
            }
            return refuelings;
        }
        /// <summary>
        /// Runs the same rise-run scan as getRefuelings to find level increases. Here the plateau
        /// window is fixed at 30 seconds with a cap of 100 look-ahead samples, the threshold comes
        /// from minUnloadValue (default 20), and an overlap with a stop is always required.
        /// </summary>
        public List<RefulDrain> getLoads(Fsensor fsensors, ApiParamValues fuel_vals, ApiTrack track, ApiStops stops)
        {
            double min_unload = 20;
            bool only_on_parking = true;
            NumberFormatInfo format_us = new NumberFormatInfo();
            format_us.NumberDecimalSeparator = ".";

            try
            {
                min_unload = Convert.ToDouble(fsensors.SensorProperties["minUnloadValue"], format_us);
            }
            catch { }

            List<RefulDrain> drains = new List<RefulDrain>();
            // Here 0, not -1, means that no run is open.
            int start_index = 0;
            int end_index = 0;

            for (int i = 0; i < fuel_vals.vals.Count - 1; i++)
            {
                double val_prev = fuel_vals.vals[i].val;
                double val_next = fuel_vals.vals[i + 1].val;

                if (val_next - val_prev > 0) //>=0 - неадекватное поведение датчика вандера при сровненых уровнях. оно считает заправкой.
                {
                    if (start_index == 0) //разгрузка началась
                    {
                        start_index = i;
                    }
                }

                bool end_loading = false;
                if (val_next - val_prev <= 0)
                {
                    if (val_next - val_prev < 0) end_loading = true;
                    if (val_next - val_prev == 0)
                    {
                        if (i + 3 < fuel_vals.vals.Count - 1)
                        {
                            if ((fuel_vals.vals[i + 1].val == fuel_vals.vals[i + 2].val) && (fuel_vals.vals[i + 1].val == fuel_vals.vals[i + 3].val))
                            {
                                if ((fuel_vals.vals[i + 3].time - fuel_vals.vals[i].time).TotalSeconds >= 30) end_loading = true;
                                else
                                {
                                    int tcur = 4;
                                    bool flfound = false;
                                    while ((fuel_vals.vals[i + tcur].time - fuel_vals.vals[i].time).TotalSeconds < 30)
                                    {
                                        if (tcur >= 100) break;
                                        if ((i + tcur) < fuel_vals.vals.Count - 1)
                                        {
                                            if (val_prev > fuel_vals.vals[i + tcur].val) //пришли вниз, на новое не верхнее значение
                                            {
                                                end_loading = true; flfound = true; break;
                                            }
                                            if (val_prev < fuel_vals.vals[i + tcur].val) //пришли вверх, на новое не нижнее значение
                                            {
                                                end_loading = false; flfound = true; break;
                                            }
                                        }
                                        else
                                        {
                                            end_loading = true;
                                            flfound = true;
                                            break;
                                        }
                                        tcur++;
                                    }
                                    if (!flfound) end_loading = true;
                                }
                            }
                        }
                    }
                }

                if ((end_loading || i == fuel_vals.vals.Count - 2) && start_index != 0)
                {
                    end_index = i;
                    double vol_diff = fuel_vals.vals[end_index].val - fuel_vals.vals[start_index].val;
                    if (vol_diff > min_unload)
                    {
                        bool ins_in_stop = true;
                        if (only_on_parking)
                        {
                            ins_in_stop = false;

                            if (stops != null)
                            {
                                for (int j = 0; j < stops.stops.Count; j++)
                                {
                                    if (stops.stops[j].dt >= fuel_vals.vals[start_index].time && stops.stops[j].dt < fuel_vals.vals[end_index].time) ins_in_stop = true;
                                    if ((stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration) > fuel_vals.vals[start_index].time) && ((stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration)) <= fuel_vals.vals[end_index].time)) ins_in_stop = true;
                                    if ((fuel_vals.vals[start_index].time >= stops.stops[j].dt) && (fuel_vals.vals[end_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                    if ((stops.stops[j].dt >= fuel_vals.vals[start_index].time) && (stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration) <= fuel_vals.vals[end_index].time)) ins_in_stop = true;

                                    if ((fuel_vals.vals[start_index].time >= stops.stops[j].dt) && (fuel_vals.vals[start_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                    if ((fuel_vals.vals[end_index].time >= stops.stops[j].dt) && (fuel_vals.vals[end_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                }
                            }
                        }
                        if (ins_in_stop)
                        {
                            RefulDrain rd = new RefulDrain();
                            rd.start_level = fuel_vals.vals[start_index].val;
                            rd.stop_level = fuel_vals.vals[end_index].val;
                            // dt is the first sample in the run whose level is at least min_unload
                            // above the start. Example: with a start of 10, a limit of 20 and
                            // levels 10, 18, 25, 33, dt is the time of the 33 sample. Such a
                            // sample always exists, because vol_diff already exceeded min_unload.
                            for (int j = start_index; j <= end_index; j++)
                                if (fuel_vals.vals[j].val - fuel_vals.vals[start_index].val >= min_unload)
                                {
                                    rd.dt = fuel_vals.vals[j].time;
                                    break;
                                }
                            if (track != null)
                            {
                                for (int j = 0; j < track.coords.Count; j++)
                                {
                                    if (track.coords[j].dt >= rd.dt)
                                    {
                                        rd.lat = track.coords[j].lat;
                                        rd.lon = track.coords[j].lon;
                                        break;
                                    }
                                }
                            }
                            rd.start_index = start_index;
                            rd.start_dt = fuel_vals.vals[start_index].time;
                            rd.stop_dt = fuel_vals.vals[end_index].time;
                            rd.stop_index = end_index;
                            // Events from this method carry drain = false and a positive value
                            // equal to the rise.
                            rd.drain = false;
                            rd.value = fuel_vals.vals[end_index].val - fuel_vals.vals[start_index].val;
                            drains.Add(rd);
                        }
                    }
                    start_index = 0;
                    end_index = 0;
                }
            }
            return drains;
        }

        /// <summary>
        /// Finds drains by cutting the level series into windows just over a minute long and
        /// comparing each window's level drop with the expected burn, multiplied by k. The expected
        /// burn is the mileage norm for the track distance in the window, plus the idle norm for
        /// ignition hours, plus the extra-equipment rate for its hours. A drain opens at the first
        /// window whose drop exceeds that amount. It closes at the start of the first window that
        /// does not, or at the last sample, and it is kept when the total drop exceeds min_drains
        /// and the parking condition holds.
        /// </summary>
        public List<RefulDrain> getDrains(Fsensor fsensors, ApiParamValues fuel_vals, ApiRepDI ign_periods, ApiTrack track, ApiStops stops, ApiRepDI add_sens_periods = null)
        {
            // k defaults to 3.5, so a drop must be more than 3.5 times the norm burn. The winter
            // season runs from month 11 to month 5 with a 10% increase.
            double k = 3.5;
            bool stop = true;
            double min_drains = 20;
            double SummerFuelCost = 0;
            int winterFuelConsumptionIncrease = 10;
            int beginWinterPeriod = 11;
            int endWinterPeriod = 5;
            double objMotoHoursFuel = 0;
            NumberFormatInfo format_us = new NumberFormatInfo();
            format_us.NumberDecimalSeparator = ".";
            double objAdditEquipFuel = 0;

            try { SummerFuelCost = Convert.ToDouble(fobject.ObjectProperties["objSummerFuelCost"], format_us); }
            catch { }
            try { winterFuelConsumptionIncrease = Convert.ToInt32(fobject.ObjectProperties["winterFuelConsumptionIncrease"], format_us); }
            catch { }
            try { beginWinterPeriod = Convert.ToInt32(fobject.ObjectProperties["beginWinterPeriod"], format_us); }
            catch { }
            try { endWinterPeriod = Convert.ToInt32(fobject.ObjectProperties["endWinterPeriod"], format_us); }
            catch { }
            try { k = Convert.ToDouble(fsensors.SensorProperties["fuelingQualifier"], format_us); }
            catch { }
            // Unlike getRefuelings, the parking requirement defaults to true here. A missing or
            // unreadable property keeps it on.
            try { stop = Convert.ToBoolean(fobject.ObjectProperties["fuelingsOnlyOnParking"], format_us); }
            catch { }
            try { min_drains = Convert.ToDouble(fsensors.SensorProperties["minDrainValue"], format_us); }
            catch { }
            try { objMotoHoursFuel = Convert.ToDouble(fobject.ObjectProperties["objMotoHoursFuel"], format_us); }
            catch { }
            try { objAdditEquipFuel = Convert.ToDouble(fobject.ObjectProperties["objAdditEquipFuel"], format_us); }
            catch { }

            List<RefulDrain> drains = new List<RefulDrain>();
            int start_index = -1;
            int start_index_in_track = -1;
            int s = 0;
            int sit = 0;

            try
            {
                for (int i = 0; i < fuel_vals.vals.Count; i++)
                {
                    // A window closes at the first sample more than one minute after vals[s], or
                    // at the last sample.
                    if ((fuel_vals.vals[i].time - fuel_vals.vals[s].time).TotalMinutes > 1 || i == fuel_vals.vals.Count - 1)
                    {
                        double diff_data = fuel_vals.vals[s].val - fuel_vals.vals[i].val;
                        double diff_track = 0;
                        // trit remembers where this window's track search began. If a drain opens
                        // here, that index becomes its fallback location.
                        int trit = sit;
                        // Sums the dst of track points between the window's start and end times.
                        // It stops at the first point at or after the window end and saves that
                        // index as the next search start, so the track is read once in total. A
                        // null track throws, and the outer catch returns the drains found so far.
                        for (int j = sit; j < track.coords.Count; j++)
                        {
                            if (track.coords[j].dt < fuel_vals.vals[s].time) continue;
                            if (track.coords[j].dt <= fuel_vals.vals[i].time) diff_track += track.coords[j].dst;
                            if (fuel_vals.vals[i].time <= track.coords[j].dt)
                            {
                                sit = j;
                                break;
                            }
                        }

                        double motohours = 0;
                        if (ign_periods != null)
                        {
                            // Ignition periods are clipped to the window and their seconds turned
                            // into hours. Example: 90 seconds of ignition gives 0.025 h.
                            ApiRepDI ign_periods_data = getEditedPeriods(fuel_vals.vals[s].time, fuel_vals.vals[i].time, ign_periods);
                            for (int j = 0; j < ign_periods_data.Igns.Count; j++)
                            {
                                motohours += ((float)(ign_periods_data.Igns[j].ign_duration) / (float)(3600));
                            }
                        }

                        double additEquipHours = 0;
                        if (add_sens_periods != null && objAdditEquipFuel > 0)
                        {
                            ApiRepDI add_sens_periods_data = getEditedPeriods(fuel_vals.vals[s].time, fuel_vals.vals[i].time, add_sens_periods);
                            for (int j = 0; j < add_sens_periods_data.Igns.Count; j++)
                            {
                                additEquipHours += ((float)(add_sens_periods_data.Igns[j].ign_duration) / (float)(3600));
                            }
                        }

                        // Example with no ignition and no extra equipment: a norm of 30 per 100 km
                        // over 1000 m gives 0.3, and times k 3.5 that makes 1.05. A 5-unit level
                        // drop in that window therefore opens a drain.
                        double g_diff_track = (moveConsumptionByNorma(diff_track, fuel_vals.vals[i].time.Month, SummerFuelCost, winterFuelConsumptionIncrease, beginWinterPeriod, endWinterPeriod) + idleConsumptionByNorma(motohours, objMotoHoursFuel) + objAdditEquipFuel * additEquipHours) * k;
                        if (diff_data > g_diff_track && start_index == -1)
                        {
                            start_index = s;
                            start_index_in_track = trit;
                        }
                        if ((diff_data <= g_diff_track && start_index >= 0) || (i == fuel_vals.vals.Count - 1 && start_index >= 0))
                        {
                            int end_index = i;
                            // When the drain ends because this window is normal, the end is the
                            // window's first sample (s), so the normal window is left out.
                            if (diff_data <= g_diff_track) end_index = s;
                            if (fuel_vals.vals[start_index].val - fuel_vals.vals[end_index].val > min_drains)
                            {
                                bool ins_in_stop = true;
                                double lat = 0;
                                double lon = 0;
                                // The first stop that overlaps the drain provides its coordinates.
                                // With parking required, a null stops list throws into the outer
                                // catch.
                                if (stop)
                                {
                                    ins_in_stop = false;
                                    for (int j = 0; j < stops.stops.Count; j++)
                                    {
                                        if (stops.stops[j].dt >= fuel_vals.vals[start_index].time && stops.stops[j].dt < fuel_vals.vals[end_index].time) ins_in_stop = true;
                                        if ((stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration) > fuel_vals.vals[start_index].time) && ((stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration)) <= fuel_vals.vals[end_index].time)) ins_in_stop = true;
                                        if ((fuel_vals.vals[start_index].time >= stops.stops[j].dt) && (fuel_vals.vals[end_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                        if ((stops.stops[j].dt >= fuel_vals.vals[start_index].time) && (stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration) <= fuel_vals.vals[end_index].time)) ins_in_stop = true;

                                        if ((fuel_vals.vals[start_index].time >= stops.stops[j].dt) && (fuel_vals.vals[start_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                        if ((fuel_vals.vals[end_index].time >= stops.stops[j].dt) && (fuel_vals.vals[end_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;

                                        if (ins_in_stop)
                                        {
                                            lat = stops.stops[j].lat;
                                            lon = stops.stops[j].lon;
                                            break;
                                        }
                                    }
                                }
                                if (ins_in_stop)
                                {
                                    RefulDrain dc = new RefulDrain();
                                    dc.drain = true;
                                    dc.dt = fuel_vals.vals[start_index].time;
                                    dc.start_dt = fuel_vals.vals[start_index].time;
                                    dc.stop_dt = fuel_vals.vals[end_index].time;
                                    dc.value = fuel_vals.vals[start_index].val - fuel_vals.vals[end_index].val;
                                    dc.start_level = fuel_vals.vals[start_index].val;
                                    dc.stop_level = fuel_vals.vals[end_index].val;
                                    dc.start_index = start_index;
                                    dc.stop_index = end_index;
                                    // If no stop position was taken (lat still 0), the track point
                                    // where the drain's first window began is used.
                                    if (start_index_in_track >= 0 && track.coords.Count > 0 && lat == 0)
                                    {
                                        lat = track.coords[start_index_in_track].lat;
                                        lon = track.coords[start_index_in_track].lon;
                                    }
                                    dc.lat = lat;
                                    dc.lon = lon;

                                    dc.sensor_name = fsensors.SensorName;
                                    dc.sensorId = fsensors.sensor_id;
                                    drains.Add(dc);
                                }
                            }
                            start_index = -1;
                            start_index_in_track = -1;
                        }
                        // The next window starts at this window's last sample, so neighbouring
                        // windows share a boundary sample.
                        s = i;
                    }
                }
            }
            catch (Exception x)
            {
                // The error log names the object and the covered time span, when the series can
                // still be read.
                if (LocalWorker != null)
                {
                    string period_limits = "";
                    try
                    {
                        if (fuel_vals.vals.Count > 0) period_limits = string.Format("time: {0}-{1}", fuel_vals.vals[0].time, fuel_vals.vals[fuel_vals.vals.Count - 1].time);
                    }
                    catch { }
                    LocalWorker.AddError(string.Format("getDrains. obj={0}. {1}", fobject.object_name, period_limits), x);
                }
            }
            return drains;
        }

        /// <summary>
        /// Uses the same windowing as getDrains, but the expected burn is fixed at 0, so any level
        /// drop over a window opens an event. Events must overlap a stop and exceed minUnloadValue
        /// (default 20). Each event has drain = true and takes the stop's position, or the track
        /// point at its start.
        /// </summary>
        public List<RefulDrain> getUnloads(Fsensor fsensors, ApiParamValues fuel_vals, ApiTrack track, ApiStops stops)
        {
            bool stop = true;
            double min_unload = 20;
            NumberFormatInfo format_us = new NumberFormatInfo();
            format_us.NumberDecimalSeparator = ".";

            try { min_unload = Convert.ToDouble(fsensors.SensorProperties["minUnloadValue"], format_us); }
            catch { }

            List<RefulDrain> drains = new List<RefulDrain>();
            int start_index = -1;
            int start_index_in_track = -1;
            int s = 0;
            int sit = 0;

            try
            {
                for (int i = 0; i < fuel_vals.vals.Count; i++)
                {
                    if ((fuel_vals.vals[i].time - fuel_vals.vals[s].time).TotalMinutes > 1 || i == fuel_vals.vals.Count - 1)
                    {
                        double diff_data = fuel_vals.vals[s].val - fuel_vals.vals[i].val;
                        int trit = sit;
                        // This scan only advances the track index. Distance is not needed, because
                        // there is no norm to compare with.
                        for (int j = sit; j < track.coords.Count; j++)
                        {
                            if (fuel_vals.vals[i].time <= track.coords[j].dt)
                            {
                                sit = j;
                                break;
                            }
                        }

                        double g_diff_track = 0;
                        if (diff_data > g_diff_track && start_index == -1)
                        {
                            start_index = s;
                            start_index_in_track = trit;
                        }
                        if ((diff_data <= g_diff_track && start_index >= 0) || (i == fuel_vals.vals.Count - 1 && start_index >= 0))
                        {
                            int end_index = i;
                            if (diff_data <= g_diff_track) end_index = s;
                            if (fuel_vals.vals[start_index].val - fuel_vals.vals[end_index].val > min_unload)
                            {
                                bool ins_in_stop = true;
                                double lat = 0;
                                double lon = 0;
                                if (stop)
                                {
                                    ins_in_stop = false;
                                    for (int j = 0; j < stops.stops.Count; j++)
                                    {
                                        if (stops.stops[j].dt >= fuel_vals.vals[start_index].time && stops.stops[j].dt < fuel_vals.vals[end_index].time) ins_in_stop = true;
                                        if ((stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration) > fuel_vals.vals[start_index].time) && ((stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration)) <= fuel_vals.vals[end_index].time)) ins_in_stop = true;
                                        if ((fuel_vals.vals[start_index].time >= stops.stops[j].dt) && (fuel_vals.vals[end_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                        if ((stops.stops[j].dt >= fuel_vals.vals[start_index].time) && (stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration) <= fuel_vals.vals[end_index].time)) ins_in_stop = true;

                                        if ((fuel_vals.vals[start_index].time >= stops.stops[j].dt) && (fuel_vals.vals[start_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;
                                        if ((fuel_vals.vals[end_index].time >= stops.stops[j].dt) && (fuel_vals.vals[end_index].time <= stops.stops[j].dt.AddSeconds((double)stops.stops[j].duration))) ins_in_stop = true;

                                        if (ins_in_stop)
                                        {
                                            lat = stops.stops[j].lat;
                                            lon = stops.stops[j].lon;
                                            break;
                                        }
                                    }
                                }
                                if (ins_in_stop)
                                {
                                    RefulDrain dc = new RefulDrain();
                                    dc.drain = true;
                                    dc.dt = fuel_vals.vals[start_index].time;
                                    dc.start_dt = fuel_vals.vals[start_index].time;
                                    dc.stop_dt = fuel_vals.vals[end_index].time;
                                    dc.value = fuel_vals.vals[start_index].val - fuel_vals.vals[end_index].val;
                                    dc.start_level = fuel_vals.vals[start_index].val;
                                    dc.stop_level = fuel_vals.vals[end_index].val;
                                    dc.start_index = start_index;
                                    dc.stop_index = end_index;
                                    if (start_index_in_track >= 0 && track.coords.Count > 0 && lat == 0)
                                    {
                                        lat = track.coords[start_index_in_track].lat;
                                        lon = track.coords[start_index_in_track].lon;
                                    }
                                    dc.lat = lat;
                                    dc.lon = lon;

                                    drains.Add(dc);
                                }
                            }
                            start_index = -1;
                            start_index_in_track = -1;
                        }
                        s = i;
                    }
                }
            }
            catch (Exception x)
            {
                if (LocalWorker != null)
                {
                    string period_limits = "";
                    try
                    {
                        if (fuel_vals.vals.Count > 0) period_limits = string.Format("time: {0}-{1}", fuel_vals.vals[0].time, fuel_vals.vals[fuel_vals.vals.Count - 1].time);
                    }
                    catch { }
                    LocalWorker.AddError(string.Format("getDrains. obj={0}. {1}", fobject.object_name, period_limits), x);
                }
            }
            return drains;
        }

        public List<Periods> getUTCPeriodsByDays(DateTime utcfrom, DateTime utcto, double tz)
        {
            return getUTCPeriodsByDaysStatic(utcfrom, utcto, tz);
        }

        /// <summary>
        /// Cuts a UTC range into pieces by local calendar day, where tz is the offset in hours.
        /// Each piece but the last ends at local 23:59:59, and the next one starts at local
        /// 00:00:00. Example: utcfrom 20:00 on day D and utcto 23:00 on day D+1 with tz 3 are local
        /// D 23:00 to D+2 02:00. That gives three pieces: UTC D 20:00 to 20:59:59, D 21:00 to D+1
        /// 20:59:59, and D+1 21:00 to 23:00.
        /// </summary>
        public static List<Periods> getUTCPeriodsByDaysStatic(DateTime utcfrom, DateTime utcto, double tz)
        {
            DateTime lfrom = utcfrom.AddHours(tz);
            DateTime lto = utcto.AddHours(tz);
            List<Periods> periods = new List<Periods>();
            // A range inside one local day comes back as a single piece, converted back to UTC.
            if (lto.Date == lfrom.Date)
            {
                Periods p = new Periods();
                p.begin = lfrom.AddHours(0 - tz);
                p.end = lto.AddHours(0 - tz);
                periods.Add(p);
                return periods;
            }
            Periods np = new Periods();
            np.begin = lfrom.AddHours(0 - tz);
            DateTime cur = new DateTime(lfrom.Year, lfrom.Month, lfrom.Day, 23, 59, 59);
            np.end = cur.AddHours(0 - tz);
            periods.Add(np);
            while (cur.AddDays(1.0d) < lto)
            {
                np = new Periods();
                np.begin = cur.AddSeconds(1).AddHours(0 - tz);
                np.end = cur.AddDays(1.0d).AddHours(0 - tz);
                periods.Add(np);
                cur = cur.AddDays(1.0d);
            }
            np = new Periods();
            np.begin = cur.AddSeconds(1).AddHours(0 - tz);
            np.end = lto.AddHours(0 - tz);
            periods.Add(np);
            return periods;
        }

        /// <summary>
        /// Merges a state into every stored point with the same dt, or appends a new point if none
        /// matches. Passing No leaves that field as it is.
        /// </summary>
        public void ISListAddPoint(ref List<Points> points, DateTime dt, PointStates Ign, PointStates Stop)
        {
            bool have = false;
            for (int i = 0; i < points.Count; i++)
            {
                if (points[i].dt == dt)
                {
                    if (Ign != PointStates.No)
                    {
                        if (points[i].Ign == PointStates.No || points[i].Ign == PointStates.Have) points[i].Ign = Ign;
                    }
                    if (Stop != PointStates.No)
                    {
                        if (points[i].Stop == PointStates.No || points[i].Stop == PointStates.Have) points[i].Stop = Stop;
                    }
                    have = true;
                }
            }
            if (!have) points.Add(new Points(dt, Ign, Stop));
        }

        /// <summary>
        /// получить все периоды работы и стоя двигателя в периоде.
        /// если нет зажигания, считаем все время стоп.
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="ignPeriodsAll"></param>
        /// <returns></returns>
        public List<IdleMoveTimes> getIdleMoveTimes(DateTime from, DateTime to, ApiRepDI ignPeriodsAll, ApiStops stops)
        {
            // Splits [from, to] into moving intervals (isIdle false) and ignition-during-stop
            // intervals (isIdle true). Moving intervals are the gaps between stops. When ignition
            // periods exist inside the range, each gap is reduced to its ignition-on parts; when
            // none exist, whole gaps are used. Idle intervals are each stop, clipped to the range,
            // intersected with the ignition periods. Moving entries come first, then idle ones,
            // and the list is not re-sorted.
            List<IdleMoveTimes> data = new List<IdleMoveTimes>();
            // Null inputs become empty containers. With no stops, the whole range is one moving
            // gap and nothing is idle.
            if (ignPeriodsAll == null) ignPeriodsAll = new ApiRepDI();
            if (stops == null) stops = new ApiStops();

            ApiRepDI ignPeriodsInParking = getEditedPeriods(from, to, ignPeriodsAll);
            ApiRepDI movesPeriods = getMovesPeriods(from, to, stops);
            foreach (RepDIon pri in movesPeriods.Igns)
            {
                if (ignPeriodsInParking.Igns.Count == 0)
                {
                    IdleMoveTimes itnew2 = new IdleMoveTimes();
                    itnew2.dt = pri.dt;
                    itnew2.duration = pri.ign_duration;
                    itnew2.isIdle = false;
                    itnew2.end = pri.dt.AddSeconds(pri.ign_duration);
                    data.Add(itnew2);
                }
                else
                {
                    ApiRepDI oip = getEditedPeriods(pri.dt, pri.dt.AddSeconds(pri.ign_duration), ignPeriodsInParking);
                    foreach (RepDIon ri in oip.Igns)
                    {
                        IdleMoveTimes itnew = new IdleMoveTimes();
                        itnew.dt = ri.dt;
                        itnew.duration = ri.ign_duration;
                        itnew.isIdle = false;
                        itnew.end = ri.dt.AddSeconds(ri.ign_duration);
                        data.Add(itnew);
                    }
                }
            }
            ApiRepDI stopsPeriods = ApiRepDI.ConvertFromStops(stops.stops);
            stopsPeriods = getEditedPeriods(from, to, stopsPeriods);
            for (int i = 0; i < stopsPeriods.Igns.Count; i++) //подсчет наличия зажигания на стоянках
            {
                ApiRepDI opi0 = getEditedPeriods(stopsPeriods.Igns[i].dt, stopsPeriods.Igns[i].dt.AddSeconds(stopsPeriods.Igns[i].ign_duration), ignPeriodsAll);
                foreach (RepDIon ri in opi0.Igns)
                {
                    IdleMoveTimes itnew = new IdleMoveTimes();
                    itnew.dt = ri.dt;
                    itnew.duration = ri.ign_duration;
                    itnew.isIdle = true;
                    itnew.end = ri.dt.AddSeconds(ri.ign_duration);
                    data.Add(itnew);
                }
            }
            return data;
        }

        public double getIdleMoveConsumption(ApiParamValues fuel_vals, List<IdleMoveTimes> imt, bool isIdle, bool isDrt, List<RefulDrain> drains, bool subtractDrains)
        {
            double consumption = 0;
            for (int i = 0; i < imt.Count; i++)
            {
                DateTime enddt = imt[i].end;
                if (imt[i].isIdle != isIdle) continue;
                int index_i = -1;
                int index_end = 0;
                double vol_diff = 0;
                for (int j = 0; j < fuel_vals.vals.Count; j++)
                {
                    if (fuel_vals.vals[j].time < imt[i].dt) continue;
                    else if (fuel_vals.vals[j].time > enddt) break;
                    else
                    {
                        if (index_i == -1) index_i = j;
                        index_end = j;
                        vol_diff += fuel_vals.vals[j].val;
                    }
                }
                // When no sample falls in the interval, both indexes are 0. A level sensor then
                // gets 0, while a flow sensor keeps its empty sum. A level series must not be
                // empty, because vals[0] is still read.
                if (index_i == -1) index_i = 0;
                if (!isDrt) vol_diff = fuel_vals.vals[index_i].val - fuel_vals.vals[index_end].val;
                if (vol_diff > 0) consumption += vol_diff;
                if (subtractDrains && drains != null && drains.Count > 0)
                {
                    for (int j = 0; j < drains.Count; j++)
                    {
                        if (drains[j].drain == false) continue;
                        // Idle intervals match a drain by its start or stop time, while moving
                        // intervals match only by its dt.
                        if (isIdle)
                        {
                            if ((drains[j].start_dt >= imt[i].dt && drains[j].start_dt <= enddt) || (drains[j].stop_dt >= imt[i].dt && drains[j].stop_dt <= enddt)) consumption -= drains[j].value;
                        }
                        else
                        {
                            if (drains[j].dt >= imt[i].dt && drains[j].dt <= enddt) consumption -= drains[j].value;
                        }
                    }
                }
            }
            return consumption;
        }
        /// <summary>
        /// Measures fuel used during each stop in the same way as getIdleMoveConsumption, using the
        /// stop's dt to endTime as the window. Drains touching the stop are subtracted when
        /// subtractDrains is set, and refuels touching it are always added back. The total is
        /// clamped at zero. Example: a stop where the level goes from 80 to 78 with no events adds
        /// 2.
        /// </summary>
        public double getParkingConsumption(ApiParamValues fuel_vals, ApiStops stops, bool isDrt, List<RefulDrain> drains, bool subtractDrains)
        {
            double consumption = 0;
            for (int i = 0; i < stops.stops.Count; i++)
            {
                DateTime enddt = stops.stops[i].endTime;
                int index_i = -1;
                int index_end = 0;
                double vol_diff = 0;
                for (int j = 0; j < fuel_vals.vals.Count; j++)
                {
                    if (fuel_vals.vals[j].time < stops.stops[i].dt) continue;
                    else if (fuel_vals.vals[j].time > enddt) break;
                    else
                    {
                        if (index_i == -1) index_i = j;
                        index_end = j;
                        vol_diff += fuel_vals.vals[j].val;
                    }
                }
                if (index_i == -1) index_i = 0;
                if (!isDrt) vol_diff = fuel_vals.vals[index_i].val - fuel_vals.vals[index_end].val;
                if (vol_diff > 0) consumption += vol_diff;
                if (drains != null)
                {
                    for (int j = 0; j < drains.Count; j++)
                    {
                        if (subtractDrains && drains[j].drain)
                        {
                            if ((drains[j].start_dt >= stops.stops[i].dt && drains[j].start_dt <= enddt) || (drains[j].stop_dt >= stops.stops[i].dt && drains[j].stop_dt <= enddt)) consumption -= drains[j].value;
                        }
                        if (drains[j].drain == false)
                            if ((drains[j].start_dt >= stops.stops[i].dt && drains[j].start_dt <= enddt) || (drains[j].stop_dt >= stops.stops[i].dt && drains[j].stop_dt <= enddt)) consumption += drains[j].value;
                    }
                }
            }
            if (consumption < 0) consumption = 0;

            return consumption;
        }

        /// <summary>
        /// Adds up the seconds of the matching intervals. TimeSpan normalises the total, so 5400
        /// seconds becomes 1:30:00.
        /// </summary>
        public TimeSpan getIdleMoveDuration(List<IdleMoveTimes> imt, bool isIdle)
        {
            int dur = 0;
            for (int i = 0; i < imt.Count; i++)
            {
                if (imt[i].isIdle == isIdle) dur += imt[i].duration;
            }
            TimeSpan ts = new TimeSpan(0, 0, dur);
            return ts;
        }

        /// <summary>
        /// Total seconds of all periods, not clipped to any window. A null input gives 0.
        /// </summary>
        public int getDuration(ApiRepDI ign_periods)
        {
            if (ign_periods == null) return 0;
            int res = 0;
            for (int i = 0; i < ign_periods.Igns.Count; i++)
            {
                res += ign_periods.Igns[i].ign_duration;
            }
            return res;
        }

        public TimeSpan getMotohours(DateTime start_period, DateTime stop_period, ApiRepDI ign_periods)
        {
            int tmpcount = 0;
            return getMotohours(start_period, stop_period, ign_periods, out tmpcount);
        }

        /// <summary>
        /// Clips each ignition period to the window and adds up the clipped lengths. count is the
        /// number of periods that overlapped. Example: a window of 10:00 to 12:00 and a period
        /// starting at 09:30 lasting 3600 s add 30 minutes, and count becomes 1. The four cases
        /// cover inside, overlapping the start, overlapping the end and covering the whole window.
        /// </summary>
        public TimeSpan getMotohours(DateTime start_period, DateTime stop_period, ApiRepDI ign_periods, out int count)
        {
            count = 0;
            TimeSpan motohours = new TimeSpan();
            if (ign_periods == null) return motohours;
            for (int i = 0; i < ign_periods.Igns.Count; i++)
            {
                DateTime ign_start = ign_periods.Igns[i].dt;
                DateTime ign_stop = ign_periods.Igns[i].dt.AddSeconds((double)ign_periods.Igns[i].ign_duration);
                DateTime calc_start = new DateTime();
                DateTime calc_stop = new DateTime();
                bool fl_okcalc = false;
                if (ign_start >= start_period && ign_stop <= stop_period)
                {
                    calc_start = ign_start;
                    calc_stop = ign_stop;
                    fl_okcalc = true;
                }
                if (ign_start < start_period && ign_stop > start_period && ign_stop <= stop_period)
                {
                    calc_start = start_period;
                    calc_stop = ign_stop;
                    fl_okcalc = true;
                }
                if (ign_start >= start_period && ign_start < stop_period && ign_stop > stop_period)
                {
                    calc_start = ign_start;
                    calc_stop = stop_period;
                    fl_okcalc = true;
                }
                if (ign_start <= start_period && ign_stop >= stop_period)
                {
                    calc_start = start_period;
                    calc_stop = stop_period;
                    fl_okcalc = true;
                }
                if (fl_okcalc)
                {
                    motohours += (calc_stop - calc_start);
                    count++;
                }
            }
            return motohours;
        }

        /// <summary>
        /// Builds the gaps between periods inside the window: before the first period if it starts
        /// after start_period, between each pair of neighbours, and after the last if it ends
        /// before stop_period. An empty input gives the whole window. The input must be sorted,
        /// non-null and not overlapping for the gaps to be meaningful.
        /// </summary>
        public ApiRepDI getInvertedPeriods(DateTime start_period, DateTime stop_period, ApiRepDI ign_periods)
        {
            ApiRepDI itogo = new ApiRepDI();
            if (ign_periods.Igns.Count == 0)
            {
                RepDIon oiTmp = new RepDIon();
                oiTmp.dt = start_period;
                oiTmp.ign_duration = (int)(stop_period - start_period).TotalSeconds;
                itogo.Igns.Add(oiTmp);
            }
            for (int i = 0; i < ign_periods.Igns.Count; i++)
            {
                DateTime ign_start = ign_periods.Igns[i].dt;
                DateTime ign_stop = ign_periods.Igns[i].dt.AddSeconds((double)ign_periods.Igns[i].ign_duration);
                DateTime calc_start = new DateTime();
                DateTime calc_stop = new DateTime();
                if (i == 0)
                {
                    if (ign_start > start_period)
                    {
                        calc_start = start_period;
                        calc_stop = ign_start;
                        RepDIon ri = new RepDIon();
                        ri.dt = calc_start;
                        ri.ign_duration = (int)(calc_stop - calc_start).TotalSeconds;
                        itogo.Igns.Add(ri);
                    }
                }
                else
                {
                    calc_start = ign_periods.Igns[i - 1].dt.AddSeconds((double)ign_periods.Igns[i - 1].ign_duration);
                    calc_stop = ign_periods.Igns[i].dt;
                    RepDIon ri = new RepDIon();
                    ri.dt = calc_start;
                    ri.ign_duration = (int)(calc_stop - calc_start).TotalSeconds;
                    itogo.Igns.Add(ri);
                }
                if (i == ign_periods.Igns.Count - 1)
                {
                    if (ign_stop < stop_period)
                    {
                        calc_start = ign_stop;
                        calc_stop = stop_period;
                        RepDIon ri = new RepDIon();
                        ri.dt = calc_start;
                        ri.ign_duration = (int)(calc_stop - calc_start).TotalSeconds;
                        itogo.Igns.Add(ri);
                    }
                }
            }
            return itogo;
        }

        /// <summary>
        /// Clips each period to the window and drops those outside it. The break stops at the first
        /// period starting after stop_period, so input must be sorted by dt. Example: a window of
        /// 10:00 to 11:00 and a period of 10:45 to 11:30 become 10:45 with 900 s.
        /// </summary>
        public ApiRepDI getEditedPeriods(DateTime start_period, DateTime stop_period, ApiRepDI ign_periods)
        {
            ApiRepDI res = new ApiRepDI();
            for (int i = 0; i < ign_periods.Igns.Count; i++)
            {
                if (ign_periods.Igns[i].endDT < start_period) continue;
                if (ign_periods.Igns[i].dt > stop_period) break;
                DateTime ign_start = ign_periods.Igns[i].dt;
                DateTime ign_stop = ign_periods.Igns[i].endDT;
                DateTime calc_start = new DateTime();
                DateTime calc_stop = new DateTime();
                bool ok = false;

                if (ign_start >= start_period && ign_stop <= stop_period)
                {
                    calc_start = ign_start;
                    calc_stop = ign_stop;
                    ok = true;
                }
                if (ign_start < start_period && ign_stop > start_period && ign_stop <= stop_period)
                {
                    calc_start = start_period;
                    calc_stop = ign_stop;
                    ok = true;
                }
                if (ign_start >= start_period && ign_start < stop_period && ign_stop > stop_period)
                {
                    calc_start = ign_start;
                    calc_stop = stop_period;
                    ok = true;
                }
                if (ign_start <= start_period && ign_stop >= stop_period)
                {
                    calc_start = start_period;
                    calc_stop = stop_period;
                    ok = true;
                }
                if (ign_start > stop_period) ok = false;
                if (ign_stop < start_period) ok = false;

                if (ok)
                {
                    RepDIon ri = new RepDIon();
                    ri.dt = calc_start;
                    ri.ign_duration = (int)(calc_stop - calc_start).TotalSeconds;
                    res.Igns.Add(ri);
                }
            }

            return res;
        }

        /// <summary>
        /// Turns each stop into an entry with the same start and duration, in the same order.
        /// </summary>
        public ApiRepDI getPeriodsFromStops(DateTime start, DateTime stop, ApiStops stops)
        {
            ApiRepDI res = new ApiRepDI();
            for (int i = 0; i < stops.stops.Count; i++)
            {
                StopPoint sp = stops.stops[i];
                RepDIon ridt = new RepDIon();
                ridt.dt = sp.dt;
                ridt.ign_duration = sp.duration;
                res.Igns.Add(ridt);
            }
            return res;
        }

        /// <summary>
        /// Builds moving periods as the gaps between stops. There is one before the first stop if
        /// it starts after start, and one from each stop's end to the next stop's start, or to stop
        /// after the last stop. Stops starting at or after stop add nothing. With no stops, the
        /// whole range is one move.
        /// </summary>
        public ApiRepDI getMovesPeriods(DateTime start, DateTime stop, ApiStops stops)
        {
            ApiRepDI res = new ApiRepDI();
            if (stops == null || stops.stops.Count == 0)
            {
                RepDIon ridt = new RepDIon();
                ridt.dt = start;
                ridt.ign_duration = (int)(stop - start).TotalSeconds;
                res.Igns.Add(ridt);
                return res;
            }

            for (int i = 0; i < stops.stops.Count; i++)
            {
                StopPoint sp = stops.stops[i];
                if (i == 0)
                {
                    if (sp.dt > start)
                    {
                        RepDIon app = new RepDIon();
                        app.dt = start;
                        app.ign_duration = (int)(sp.dt - start).TotalSeconds;
                        res.Igns.Add(app);
                    }
                }
                if (sp.dt >= stop) continue;
                DateTime enddts = stop;
                if (!(i == stops.stops.Count - 1)) enddts = stops.stops[i + 1].dt;
                if (enddts > stop) enddts = stop;

                RepDIon ri = new RepDIon();
                DateTime spend = sp.dt.AddSeconds(sp.duration);
                ri.dt = spend;
                ri.ign_duration = (int)(enddts - spend).TotalSeconds;
                res.Igns.Add(ri);
                // Re-clips the list to [start, stop] after each stop is added, which trims a final
                // gap that would run past stop.
                res = getEditedPeriods(start, stop, res);
            }
            return res;
        }

        /// <summary>
        /// Рассчет нормы расхода двигателя  по пробегу
        /// </summary>
        /// <param name="mileage">пробег</param>
        /// <param name="month">месяц</param>
        /// <param name="objSummerFuelCost">Норма подогрева ДВС по пробегу</param>
        /// <param name="winterFuelConsumptionIncrease">Увеличение расхода в зимний период в %</param>
        /// <param name="beginWinterPeriod">Начало зимнего периода </param>
        /// <param name="endWinterPeriod">Окончание зимнего периода</param>
        /// <returns></returns>
        public double moveConsumptionByNorma(double mileage, int month, double objSummerFuelCost, int winterFuelConsumptionIncrease, int beginWinterPeriod, int endWinterPeriod)
        {
            // Mileage is taken in metres (divided by 1000) and the norm per 100 km (divided by
            // 100). Inside the winter months, the norm rises by winterFuelConsumptionIncrease
            // percent. Example: a norm of 30 with 50000 m in January, with winter months 11 to 5
            // and a 10% increase, gives 30 × 1.1 / 100 × 50 = 16.5.
            double flmonth = 1;
            if (beginWinterPeriod > endWinterPeriod)
            {
                // When the begin month is greater than the end month, the season wraps past
                // December, so either side of the year matches.
                if (month >= beginWinterPeriod || month <= endWinterPeriod) flmonth = 1 + ((double)winterFuelConsumptionIncrease / 100);
            }
            else
            {
                if (month >= beginWinterPeriod && month <= endWinterPeriod) flmonth = 1 + ((double)winterFuelConsumptionIncrease / 100);
            }
            return Math.Round(((objSummerFuelCost * flmonth / 100) * (mileage / 1000)), 1);
        }

        /// <summary>
        /// Рассчет нормы расхода двигателя по моточасам
        /// </summary>
        /// <param name="motohours">моточасы</param>
        /// <param name="month">месяц</param>
        /// <param name="objSummerFuelCost">Норма подогрева ДВС по пробегу</param>
        /// <param name="winterFuelConsumptionIncrease">Увеличение расхода в зимний период в %</param>
        /// <param name="beginWinterPeriod">Начало зимнего периода </param>
        /// <param name="endWinterPeriod">Окончание зимнего периода</param>
        /// <returns></returns>
        public double motohoursConsumptionByNorma(TimeSpan motohours, int month, double objSummerFuelCost, int winterFuelConsumptionIncrease, int beginWinterPeriod, int endWinterPeriod)
        {
            // Hourly rate times the winter multiplier times hours, rounded to one decimal.
            // Example: a rate of 2 over 1 h 30 m outside winter gives 3.0.
            double flmonth = 1;
            if (beginWinterPeriod > endWinterPeriod)
            {
                if (month >= beginWinterPeriod || month <= endWinterPeriod) flmonth = 1 + ((double)winterFuelConsumptionIncrease / 100);
            }
            else
            {
                if (month >= beginWinterPeriod && month <= endWinterPeriod) flmonth = 1 + ((double)winterFuelConsumptionIncrease / 100);
            }
            return Math.Round((objSummerFuelCost * flmonth * motohours.TotalHours), 1);
        }

        /// <summary>
        /// Норма расхода ДВС на холостых оборотах
        /// </summary>
        /// <param name="idleHours">Продолжительность в моточасах</param>
        /// <param name="objMotoHoursFuel">Норма расхода ДВС на холостых оборотах</param>
        /// <returns></returns>
        public double idleConsumptionByNorma(double idleHours, double objMotoHoursFuel)
        {
            // Hours times the hourly idle rate, rounded to one decimal. Example: 2.5 h at 1.2
            // gives 3.0.
            return Math.Round((idleHours * objMotoHoursFuel), 1);
        }

        private Sensors.Fsensor getFuelConsumptionSensor()
        {
            // The list is already limited to allowed sensors, and each one is checked again below.
            List<Sensors.Fsensor> fs = fobject.reports_manager.getSensorList4Report("fuel");
            Sensors.Fsensor fsCur = null;

            Sensors.Fsensor fsCur_drt = null;
            Sensors.Fsensor fsCur_can_drt = null;
            Sensors.Fsensor fsCur_drt2 = null;
            Sensors.Fsensor fsCur_can_tank = null;
            Sensors.Fsensor fsCur_dut2 = null;

            if (fs != null)
            {
                for (int i = 0; i < fs.Count; i++)
                {
                    if (fs[i].isAllowedForReport())
                    {
                        switch (fs[i].sensor_sys_name_simple)
                        {
                            case "dut":
                            case "sumdut":
                                fsCur_dut2 = fs[i];
                                break;
                            case "can_tank":
                                fsCur_can_tank = fs[i];
                                break;
                            case "can_drt":
                                fsCur_can_drt = fs[i];
                                break;
                            case "drt":
                                fsCur_drt = fs[i];
                                break;
                            case "drt_inst":
                                fsCur_drt2 = fs[i];
                                break;
                        }
                    }
                }
                // Later assignments override earlier ones, which sets the priority drt > can_drt >
                // drt_inst > dut/sumdut > can_tank. Within one type, the last sensor in the list
                // wins.
                if (fsCur_can_tank != null) fsCur = fsCur_can_tank;
                if (fsCur_dut2 != null) fsCur = fsCur_dut2;
                if (fsCur_drt2 != null) fsCur = fsCur_drt2;
                if (fsCur_can_drt != null) fsCur = fsCur_can_drt;
                if (fsCur_drt != null) fsCur = fsCur_drt;
            }
            return fsCur;
        }

        private Sensors.Fsensor getFuelingsSensor()
        {
            List<Sensors.Fsensor> fs = fobject.reports_manager.getSensorList4Report("fuel");
            Sensors.Fsensor fsCur = null;

            Sensors.Fsensor fsCur_dut = null;
            Sensors.Fsensor fsCur_can_tank = null;

            if (fs != null)
            {
                for (int i = 0; i < fs.Count; i++)
                {
                    if (fs[i].isAllowedForReport())
                    {
                        switch (fs[i].sensor_sys_name_simple)
                        {
                            case "dut":
                            case "sumdut":
                                fsCur_dut = fs[i];
                                break;
                            case "can_tank":
                                fsCur_can_tank = fs[i];
                                break;
                        }
                    }
                }
                // Only level-type sensors qualify, and dut or sumdut wins over can_tank.
                if (fsCur_can_tank != null) fsCur = fsCur_can_tank;
                if (fsCur_dut != null) fsCur = fsCur_dut;
            }
            return fsCur;
        }

        public List<Sensors.Fsensor> getFuelDistribSensor()
        {
            return getSensorList4Report("fuel_distr");
        }

        public Sensors.Fsensor getFuelDistribSensorPrior()
        {
            // Returns the first drt_distr sensor, or null if there is none.
            List<Sensors.Fsensor> sls = getSensorList4Report("fuel_distr");
            Sensors.Fsensor fs1 = null, fs2 = null;

            foreach (Fsensor fs in sls)
            {
                switch (fs.sensor_sys_name_simple)
                {
                    case "drt_distr":
                        if (fs1 == null) fs1 = fs;
                        else if (fs2 == null) fs2 = fs;
                        break;
                }
            }
            if (fs1 != null) return fs1;
            return fs2;
        }

        /// <summary>
        /// Copies the track points whose time lies in [from, to], inclusive, and stops at the first
        /// point past to, so the track must be sorted. With countFirstPoint false, the first kept
        /// point is a clone with dst 0, so the distance leading into the window is not summed. The
        /// original point is left unchanged.
        /// </summary>
        public static ApiTrack filterTrackByPeriodStatic(ApiTrack track_all, DateTime from, DateTime to, bool countFirstPoint = true)
        {
            ApiTrack res = new ApiTrack();
            if (track_all == null) return res;
            try
            {
                for (int i = 0; i < track_all.coords.Count; i++)
                {
                    if (track_all.coords[i].dt < from) continue;
                    if (track_all.coords[i].dt > to) break;
                    if (!countFirstPoint && res.coords.Count == 0)
                    {
                        TrackPoint tp = track_all.coords[i].Clone();
                        tp.dst = 0;
                        res.coords.Add(tp);
                    }
                    else res.coords.Add(track_all.coords[i]);
                }
            }
            catch { }
            return res;
        }

        public ApiTrack filterTrackByPeriod(ApiTrack track_all, DateTime from, DateTime to, bool countFirstPoint = true)
        {
            return filterTrackByPeriodStatic(track_all, from, to, countFirstPoint);
        }

        private ApiParamValues filterFuelValsByPeriod(ApiParamValues vals_all, DateTime from, DateTime to)
        {
            // Copies the header fields into a new list of the samples in [from, to], inclusive.
            // Later inserts into this list do not reach vals_all.
            ApiParamValues res = new ApiParamValues();
            if (vals_all == null) return res;
            res.oid = vals_all.oid;
            res.param = vals_all.param;
            res.result = vals_all.result;
            res.sid = vals_all.sid;
            res.vals = new List<ValuePoint>();
            try
            {
                for (int i = 0; i < vals_all.vals.Count; i++)
                {
                    if (vals_all.vals[i].time < from) continue;
                    if (vals_all.vals[i].time > to) break;
                    res.vals.Add(vals_all.vals[i]);
                }
            }
            catch { }
            return res;
        }

        /// <summary>
        /// подготовка списка заправок и сливов. распределение по дням
        /// </summary>
        /// <param name="rd"></param>
        /// <param name="timeZone"></param>
        /// <param name="fuel_vals_all"></param>
        /// <returns></returns>
        public List<RefulDrain> splitRefulDrainsByDays(List<RefulDrain> rd, double timeZone, ApiParamValues fuel_vals_all)
        {
            // Splits each event whose local start and stop fall on different days at the first
            // sample of the stop's local day. The first part ends at the sample before it, and the
            // second part starts at that sample but takes its start level from the earlier sample,
            // so the two values add up to the original. Example: a refuel from 40 to 90 with
            // samples at 23:59 (70) and 00:01 (72) gives 40→70 (30) and 70→90 (20). Each event is
            // split once, and on any exception the input list comes back.
            List<RefulDrain> res = new List<RefulDrain>();
            if (rd == null) return rd;
            if (fuel_vals_all == null) return rd;
            try
            {
                for (int k = 0; k < rd.Count; k++)
                {
                    DateTime lstart_dt = rd[k].start_dt.AddHours(timeZone);
                    DateTime lstop_dt = rd[k].stop_dt.AddHours(timeZone);
                    if (lstart_dt.Date != lstop_dt.Date)
                    {
                        double p2_level = 0, p1_level = 0;
                        DateTime dtcut1 = DateTime.MinValue, dtcut2 = DateTime.MinValue;
                        for (int i = 0; i < fuel_vals_all.vals.Count; i++)
                        {
                            if (fuel_vals_all.vals[i].time.AddHours(timeZone).Date < lstop_dt.Date) continue;
                            if (i > 0)
                            {
                                p2_level = fuel_vals_all.vals[i - 1].val;
                                dtcut1 = fuel_vals_all.vals[i - 1].time;
                                p1_level = fuel_vals_all.vals[i].val;
                                dtcut2 = fuel_vals_all.vals[i].time;

                                // all_val keeps the amount before the cut.
                                rd[k].all_val = rd[k].value;

                                RefulDrain rd_2 = rd[k].clone();
                                rd_2.dt = dtcut2;
                                rd_2.start_dt = dtcut2;
                                rd_2.start_level = p2_level;
                                if (rd_2.drain) rd_2.value = rd_2.start_level - rd_2.stop_level;
                                else rd_2.value = rd_2.stop_level - rd_2.start_level;

                                rd[k].stop_level = p2_level;
                                rd[k].stop_dt = dtcut1;
                                rd[k].dt = rd[k].start_dt;

                                if (rd[k].drain) rd[k].value = rd[k].start_level - rd[k].stop_level;
                                else rd[k].value = rd[k].stop_level - rd[k].start_level;

                                res.Add(rd[k]);
                                res.Add(rd_2);
                                break;
                            }
                        }
                    }
                    else res.Add(rd[k]);
                }
            }
            catch { res = rd; }
            return res;
        }

        public FuelConsumption getFuelConsumption(Fsensor fsensors, DateTime from, DateTime to, List<RefulDrain> rd, double last_level, bool subtract_drain, double timeZone, ApiTrack track_all = null, ApiRepDI ign_periods_all = null, ApiStops stops_all = null, ApiParamValues fuel_vals_all = null)
        {
            // Computes the fuel figures for [from, to]. Track, stops, ignition and fuel data come
            // from the *_all arguments when given, otherwise from getReportData. For a level
            // sensor with rd null, events are detected, merged and split by day here. Consumption
            // is start level minus stop level, plus refuels and minus drains when subtract_drain
            // is set. A flow sensor sums its values instead. Mileage, idle and parking figures
            // follow, along with averages and clamps. Returns null when no fuel samples exist.
            bool plustogorspodjog = false;
            double objMotoHoursFuel = 1;
            int min_stop_t = 180;
            try
            {
                // The object property is in minutes. Example: 3 becomes 180 seconds, which is also
                // the default.
                min_stop_t = Convert.ToInt32(fobject.ObjectProperties["min_stop_time"]) * 60;
            }
            catch { }
            NumberFormatInfo format_us = new NumberFormatInfo();
            format_us.NumberDecimalSeparator = ".";
            try
            {
                objMotoHoursFuel = Convert.ToDouble(fobject.ObjectProperties["objMotoHoursFuel"], format_us);
            }
            catch { }
            try
            {
                // When this is false for a level sensor, idle consumption is computed as idle
                // hours times objMotoHoursFuel instead of being measured.
                plustogorspodjog = Convert.ToBoolean(fsensors.SensorProperties["useDUT4stopsConsumption"], format_us);
            }
            catch { }

            bool isDRT = fsensors.isFuelDRT();
            ApiTrack track = new ApiTrack();
            if (track_all != null) track = filterTrackByPeriod(track_all, from, to);
            else track = (ApiTrack)getReportData(from, to, "track", "track");
            if (track == null) track = new ApiTrack();

            ApiStops stops = new ApiStops();
            // stops_all is used exactly as given, without clipping to the window.
            if (stops_all != null) stops = stops_all;
            else stops = (ApiStops)getReportData(from, to, "stops", "stops=" + min_stop_t.ToString());
            if (stops == null) stops = new ApiStops();

            Sensors.Fsensor fsensors_ign = getSensor4Report("motohours");
            ApiRepDI ign_periods = new ApiRepDI();
            // Ignition periods are loaded only when a motohours sensor exists. Otherwise idle
            // hours and motohours stay zero.
            if (fsensors_ign != null)
            {
                if (ign_periods_all != null) ign_periods = ign_periods_all;
                else ign_periods = (ApiRepDI)getReportData(from, to, "motohours", "motohours;dtz=" + timeZone.ToString());
            }
            if (ign_periods == null) ign_periods = new ApiRepDI();
            // Sorted by dt, because getEditedPeriods breaks at the first period past its window.
            ign_periods.Igns = ign_periods.Igns.OrderBy(x => x.dt).ToList();
            ApiRepDI ign_periodsADDITEQUIP = new ApiRepDI();
            Sensors.Fsensor addequip = getSensor4Report("addequip");
            if (addequip != null)
            {
                // Extra-equipment on-periods use the motohours data type through the addequip
                // sensor. getDrains uses them for the equipment's norm.
                ign_periodsADDITEQUIP = (ApiRepDI)getReportData(from, to, "motohours", "motohours;dtz=" + timeZone.ToString(), addequip);
            }

            ApiParamValues fuel_vals;
            if (fuel_vals_all != null) fuel_vals = filterFuelValsByPeriod(fuel_vals_all, from, to);
            else
            {
                if (isDRT) fuel_vals = (ApiParamValues)getReportData(from, to, "graphrt", "graphrt", fsensors);
                else fuel_vals = (ApiParamValues)getReportData(from, to, "graph", "graph;dtz=" + timeZone.ToString(), fsensors);
            }
            if (fuel_vals == null || fuel_vals.vals.Count == 0) return null;

            if (!isDRT)
            {
                if (last_level > 0)
                {
                    // A positive last_level (the previous period's closing level) is added as a
                    // first sample at the first sample's time, so the consumption and event
                    // detection continue from it.
                    fuel_vals.vals.Insert(0, new ValuePoint() { time = fuel_vals.vals[0].time, val = last_level });
                }
            }
            // Events are detected only for level sensors, and only when the caller passed no list.
            if (rd == null && !isDRT)
            {
                rd = new List<RefulDrain>();

                List<RefulDrain> drains_ = new List<RefulDrain>();
                List<RefulDrain> refuels_ = new List<RefulDrain>();

                drains_ = getDrains(fsensors, fuel_vals, ign_periods, track, stops, ign_periodsADDITEQUIP);
                refuels_ = getRefuelings(fsensors, fuel_vals, track, stops);

                //Фильтрация мешанины слива/заправок
                rd.AddRange(drains_);
                rd.AddRange(refuels_);
                // Sorting by start_dt puts neighbours next to each other, which the pairing in
                // filterDrainsAndRefuelings relies on.
                rd = rd.OrderBy(x => x.start_dt).ToList();
                filterDrainsAndRefuelings(ref rd, ref drains_, ref refuels_);

                // Splitting against the full series lets the cut samples come from outside [from,
                // to].
                if (fuel_vals_all != null) rd = splitRefulDrainsByDays(rd, timeZone, fuel_vals_all);
                else rd = splitRefulDrainsByDays(rd, timeZone, fuel_vals);
            }
            FuelConsumption fc = new FuelConsumption();
            fc.start_dt = from;
            fc.stop_dt = to;
            fc.start_value = fuel_vals.vals[0].val;
            if (last_level > 0) fc.start_value = last_level;
            fc.stop_value = fuel_vals.vals[fuel_vals.vals.Count - 1].val;

            double refuelings = 0;
            double drains2 = 0;

            if (isDRT)
            {
                fc.start_value = 0;
                fc.stop_value = 0;
                for (int i = 0; i < fuel_vals.vals.Count; i++) fc.consumption += fuel_vals.vals[i].val;
            }
            else
            {
                // Example: a start of 60, a stop of 40 and a refuel of 50 dated inside the window
                // give 70. With subtract_drain, a drain of 15 makes it 55. Events are matched by
                // dt, inclusive at both ends.
                fc.consumption = fc.start_value - fc.stop_value;
                for (int i = 0; i < rd.Count; i++)
                {
                    if (rd[i].dt >= fc.start_dt && rd[i].dt <= fc.stop_dt)
                    {
                        if (!rd[i].drain)
                        {
                            // The flag is set on the shared event object, so a refuel already
                            // counted for an earlier period adds nothing here. drainsVolume has no
                            // such check.
                            if (!rd[i].hasCountedForConsumption)
                            {
                                fc.consumption += rd[i].value;
                                rd[i].hasCountedForConsumption = true;
                                refuelings += rd[i].value;
                                fc.refuelingsVolume += rd[i].value;
                            }
                        }
                        else fc.drainsVolume += rd[i].value;
                    }
                    if (subtract_drain && rd[i].dt >= fc.start_dt && rd[i].dt <= fc.stop_dt && rd[i].drain)
                    {
                        fc.consumption -= rd[i].value;
                        drains2 += rd[i].value;
                    }
                }
            }
            // A negative result is clamped to 0. If no drains were subtracted and the sensor has
            // equateFuelLevels set, stop_value is reset to the start level plus refuels.
            if (fc.consumption < 0)
            {
                fc.consumption = 0;

                if (drains2 == 0)
                {
                    bool needequlielevels = false;
                    string prm = fsensors.getSensorsProperty("equateFuelLevels");
                    try
                    {
                        if (!String.IsNullOrEmpty(prm)) needequlielevels = Convert.ToBoolean(prm);
                    }
                    catch { }

                    if (needequlielevels)
                    {
                        fc.stop_value = fc.start_value + refuelings;
                    }
                }
            }

            // When this WebStatic flag is set, consumption becomes a pseudo-random integer from 0
            // up to twice its truncated value, seeded with the current second.
            if (NORTALIN.Web.WebStatic.needRandomParam) fc.consumption = new Random(DateTime.UtcNow.Second).Next(0, (int)fc.consumption * 2);

            double mileage = 0;
            for (int i = 0; i < track.coords.Count; i++) mileage += track.coords[i].dst;
            fc.mileage = mileage / 1000.0d;

            TimeSpan motohours = new TimeSpan();
            TimeSpan idlehours = new TimeSpan();
            double idleconsumption = 0;
            // With an ignition sensor but no intervals, the whole range is added as one idle
            // interval, so measured idle use still covers the period.
            List<IdleMoveTimes> aimtnow = getIdleMoveTimes(from, to, ign_periods, stops);
            if (fsensors_ign != null)
            {
                idlehours = getIdleMoveDuration(aimtnow, true);
                motohours = getMotohours(from, to, ign_periods);
            }
            if (aimtnow.Count == 0 && fsensors_ign != null)
            {
                IdleMoveTimes itnew3 = new IdleMoveTimes();
                itnew3.dt = from;
                itnew3.duration = (int)(to - from).TotalSeconds;
                itnew3.isIdle = true;
                itnew3.end = to;
                aimtnow.Add(itnew3);
            }
            idleconsumption = getIdleMoveConsumption(fuel_vals, aimtnow, true, isDRT, rd, subtract_drain);
            fc.parkingConsumption = getParkingConsumption(fuel_vals, stops, isDRT, rd, subtract_drain);

            fc.motohours = motohours;
            fc.idlehours = idlehours;
            fc.idleconsumption = idleconsumption;
            // Norm-based idle applies only to level sensors with useDUT4stopsConsumption false.
            if (!plustogorspodjog && !isDRT) fc.idleconsumption = (fc.idlehours.TotalHours) * objMotoHoursFuel;
            if (fc.idleconsumption < 0) fc.idleconsumption = 0;
            // Idle use is held between 0 and total consumption, and moving use is the rest, so the
            // two add up to consumption.
            if (fc.idleconsumption > fc.consumption) fc.idleconsumption = fc.consumption;
            fc.moveconsumption = fc.consumption - fc.idleconsumption;
            if (fc.idlehours.TotalHours != 0) fc.idleaverageConsumption = (fc.idleconsumption) / (fc.idlehours.TotalHours);
            else fc.idleaverageConsumption = 0;
            // Per 100 km, computed only from 0.05 km (50 m) up. Example: 12 over 150 km gives 8.0.
            // Results above 100000 are zeroed.
            if (fc.mileage >= 0.05) fc.moveaverageConsumption = (fc.moveconsumption / (fc.mileage)) * 100;
            else fc.moveaverageConsumption = 0;
            if (fc.moveaverageConsumption > 100000) fc.moveaverageConsumption = 0;
            if (fc.parkingConsumption > fc.consumption) fc.parkingConsumption = fc.consumption;
            return fc;
        }

        public static DayOfWeek getSheduleSpanDayOfWeek(int day_num)
        {
            // Schedule day numbers run from 1 for Monday to 7 for Sunday. Any other number maps to
            // Monday.
            switch (day_num)
            {
                case 1: return DayOfWeek.Monday;
                case 2: return DayOfWeek.Tuesday;
                case 3: return DayOfWeek.Wednesday;
                case 4: return DayOfWeek.Thursday;
                case 5: return DayOfWeek.Friday;
                case 6: return DayOfWeek.Saturday;
                case 7: return DayOfWeek.Sunday;
                default: return DayOfWeek.Monday;
            }
        }

        public static int getSheduleSpanDayOfWeek(DayOfWeek day)
        {
            // Inverse of the mapping above, Monday 1 through Sunday 7.
            switch (day)
            {
                case DayOfWeek.Monday: return 1;
                case DayOfWeek.Tuesday: return 2;
                case DayOfWeek.Wednesday: return 3;
                case DayOfWeek.Thursday: return 4;
                case DayOfWeek.Friday: return 5;
                case DayOfWeek.Saturday: return 6;
                case DayOfWeek.Sunday: return 7;
                default: return 1;
            }
        }

        //расчет периодов по всем сменам объекта
        public List<Periods> getPeriodsFromObjectSchedules(DateTime from, DateTime to, fmScheduleObj schedule)
        {
            // Collects the periods of up to three shifts, names each by its shift and sorts them
            // by begin. With no schedule, or no shift defined, it returns one period covering the
            // range named " ". On an exception the error is logged and the periods gathered so far
            // are returned.
            List<Periods> res = new List<Periods>();
            if (schedule == null)
            {
                Periods p = new Periods();
                p.begin = from;
                p.end = to;
                p.name = " ";
                res.Add(p);
                return res;
            }
            bool flemptyres = true;
            try
            {
                fmSchedule[] shifts = new fmSchedule[] { schedule.Shift1, schedule.Shift2, schedule.Shift3 };
                for (int i = 0; i < shifts.Length; i++)
                {
                    if (shifts[i] == null) continue; //смена не определена
                    List<Periods> ap = getPeriodsFromSchedule(from, to, shifts[i], false);
                    for (int j = 0; j < ap.Count; j++) ap[j].name = shifts[i].name;
                    flemptyres = false;
                    res.AddRange(ap);
                }

                if (flemptyres)
                {
                    Periods p = new Periods();
                    p.begin = from;
                    p.end = to;
                    p.name = " ";
                    res.Add(p);
                }
                else res = res.OrderBy(x => x.begin).ToList();
            }
            catch (Exception x)
            {
                LocalWorker.AddError("getPeriodsFromObjectSchedules", x);
            }

            return res;
        }

        public static List<Periods> getPeriodsFromSchedule(DateTime from, DateTime to, fmSchedule schedule, bool divByDay)
        {
            // Offsets are in minutes. When timeZoneName resolves, its offset at from overrides the
            // numeric one for the whole range.
            int timezone = (int)schedule.timezone;

            if (!String.IsNullOrEmpty(schedule.timeZoneName))
            {
                TimeZoneInfo tzi = WebStatic.GetTimeZone(schedule.timeZoneName);
                if (tzi != null)
                {
                    timezone = (int)tzi.GetUtcOffset(from).TotalMinutes;
                }
            }

            // The work below runs in shifted local time. Each finished period is shifted back by
            // the same minutes.
            from = from.AddMinutes(timezone);
            to = to.AddMinutes(timezone);
            List<Periods> res = new List<Periods>(); //выходные периоды
            DateTime dt = from; //текущее смещенно по времени
            int r = 0;
            // dt moves forward to each period's end or to the next midnight. The counter stops the
            // loop after 10000 passes.
            while (dt < to)
            {
                r++;
                if (r > 10000) break;
                // currentMin is minutes since local midnight and restMin is minutes left until to.
                double currentMin = (dt - new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0)).TotalMinutes;
                double restMin = (to - dt).TotalMinutes;
                fmSchedulePart schPart = null;
                bool done = false;
                bool orientOnEnd = false;

                // Picks the span for the current moment. A span on today's weekday that contains
                // currentMin wins at once. Otherwise the earliest span that starts later today and
                // before to is kept.
                for (int i = 0; i < schedule.Spans.Count; i++) //определеяем период
                {
                    if (done) break;
                    for (int j = 0; j < schedule.Spans[i].OnDays.Count; j++)
                    {
                        if (dt.DayOfWeek == getSheduleSpanDayOfWeek(schedule.Spans[i].OnDays[j]))
                        {
                            if (currentMin >= schedule.Spans[i].from && currentMin < schedule.Spans[i].from + schedule.Spans[i].duration)
                            {
                                schPart = schedule.Spans[i];
                                done = true;
                                break;
                            }
                            if (currentMin < schedule.Spans[i].from && currentMin + restMin > schedule.Spans[i].from)
                            {
                                if (schPart != null)
                                {
                                    if (schPart.from > schedule.Spans[i].from) schPart = schedule.Spans[i];
                                }
                                else schPart = schedule.Spans[i];
                            }
                        }
                        // A span running past midnight (from + duration > 1440) is also taken,
                        // with orientOnEnd, when today is the weekday numbered one below a listed
                        // day (1 wraps to 7) and currentMin lies within the part past midnight.
                        // Example: from 1320 with duration 480 leaves 360 minutes, up to 06:00.
                        int onday = schedule.Spans[i].OnDays[j] - 1;
                        if (onday == 0) onday = 7;
                        if (dt.DayOfWeek == getSheduleSpanDayOfWeek(onday))
                        {
                            if (schedule.Spans[i].from + schedule.Spans[i].duration > 1440)
                            {
                                if (currentMin < schedule.Spans[i].from + schedule.Spans[i].duration - 1440)
                                {
                                    schPart = schedule.Spans[i];
                                    done = true;
                                    orientOnEnd = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // With no span found, the loop stops once dt is on to's date, or else jumps to the
                // next midnight.
                if (schPart == null) //не определили период
                {
                    if (dt.Year == to.Year && dt.Month == to.Month && dt.Day == to.Day) //выход из цикла если текущее смещенное по времени равно стоп-времени
                    {
                        break;
                    }
                    else
                    {
                        dt = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0).AddDays(1);
                        continue;
                    }
                }
                else //определили смену
                {
                    Periods np = new Periods();
                    if (orientOnEnd)
                    {
                        np.begin = dt;
                        // The part past midnight ends at from + duration - 1440 minutes after
                        // midnight, or at to if that comes first.
                        if (currentMin + restMin <= (schPart.from + schPart.duration - 1440))
                        {
                            np.end = to;
                            dt = to;
                        }
                        else
                        {
                            np.end = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0).AddMinutes(schPart.from + schPart.duration - 1440);
                            dt = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0).AddMinutes(schPart.from + schPart.duration - 1440);
                        }
                    }
                    else
                    {
                        // The period starts at dt if the span has already begun, or else at the
                        // span's start. Example: span 480 with duration 540 seen at 06:00 gives
                        // 08:00 to 17:00, capped at to.
                        if (currentMin > schPart.from)
                        {
                            np.begin = dt;
                        }
                        else
                        {
                            np.begin = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0).AddMinutes(schPart.from);
                        }

                        if (currentMin + restMin >= schPart.from + schPart.duration)
                        {
                            np.end = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0).AddMinutes(schPart.from + schPart.duration);
                            dt = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0).AddMinutes(schPart.from + schPart.duration);
                        }
                        else
                        {
                            np.end = to;
                            dt = to;
                        }
                    }

                    bool isExc = false;
                    // A period lying wholly on an excluded date is dropped. A period crossing
                    // midnight has its excluded side trimmed: begin moves to midnight of the end's
                    // date, or end moves to 23:59:59 of the begin's date.
                    for (int j = 0; j < schedule.ExcDays.Count; j++) //проверка на исключения
                    {
                        if (np.begin.Date == schedule.ExcDays[j].Date && np.end.Date == schedule.ExcDays[j].Date)
                        {
                            isExc = true;
                            break;
                        }
                        else
                        {
                            if (np.begin.Date == schedule.ExcDays[j].Date) np.begin = new DateTime(np.end.Year, np.end.Month, np.end.Day, 0, 0, 0);
                            if (np.end.Date == schedule.ExcDays[j].Date) np.end = new DateTime(np.begin.Year, np.begin.Month, np.begin.Day, 23, 59, 59);
                        }
                    }
                    if (isExc)
                    {
                        // dt has already moved past the dropped period, so the loop still
                        // advances.
                        continue;
                    }
                    else
                    {
                        // With divByDay, a period crossing local midnight is stored as two parts,
                        // ending at 23:59:59 and starting at 00:00:00.
                        if (divByDay && np.begin.Date != np.end.Date)
                        {
                            Periods nnpf = new Periods();
                            nnpf.begin = np.begin.AddMinutes(0 - timezone);
                            nnpf.end = new DateTime(np.begin.Year, np.begin.Month, np.begin.Day, 23, 59, 59).AddMinutes(0 - timezone);
                            res.Add(nnpf);

                            Periods nnps = new Periods();
                            nnps.begin = new DateTime(np.end.Year, np.end.Month, np.end.Day, 0, 0, 0).AddMinutes(0 - timezone);
                            nnps.end = np.end.AddMinutes(0 - timezone);
                            res.Add(nnps);
                        }
                        else
                        {
                            np.begin = np.begin.AddMinutes(0 - timezone);
                            np.end = np.end.AddMinutes(0 - timezone);
                            res.Add(np);
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Fills one report row. Cells named "num" get the row number. Any name containing
        /// "formula" has its {param} placeholders replaced with values formatted "0.00" and is then
        /// evaluated. All other cells go to ReportConstructorHelper. Only non-empty results are
        /// stored, under the cell's original name. fuelLevelOnEndOfPrevPeriod carries the closing
        /// level on to the next row.
        /// </summary>
        public NORTALIN.ReportStructure.ReportPeriodInfo getParamsValuesForReport(ReportPeriodInfo period, List<reportConstructorCell> prms, double timeZone, string userLang, int num, ref double fuelLevelOnEndOfPrevPeriod)
        {
            try
            {
                ReportConstructorHelper rch = new ReportConstructorHelper(this, userLang);
                rch.fuelLevelOnEndOfPrevPeriod = fuelLevelOnEndOfPrevPeriod;
                foreach (reportConstructorCell p in prms)
                {
                    string name = p.name.ToLower();
                    if (name.Contains("formula")) name = "formula";
                    string value = String.Empty;
                    switch (name.ToLower())
                    {
                        case "num":
                            value = num.ToString();
                            break;
                        case "formula":
                            // Spaces are removed before substitution, so placeholders must match
                            // without spaces. A parameter with no value leaves its placeholder in
                            // place and writes a debug entry.
                            string f = p.format.Replace(" ", "");
                            List<string> _params = ReportConstructorHelper.GetFormulaParameters(f);
                            foreach (string pp in _params)
                            {
                                string _value = rch.GetParameterValue(new reportConstructorCell { name = pp, format = "0.00" }, ref period, timeZone, userLang);
                                if (String.IsNullOrEmpty(_value))
                                {
                                    this.LocalWorker.AddDebug("formula missing param", pp);
                                    continue;
                                }
                                f = f.Replace("{" + pp + "}", _value);
                            }
                            double newVal = ReportConstructorHelper.CountFormulaValue(f);
                            // A result that IsValidDoubleValue rejects leaves the cell unset and
                            // logs the formula.
                            if (SensorManager.IsValidDoubleValue(newVal))
                            {
                                value = NORTALIN.Web.WebStatic.doubleToStr(newVal, 2);
                            }
                            else
                            {
                                this.LocalWorker.AddDebug("formula not count", f);
                            }
                            break;
                        default:
                            value = rch.GetParameterValue(p, ref period, timeZone, userLang);
                            break;
                    }
                    if (!String.IsNullOrEmpty(value))
                    {
                        period.SetParam(p.name, value);
                    }
                }

                // This happens only when the helper produced a fuel report with a sensor. With
                // equateFuelLevels the next row starts from this stop_value; otherwise -1 is
                // passed on. Without a fuel report the ref value is left unchanged.
                if (rch.fuelReport != null && rch.fuelSensor != null)
                {
                    bool needequlielevels = false;
                    string prm = rch.fuelSensor.getSensorsProperty("equateFuelLevels");
                    try
                    {
                        if (!String.IsNullOrEmpty(prm)) needequlielevels = Convert.ToBoolean(prm);
                    }
                    catch { }

                    if (needequlielevels) fuelLevelOnEndOfPrevPeriod = rch.fuelReport.stop_value;
                    else fuelLevelOnEndOfPrevPeriod = -1;
                }
            }
            catch (Exception x)
            {
                this.LocalWorker.AddError("ReportManager getParamsValuesForReport()", x);
            }
            return period;
        }

        public static MinMaxAvgVal getMinMaxAvg(NORTALIN.Web.ApiParamValues vals)
        {
            MinMaxAvgVal mmav = new MinMaxAvgVal();
            // A null or empty input returns only the "Empty data" result, with the other fields at
            // their defaults.
            if (vals == null || vals.vals.Count == 0) { mmav.result = "Empty data"; return mmav; }
            double MIN = 999999, MAX = -999999, AVG = 0;
            int AVGcount = 0;
            for (int i = 0; i < vals.vals.Count; i++)
            {
                MIN = Math.Min(MIN, vals.vals[i].val);
                MAX = Math.Max(MAX, vals.vals[i].val);
                AVGcount++;
                AVG += vals.vals[i].val;
            }
            if (AVGcount > 0) mmav.avg = AVG / AVGcount;
            mmav.max = MAX;
            mmav.min = MIN;
            return mmav;
        }

        /// <summary>
        /// Needs a gps sensor; without one the list is empty. The minimum stop length defaults to
        /// 300 seconds, or the object's min_stop_time in minutes times 60. Fetched stops are
        /// filtered by that length before the periods are built.
        /// </summary>
        public List<Periods> getMovesAndStopsPeriods(DateTime start, DateTime stop, double timeZone)
        {
            List<Periods> res = new List<Periods>();
            Sensors.Fsensor fsensors_ign = getSensor4Report("gps");
            if (fsensors_ign == null) return res;
            int min_stop_t = 300;
            try
            {
                min_stop_t = Convert.ToInt32(fobject.ObjectProperties["min_stop_time"]) * 60;
            }
            catch { }

            ApiStops stops = (ApiStops)getReportData(start, stop, "stops", "stops=" + min_stop_t.ToString() + ";dtz=" + timeZone.ToString());
            if (stops == null || stops.stops == null) return res;
            stops.filterByMinTime(min_stop_t);
            return getMovesAndStopsPeriods(start, stop, stops);
        }
        /// <summary>
        /// Builds alternating "Moving" and "Stopping" periods: a move before the first stop if it
        /// starts after start, each stop from dt to endTime, and moves between stops. A trailing
        /// move after the last stop is added only when at least one second remains. With no stops
        /// there is one "Moving" period, and if nothing was built, including after an exception,
        /// there is one period named "".
        /// </summary>
        public List<Periods> getMovesAndStopsPeriods(DateTime start, DateTime stop, ApiStops stops)
        {
            List<Periods> res = new List<Periods>();
            try
            {
                if (stops != null && stops.stops != null)
                {
                    for (int i = 0; i < stops.stops.Count; i++)
                    {
                        StopPoint sp = stops.stops[i];
                        if (i == 0)
                        {
                            if (sp.dt > start)
                            {
                                res.Add(new Periods(start, sp.dt, "Moving"));
                            }
                        }
                        res.Add(new Periods(sp.dt, sp.endTime, "Stopping"));
                        DateTime enddtsmove = stop;
                        if (!(i == stops.stops.Count - 1))
                        {
                            enddtsmove = stops.stops[i + 1].dt;
                            res.Add(new Periods(sp.endTime, enddtsmove, "Moving"));
                        }
                        else
                        {
                            if ((stop - sp.endTime).TotalSeconds >= 1)
                                res.Add(new Periods(sp.endTime, enddtsmove, "Moving"));
                        }
                    }
                }
                if (!(stops != null && stops.stops != null) || stops.stops.Count == 0)
                    res.Add(new Periods(start, stop, "Moving"));
            }
            catch (Exception x)
            {
                LocalWorker.AddError("ReportManager getMovesAndStopsPeriods()", x);
            }
            finally
            {
                if (res.Count == 0)
                {
                    res.Add(new Periods(start, stop, ""));
                }
            }

            return res;
        }

        /// <summary>
        /// получить данные для отчета с помощью сенсора по умолчанию из доступных
        /// </summary>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="reportDataType">
        /// список типов
        /// repstops, stops - получить значение срабатывания таймера остановки
        /// probeg, repprobeg - пробег
        /// track - получить трек
        /// </param>
        /// <param name="sensParams">параметры для сенсора</param>
        /// <returns></returns>
        public object getReportData(DateTime start, DateTime stop, string reportDataType, string sensParams)
        {
            // Lets getReportData choose the default sensor for the data type.
            return getReportData(start, stop, reportDataType, sensParams, null);
        }

        /// <summary>
        /// получить данные для отчета
        /// </summary>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="reportDataType">
        /// список типов
        /// repstops, stops - получить значение срабатывания таймера остановки
        /// probeg, repprobeg - пробег
        /// track - получить трек
        /// </param>
        /// <param name="sensParams">параметры для сенсора</param>
        /// <param name="sensor">сенсор</param>
        /// <returns></returns>
        public object getReportData(DateTime start, DateTime stop, string reportDataType, string sensParams, Sensors.Fsensor sensor)
        {
            // With no sensor given, one is chosen by data type, and the stops types also receive
            // the FMA client. Unknown types, or a missing sensor, return null. The returned object
            // is the sensor's own data, and callers cast it to the expected type.
            object ob = null;
            Sensors.Fsensor fsensors = sensor;
            try
            {
                if (fsensors == null)
                {
                    switch (reportDataType)
                    {
                        case "repstops":
                        case "stops":
                            fsensors = getSensor4Report("gps");
                            if (fsensors == null) return ob;
                            fsensors.FMA = FMA;
                            break;
                        case "probeg":
                        case "repprobeg":
                            fsensors = getSensor4Report("probeg");
                            break;
                        case "motohours":
                            fsensors = getSensor4Report("motohours");
                            break;
                        case "track":
                        case "prevgpsinfo":
                        case "firstgpsinfo":
                        case "lastgpsinfoperiod":
                            fsensors = getSensor4Report("gps");
                            break;
                        case "fuel":
                            fsensors = getSensor4Report("fuel");
                            break;
                    }
                }
                if (fsensors == null) return ob;
                ob = fsensors.GetSensorData(start, stop, sensParams);
            }
            catch (Exception x)
            {
                LocalWorker.AddError(String.Format("getReportData: {0}", reportDataType), x);
            }
            return ob;
        }

        /// <summary>
        /// List version of the gap builder. It returns the gap before the first period if there is
        /// one, a gap between each pair of neighbours, and the gap after the last. An empty list
        /// gives the whole window. The periods must be sorted.
        /// </summary>
        public static List<ReportsManager.Periods> getInvertedPeriods(DateTime start_period, DateTime stop_period, List<ReportsManager.Periods> periods)
        {
            List<ReportsManager.Periods> itogo = new List<ReportsManager.Periods>();
            if (periods.Count == 0)
            {
                itogo.Add(new ReportsManager.Periods { begin = start_period, end = stop_period });
                return itogo;
            }
            for (int i = 0; i < periods.Count; i++)
            {
                ReportsManager.Periods pcur = periods[i];
                if (i == 0)
                {
                    if (pcur.begin > start_period) itogo.Add(new ReportsManager.Periods { begin = start_period, end = pcur.begin });
                }
                else
                {
                    itogo.Add(new ReportsManager.Periods { begin = periods[i - 1].end, end = pcur.begin });
                }
                if (i == periods.Count - 1)
                {
                    if (pcur.end < stop_period) itogo.Add(new ReportsManager.Periods { begin = pcur.end, end = stop_period });
                }
            }
            return itogo;
        }

        /// <summary>
        /// получить период1, находящийся в периоде2
        /// </summary>
        /// <param name="periodsMain"></param>
        /// <param name="periodsInternal"></param>
        /// <returns></returns>
        public static List<ReportsManager.Periods> getIntersectsPeriods(List<ReportsManager.Periods> periodsMain, List<ReportsManager.Periods> periodsInternal)
        {
            // For each main period, collects its overlap with each internal period. An internal
            // period inside the main is added as the same object. A main inside an internal is
            // added itself and ends the scan for that main. A partial overlap at either end
            // becomes a new clipped period without a name. Example: main 10–12 with internal 9–11
            // gives 10–11.
            List<ReportsManager.Periods> itogo = new List<ReportsManager.Periods>();
            try
            {
                foreach (ReportsManager.Periods mainPeriod in periodsMain)
                {
                    foreach (ReportsManager.Periods internalPeriod in periodsInternal)
                    {
                        if (internalPeriod.begin >= mainPeriod.begin && internalPeriod.end <= mainPeriod.end) //полный вход
                        {
                            itogo.Add(internalPeriod);
                            continue;
                        }
                        if (mainPeriod.begin >= internalPeriod.begin && mainPeriod.end <= internalPeriod.end) //полный захват основного периода
                        {
                            itogo.Add(mainPeriod);
                            break;
                        }
                        if (internalPeriod.begin < mainPeriod.begin && internalPeriod.end > mainPeriod.begin) //входит и захватывает с начала
                        {
                            itogo.Add(new ReportsManager.Periods { begin = mainPeriod.begin, end = internalPeriod.end });
                            continue;
                        }
                        if (internalPeriod.begin < mainPeriod.end && internalPeriod.end > mainPeriod.end) //входит и захватывает с конца
                        {
                            itogo.Add(new ReportsManager.Periods { begin = internalPeriod.begin, end = mainPeriod.end });
                            continue;
                        }
                    }
                }
            }
            catch { }

            return itogo;
        }

        /// <summary>
        /// Рассчет Превышения скорости  
        /// </summary>
        /// <param name="maxAllowedSpeed">Максимально допустимая скорость </param>
        public static List<SpeedAlarms> GetSpeedAlarms(FMWork worker, ApiTrack track, double maxAllowedSpeed)
        {
            // Finds runs of track points faster than maxAllowedSpeed. A run starts at its first
            // fast point and ends at the time of the next point at or below the limit, or at the
            // last point. Its distance is the sum of the fast points' dst. Example: speeds 50, 95,
            // 110, 80 with a limit of 90 give one run from the second point to the fourth, with a
            // maximum of 110.
            List<SpeedAlarms> res = new List<SpeedAlarms>();
            if (track == null || track.coords.Count == 0) return res;
            try
            {
                DateTime start = DateTime.MinValue;
                double maxSpeed = 0;
                double _dist = 0;
                foreach (TrackPoint tp in track.coords)
                {
                    if (tp.speed > maxAllowedSpeed)
                    {
                        if (start == DateTime.MinValue)
                        {
                            start = tp.dt;
                        }
                        maxSpeed = Math.Max(maxSpeed, tp.speed);
                        _dist = _dist + tp.dst;
                    }
                    else
                    {
                        if (start != DateTime.MinValue)
                        {
                            res.Add(new SpeedAlarms { start = start, stop = tp.dt, max_speed = maxSpeed, dist = _dist });
                            maxSpeed = 0;
                            start = DateTime.MinValue;
                            _dist = 0;
                        }
                    }
                }
                if (start != DateTime.MinValue)
                    res.Add(new SpeedAlarms { start = start, stop = track.coords[track.coords.Count - 1].dt, max_speed = maxSpeed, dist = _dist });
            }
            catch (Exception x)
            {
                worker.AddError(String.Format("GetSpeedAlarms in ReportManager"), x);
            }
            return res;
        }

        /// <summary>
        /// подготовка списка заправок и сливов. распределение по периодам
        /// </summary>
        /// <param name="rd"></param>
        /// <param name="periods"></param>
        /// <param name="fuel_vals_all"></param>
        /// <returns></returns>
        public List<RefulDrain> splitRefulDrainsByPeriods(List<RefulDrain> rd, List<Periods> periods, ApiParamValues fuel_vals_all)
        {
            // Same cutting as splitRefulDrainsByDays, but the cut is the first sample at or after
            // the end of the earlier of two neighbouring report periods that the event spans.
            // Events that need no split are passed through.
            List<RefulDrain> res = new List<RefulDrain>();
            if (rd == null) return rd;
            if (fuel_vals_all == null) return rd;
            try
            {
                for (int k = 0; k < rd.Count; k++)
                {
                    DateTime splitDate = GetDateSplitPeriod(rd[k], periods);
                    if (splitDate != DateTime.MinValue)
                    {
                        double p2_level = 0, p1_level = 0;
                        DateTime dtcut1 = DateTime.MinValue, dtcut2 = DateTime.MinValue;
                        for (int i = 0; i < fuel_vals_all.vals.Count; i++)
                        {
                            DateTime t1 = fuel_vals_all.vals[i].time;
                            if (t1 < splitDate) continue;
                            if (i > 0)
                            {
                                p2_level = fuel_vals_all.vals[i - 1].val;
                                dtcut1 = fuel_vals_all.vals[i - 1].time;
                                p1_level = fuel_vals_all.vals[i].val;
                                dtcut2 = fuel_vals_all.vals[i].time;

                                rd[k].all_val = rd[k].value;

                                RefulDrain rd_2 = rd[k].clone();
                                rd_2.dt = dtcut2;
                                rd_2.start_dt = dtcut2;
                                rd_2.start_level = p2_level;
                                if (rd_2.drain) rd_2.value = rd_2.start_level - rd_2.stop_level;
                                else rd_2.value = rd_2.stop_level - rd_2.start_level;

                                rd[k].stop_level = p2_level;
                                rd[k].stop_dt = dtcut1;
                                rd[k].dt = rd[k].start_dt;

                                if (rd[k].drain) rd[k].value = rd[k].start_level - rd[k].stop_level;
                                else rd[k].value = rd[k].stop_level - rd[k].start_level;

                                res.Add(rd[k]);
                                res.Add(rd_2);
                                break;
                            }
                        }
                    }
                    else res.Add(rd[k]);
                }
            }
            catch { res = rd; }
            return res;
        }

        /// <summary>
        /// Walks neighbouring period pairs and returns the end of the earlier period when the event
        /// starts in it and stops in the later one. The last matching pair wins. With fewer than
        /// two periods, or no match, it returns MinValue, which means no split.
        /// </summary>
        private DateTime GetDateSplitPeriod(ReportsManager.RefulDrain operation, List<Periods> periods)
        {
            DateTime res = DateTime.MinValue;
            if (periods.Count <= 1) return res;
            for (int i = 1; i < periods.Count; i++)
            {
                if (operation.stop_dt < periods[i - 1].begin) continue;
                if (operation.start_dt > periods[i].end) continue;

                bool f = (operation.start_dt >= periods[i - 1].begin && operation.start_dt <= periods[i - 1].end);
                if (!f) continue;

                bool t = (operation.stop_dt >= periods[i].begin && operation.stop_dt <=
                     periods[i].end);
                if (t)
                {
                    res = periods[i - 1].end;
                }
            }
            return res;
        }

        /// <summary>
        /// получить список периодов всех идентификаций rfid
        /// </summary>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <returns></returns>
        public List<RFIDPeriods> GetIdentificationsList(DateTime start, DateTime stop)
        {
            // Combines the identification periods of every allowed rfid sensor and sorts them by
            // start. A sensor that returns null or nothing is skipped.
            List<Sensors.Fsensor> fsl = getSensorList4Report("rfid");
            List<RFIDPeriods> res = new List<RFIDPeriods>();
            if (fsl.Count == 0) return res;
            foreach (Sensors.Fsensor fsens in fsl)
            {
                List<RFIDPeriods> lrp = (List<RFIDPeriods>)getReportData(start, stop, "periods", "periods", fsens);
                if (lrp == null) continue;
                if (lrp.Count == 0) continue;
                foreach (RFIDPeriods one in lrp) res.Add(one);
            }
            return res.OrderBy(x => x.start).ToList();
        }

        public List<NORTALIN.Web.StopPoint> filterStopsByPeriod(NORTALIN.Web.ApiStops allStops, DateTime from, DateTime to)
        {
            // Keeps every stop that touches [from, to], bounds included, without clipping it. It
            // uses continue rather than break, so the input need not be sorted.
            List<NORTALIN.Web.StopPoint> stops = new List<NORTALIN.Web.StopPoint>();
            foreach (NORTALIN.Web.StopPoint s in allStops.stops)
            {
                if (s.endTime < from)
                    continue;
                if (s.dt > to)
                    continue;
                stops.Add(s);
            }

            return stops;
        }
    }
}
