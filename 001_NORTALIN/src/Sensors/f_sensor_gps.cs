/*
 * Turns GPS inputs (latitude, longitude, speed, satellite count, optional heading and ignition)
 * into a per-packet distance, start/stop/gap rows and query results for one tracked object.
 * SetSensorInputs binds the inputs and reads the settings, and BeginSensorWork restores the last
 * known point and movement state. CalcNewData handles each live packet through checkValid,
 * CalcOutSensorValue and the Trigger_Start/Trigger_Stop pair, queuing stop-table rows in
 * sensor_table_vals. ReCalcData replays stored packets over a range with the same helpers, and
 * GetSensorData runs it before building tracks, stop lists and mileage reports. All of these share
 * the valid_Last* reference point, LastTime, LastStartDT/FirstStopDT and ambiguityInDB, so packets
 * must arrive in time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using NORTALIN.Web;
using NORTALIN.Base;

namespace NORTALIN.Sensors
{
    public class f_sensor_gps : Fsensor
    {
        /// <summary>
        /// Optional ignition input. When none is bound, SetSensorInputs and CalcNewData fix both
        /// ignition states to on, so ignition never blocks distance and never forces an ignition
        /// stop.
        /// </summary>
        private Fsensor InIgn = null;
        /// <summary>
        /// Speed in km/h at or below which a point counts as standing. Trigger_Start, Trigger_Stop,
        /// the drift radius and the restored movement state all compare against it.
        /// </summary>
        private double const_minspeed = 2;
        /// <summary>
        /// Speed in km/h above which a packet is rejected by checkValid. CalcOutSensorValue also
        /// rejects a hop whose implied speed (metres per second × 3.6) exceeds it.
        /// </summary>
        private double const_maxspeed = 300;
        /// <summary>
        /// Radius in metres. When both the previous and the new speed are at or below
        /// const_minspeed, a computed hop shorter than this counts as zero, so position drift while
        /// parked adds no distance.
        /// </summary>
        private double const_radius = 30;
        /// <summary>
        /// Packets with fewer satellites than this fail checkValid. Most queries below filter rows
        /// by the same threshold.
        /// </summary>
        private double const_minsat = 4;
        /// <summary>
        /// Limit in kilometres for a single hop. A longer hop is replaced by 1 metre in
        /// CalcOutSensorValue, and a value of zero or less turns the check off.
        /// </summary>
        private double const_maxdist = 10;
        /// <summary>
        /// Multiplier applied to stored metres in every mileage figure that GetSensorData returns.
        /// SetSensorInputs turns a zero value into 1.
        /// </summary>
        private double const_probegQualifier = 1;
        /// <summary>
        /// Minutes. Shorter stops are left out of stop lists, and CalcNewData keeps reporting
        /// movement "1" until this much time has passed since the last movement.
        /// </summary>
        private double const_min_stop_time = 5;
        /// <summary>
        /// Minutes without packets after which a gap row (movement "2") is written and a silent
        /// object is treated as stopped.
        /// </summary>
        private int const_IdleTime = 5;
        /// <summary>
        /// Last accepted point. Latitude and longitude both zero mean there is no reference point,
        /// and CalcOutSensorValue then returns 0 instead of a distance. Both are cleared whenever
        /// ignition is off.
        /// </summary>
        private double valid_LastLat = 0;
        private double valid_LastLon = 0;
        private double valid_LastSpeed = 0;

        /// <summary>
        /// Time of the last accepted point. Distance intervals and the ignition-on gap test in
        /// checkValid measure from here, not from LastTime, which advances on every packet whether
        /// valid or not.
        /// </summary>
        private DateTime valid_LastTime = DateTime.MinValue;
        /// <summary>
        /// Ignition state of the previous and of the current packet. An on-to-off change makes
        /// Trigger_Stop write a "3" row. An off-to-on change makes the first distance in
        /// CalcOutSensorValue zero.
        /// </summary>
        private bool valid_LastIgnState = false;
        private bool valid_NewIgnState = false;
        /// <summary>
        /// Template "lat;lon;speed;dir;{0};move;movement;idle minutes" published through Add2foi.
        /// The {0} slot is filled with the satellite count at each use, so the last position can be
        /// re-sent with 0 satellites when a later packet is invalid.
        /// </summary>
        private string Last_gps_foi = "";
        /// <summary>
        /// Set by checkValid when the current packet follows a gap longer than const_IdleTime.
        /// While set, both triggers write their rows even without a speed change, no further gap
        /// rows are queued, and CalcNewData reports movement "2".
        /// </summary>
        private bool ambiguityInDB = false;
        /// <summary>
        /// Times of the latest start and stop. LastStartDT later than FirstStopDT means a trip is
        /// in progress. SensInit resets LastStartDT to MinValue, not to the MaxValue given here, so
        /// after SensInit no trip is in progress until a start is seen.
        /// </summary>
        private DateTime LastStartDT = DateTime.MaxValue;
        private DateTime FirstStopDT = DateTime.MaxValue;
        private DateTime LastMovementDT = DateTime.MaxValue; //для вычисления по последней скорости другого пакета
        /// <summary>
        /// Movement code last published. FillFOImovementDT and the gap branches send it as the
        /// previous state next to each new code and then overwrite it. It starts at "3".
        /// </summary>
        private string FOImovement = "3";
        /// <summary>
        /// Time of the state that FillFOImovementDT last chose. For codes without their own time it
        /// keeps its previous value.
        /// </summary>
        private DateTime FOImovementDT = DateTime.MinValue;
        /// <summary>
        /// When true, distance is speed × elapsed time instead of the coordinate distance. It is
        /// read from the ProbegByAvgSpeed property and applies to live packets and to replays
        /// alike.
        /// </summary>
        private bool ProbegByAvgSpeed = false;
        /// <summary>
        /// Hour offset copied from the request in "repprobeg" and reused by the "stops" case to cut
        /// day windows. It keeps the value of the most recent "repprobeg" call.
        /// </summary>
        double grebanuyAN_dtz = 0;
        /// <summary>
        /// Bound inputs. Lat, lon, speed and sat are required by SetSensorInputs, and angle is
        /// optional. Their sensor_sys_name values are the column names read from the f_d_ object
        /// table.
        /// </summary>
        private Fsensor InSensLat;
        private Fsensor InSensLon;
        private Fsensor InSensSpeed;
        private Fsensor InSensAngle;
        private Fsensor InSensSat;
        /// <summary>
        /// Resets every setting and state field so the instance can be rebound. LastStartDT goes to
        /// MinValue and FirstStopDT to MaxValue, so the first comparison of the two finds no trip
        /// in progress.
        /// </summary>
        public override void SensInit()
        {
            InSensLat = null;
            InSensLon = null;
            InSensSpeed = null;
            InSensAngle = null;
            InSensSat = null;
            InIgn = null;

            const_minspeed = 2;
            const_maxspeed = 300;
            const_radius = 30;
            const_minsat = 4;
            const_maxdist = 10;
            const_probegQualifier = 1;
            const_min_stop_time = 5;
            const_IdleTime = 5;
            valid_LastLat = 0;
            valid_LastLon = 0;
            valid_LastSpeed = 0;
            valid_LastTime = DateTime.MinValue;
            valid_LastIgnState = false;
            valid_NewIgnState = false;
            ambiguityInDB = false;
            LastStartDT = DateTime.MinValue;
            FirstStopDT = DateTime.MaxValue;
            FOImovement = "3";
            FOImovementDT = DateTime.MinValue;
            ProbegByAvgSpeed = false;
            mustCalcNewData = true;
        }

        /// <summary>
        /// Binds inputs by their simple system name and then reads settings. An input whose name
        /// repeats replaces the earlier one, and unknown names are ignored.
        /// </summary>
        public override void SetSensorInputs()
        {
            if (InSensors == null || InSensors.Count == 0)
            {
                worker.Add("f_sensor_gps Missing InSensorS", "sensor_id=" + sensor_id);
            }
            else
            {
                foreach (SensorInDescr ssd in InSensors)
                {
                    if (ssd.SensorIn == null) continue;
                    if (ssd.SensorIn.sensor_sys_name_simple == "lat") InSensLat = ssd.SensorIn;
                    if (ssd.SensorIn.sensor_sys_name_simple == "lon") InSensLon = ssd.SensorIn;
                    if (ssd.SensorIn.sensor_sys_name_simple == "speed") InSensSpeed = ssd.SensorIn;
                    if (ssd.SensorIn.sensor_sys_name_simple == "angle") InSensAngle = ssd.SensorIn;
                    if (ssd.SensorIn.sensor_sys_name_simple == "sat") InSensSat = ssd.SensorIn;
                    if (ssd.SensorIn.sensor_sys_name_simple == "ign") InIgn = ssd.SensorIn;
                }

                // When a required input is missing, the method logs and returns before reading any
                // property, so the defaults stay. CalcNewData then refuses every packet, because
                // it checks the same four inputs.
                if (InSensLat == null || InSensLon == null || InSensSpeed == null || InSensSat == null)
                {
                    worker.Add("f_sensor_gps Missing InSensor", "sensor_id=" + sensor_id);
                    return;
                }

                // Each property read has its own try. A missing key keeps the current value, while
                // a value that fails to parse resets the default. A failed TryParse sets
                // ProbegByAvgSpeed to false.
                try { if (!WebStatic.StrToDbl(SensorProperties["min_speed"], out const_minspeed)) const_minspeed = 2; } catch { }
                try { if (!WebStatic.StrToDbl(SensorProperties["max_speed"], out const_maxspeed)) const_maxspeed = 300; } catch { }
                try { if (!WebStatic.StrToDbl(SensorProperties["min_sat"], out const_minsat)) const_minsat = 4; } catch { }
                try { if (!WebStatic.StrToDbl(SensorProperties["max_dist"], out const_maxdist)) const_maxdist = 10; } catch { }
                try { if (!WebStatic.StrToDbl(SensorProperties["const_radius"], out const_radius)) const_radius = 30; } catch { }
                try { bool.TryParse(SensorProperties["ProbegByAvgSpeed"], out ProbegByAvgSpeed); } catch { }

                SensorUnits = "";

                // Object-level settings override idle time, mileage multiplier and minimum stop
                // time. probeg_qualifier is converted without a parse check, and the zero test
                // that follows turns a zero result into 1.
                if (ObjectProperties != null)
                {
                    try { if (!Int32.TryParse(ObjectProperties["time_idle"], out const_IdleTime)) const_IdleTime = 5; } catch { }
                    try { const_probegQualifier = WebStatic.StrToDbl(ObjectProperties["probeg_qualifier"]); } catch { }
                    try { if (!WebStatic.StrToDbl(ObjectProperties["min_stop_time"], out const_min_stop_time)) const_min_stop_time = 5; } catch { }
                }
                if (const_probegQualifier == 0) const_probegQualifier = 1;

                // Without an ignition input both states are fixed to on, so Trigger_Stop never
                // writes "3" rows and CalcOutSensorValue never returns -1 because of ignition.
                if (InIgn == null)
                {
                    valid_NewIgnState = true;
                    valid_LastIgnState = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds live state when work starts: the point from the lastgpsinfo query, the
        /// satellite and movement values to publish, the ignition state, and the latest start and
        /// stop rows of the past day. Errors are logged and leave whatever fields were already set.
        /// </summary>
        public override void BeginSensorWork(bool fillFOI)
        {
            try
            {
                string new_movement = "0";
                // A null result is replaced by an empty GPSinfo, so the seeding below works with
                // zero coordinates and a MinValue time.
                GPSinfo gps_info = (GPSinfo)GetSensorData(DateTime.Now, DateTime.Now, "lastgpsinfo");
                if (gps_info == null) gps_info = new GPSinfo();
                // Satellite counts under const_minsat are published as 0, marking the point as
                // having no fix.
                if (gps_info.sat < const_minsat) gps_info.sat = 0;
                valid_LastTime = gps_info.time;

                // Looks for a row after that point whose satellites are under the minimum or whose
                // output is negative. If one exists, the published time moves to it and satellites
                // become 0, so the state shows that a later packet was not usable.
                string fDtime = worker.SelectField("f_d_" + this.object_id, "p_time",
                    String.Format("p_time>{0} AND ({1}<{2} OR {3}<0)", worker.GetDateTime(gps_info.time), this.InSensSat.sensor_sys_name, const_minsat, this.OutSensorName),
                    "p_time", false, "");
                if (!String.IsNullOrEmpty(fDtime))
                {
                    gps_info.time = Convert.ToDateTime(fDtime);
                    gps_info.sat = 0;
                }

                // new_movement is still "0" here, so the initial template carries "0" in both
                // movement fields. The computed movement is published separately through
                // FillFOImovementDT at the end.
                Last_gps_foi = String.Format("{0};{1};{2};{3};{4};{5};{6};{7}",
                    gps_info.lat, gps_info.lon, gps_info.speed,
                    gps_info.direction, "{0}", new_movement, new_movement, this.const_IdleTime);
                sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, gps_info.time, gps_info.sat,
                    String.Format(Last_gps_foi, gps_info.sat));

                // Seeds the reference point, LastTime and the input sensors, so the first live
                // packet is measured against this point. LastTime may be the later unusable row
                // found above.
                valid_LastSpeed = gps_info.speed;
                valid_LastLat = gps_info.lat;
                valid_LastLon = gps_info.lon;
                LastTime = gps_info.time;
                NewData(gps_info.sat);
                InSensLat.NewData(gps_info.lat);
                InSensLon.NewData(gps_info.lon);
                InSensSat.NewData(gps_info.sat);
                // Only a true last ignition state switches valid_NewIgnState on. A false or
                // missing state keeps the current value, and a failed query assumes ignition is
                // on.
                if (InIgn != null)
                {
                    try
                    {
                        KeyValuePair<DateTime, bool>? ign_state = (KeyValuePair<DateTime, bool>?)InIgn.GetSensorData(DateTime.Now, DateTime.Now, "laststate");
                        if (ign_state != null) if (((KeyValuePair<DateTime, bool>)ign_state).Value) valid_NewIgnState = true;
                    }
                    catch
                    {
                        valid_NewIgnState = true;
                    }
                }

                // A start row (movement 1) of this sensor within the past day sets LastStartDT,
                // and the next query sets FirstStopDT from a movement 0 row. Ignition stops coded
                // "3" are not considered here.
                fDtime = worker.SelectField(this.sensor_table_name, "p_time",
                     "movement=1 AND sensor_id=" + this.sensor_id + " AND p_time>" + worker.GetDateTime(DateTime.UtcNow.AddDays(-1)),
                     "p_time", false, "");
                if (!String.IsNullOrEmpty(fDtime)) LastStartDT = Convert.ToDateTime(fDtime);

                fDtime = worker.SelectField(this.sensor_table_name, "p_time",
                     "movement=0 AND sensor_id=" + this.sensor_id + " AND p_time>" + worker.GetDateTime(DateTime.UtcNow.AddDays(-1)),
                     "p_time", false, "");
                if (!String.IsNullOrEmpty(fDtime)) FirstStopDT = Convert.ToDateTime(fDtime);

                // A start later than the stop means the object is moving. Otherwise it still
                // counts as moving while the stop is younger than const_min_stop_time. With 5
                // minutes, a stop at 10:00:00 and LastTime at 10:03:00 give 180 s, which is under
                // 300 s, so the result is "1".
                if (this.LastStartDT > this.FirstStopDT) new_movement = "1";
                else
                {
                    if ((this.LastTime - this.FirstStopDT).TotalSeconds < this.const_min_stop_time * 60) new_movement = "1";
                }

                // LastMovementDT starts at the last start time and moves to LastTime when the
                // restored speed is above the minimum. CalcNewData measures the stop delay from
                // it.
                LastMovementDT = LastStartDT;
                if (this.valid_LastSpeed > this.const_minspeed) LastMovementDT = LastTime;

                {
                    // A last packet older than const_IdleTime, measured against current UTC,
                    // overrides the result with "2". With 5 minutes, 301 s of silence is enough.
                    if ((DateTime.UtcNow - LastTime).TotalSeconds > this.const_IdleTime * 60) new_movement = "2";
                }

                // Publishes the chosen code together with the time that FillFOImovementDT looks up
                // for it.
                FillFOImovementDT(LastTime, new_movement);
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_gps BeginSensorWork FOI, sensor_id=" + sensor_id, ex);
            }
        }

        /// <summary>
        /// The value this sensor reports lives in the satellite input's column. The result is empty
        /// while that input is unbound.
        /// </summary>
        public override string getDBcolName()
        {
            if (InSensSat == null) return "";
            return InSensSat.sensor_sys_name;
        }
        /// <summary>
        /// Index specs as "p_time,column;" pairs, one for the output column and one for the
        /// satellite column. Each is added only when that name is known, so the result may be
        /// empty.
        /// </summary>
        public override string getDBindexes()
        {
            string r = "";
            if (!String.IsNullOrEmpty(OutSensorName)) r += "p_time," + OutSensorName + ";";
            if (InSensSat != null) r += "p_time," + InSensSat.sensor_sys_name + ";";
            return r;
        }

        /// <summary>
        /// Processes one live packet at newTime. It validates the packet, computes the distance
        /// from the last accepted point, updates start/stop state, queues stop-table rows and
        /// publishes position and movement. Returns true only when the packet passed every check. A
        /// rejected packet still advances LastTime, except when it is out of order, when ignition
        /// data is awaited, or when an error is caught.
        /// </summary>
        [Obsolete("Warning. See!", true)]
        public override bool CalcNewData(DateTime newTime)
        {
            if (InSensLat == null || InSensLon == null || InSensSpeed == null || InSensSat == null)
            {
                return false;
            }
            if (newTime == DateTime.MinValue) worker.AddDebug("CalcNewData newTime minValue!", "oid: " + object_id);
            OutSensorValue = double.NaN;
            // Packets at or before LastTime are dropped without touching any state, so duplicate
            // timestamps and replays of older packets have no effect.
            if (newTime <= LastTime) return false;
            try
            {
                // Emptying the queue here means it holds only rows produced by this packet.
                sensor_table_vals.Clear();

                // A packet without fresh lat or lon gets -1 and advances LastTime, so it is
                // neither measured nor used as the next reference point.
                if (!InSensLat.newData || !InSensLon.newData)
                {
                    OutSensorValue = -1;
                    LastTime = newTime;
                    return false;
                }
                else
                {
                    // When the last accepted speed was positive, a packet without fresh speed is
                    // also rejected, so a stale speed cannot trigger a stop or a start.
                    if (valid_LastSpeed > 0 && !InSensSpeed.newData)
                    {
                        OutSensorValue = -1;
                        LastTime = newTime;
                        return false;
                    }
                }

                // The ignition state shifts before the new one is read, so the triggers and
                // CalcOutSensorValue can see an on/off transition.
                valid_LastIgnState = valid_NewIgnState;
                bool IgnState = true;
                if (InIgn != null)
                {
                    // When an ignition input exists but sent nothing in this packet, the whole
                    // packet is left unprocessed and LastTime does not advance. Any value other
                    // than 0 counts as on.
                    if (InIgn.newData)
                    {
                        if (InIgn.getValue() == 0) IgnState = false;
                        valid_NewIgnState = IgnState;
                    }
                    else return false;
                }
                else
                {
                    valid_LastIgnState = true;
                    valid_NewIgnState = true;
                }
                // With ignition off, the last known position is republished with speed 0 and both
                // movement fields "0", or only the satellite count when there is no position. The
                // reference point is then cleared, so the first distance after ignition returns is
                // 0.
                if (!valid_NewIgnState)
                {
                    if (valid_LastLon != 0 && valid_LastLat != 0)
                    {
                        Last_gps_foi = String.Format("{0};{1};{2};{3};{4};{5};{6};{7}",
                            Math.Round(valid_LastLat, 5).ToString(), Math.Round(valid_LastLon, 5).ToString(), 0,
                            InSensAngle != null ? Math.Round(InSensAngle.getValue()) : 0, "{0}", "0", "0", this.const_IdleTime);
                        sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, InSensSat.getValue(),
                            String.Format(Last_gps_foi, InSensSat.getValue()));
                    }
                    else
                    {
                        sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, InSensSat.getValue());
                    }
                    valid_LastLat = 0;
                    valid_LastLon = 0;
                }

                // checkValid also detects idle gaps, queuing "2" rows and setting ambiguityInDB,
                // even for packets it rejects.
                if (!checkValid(newTime, LastTime, InSensSat.getValue(), InSensSpeed.getValue()))
                {
                    // A low satellite count publishes 0 satellites and, if a template exists, the
                    // last position with 0 satellites, so the old point stays visible but marked
                    // as having no fix.
                    if (InSensSat.getValue() < this.const_minsat)
                    {
                        sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, 0);
                        if (!String.IsNullOrEmpty(Last_gps_foi))
                            sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, 0, String.Format(Last_gps_foi, 0));
                    }
                    // A rejected packet that is already older than const_IdleTime, measured
                    // against current UTC, publishes movement "2" directly and records it as the
                    // current code.
                    if ((DateTime.UtcNow - newTime).TotalSeconds > this.const_IdleTime * 60)
                    {
                        sensorManager.foi2.Add2foi(object_id, 0, 0, newTime, "2;" + worker.GetDateTime(newTime) + ";" + FOImovement);
                        sensorManager.foi2.Add2foi(newTime, "2", FOImovement);
                        FOImovement = "2";
                    }
                    LastTime = newTime;
                    return false;
                }

                double NewLat = InSensLat.getValue();
                double NewLon = InSensLon.getValue();
                double NewSpeed = InSensSpeed.getValue();
                string new_movement = "0";

                string move = "0";
                // The interval runs from the last accepted point, not from the previous packet, so
                // skipped packets do not shorten it. Accepted at 10:00:00, rejected at 10:00:10
                // and this one at 10:00:20 give 20 s.
                double sec = (newTime - valid_LastTime).TotalSeconds;
                OutSensorValue = CalcOutSensorValue(NewLat, NewLon, NewSpeed, sec);
                // A negative distance (ignition off or an implausible jump) skips both triggers,
                // so a bad point can neither start nor end a trip.
                if (OutSensorValue >= 0)
                {
                    // At most one trigger fires, because their speed and ignition conditions are
                    // opposite. For a stop, "0" is reported only after const_min_stop_time has
                    // passed since LastMovementDT. With 5 minutes, last movement at 10:00 and this
                    // packet at 10:04 give 240 s, so "1" stays.
                    if (Trigger_Stop(newTime, NewLat, NewLon, NewSpeed))
                    {
                        if ((newTime - LastMovementDT).TotalSeconds > this.const_min_stop_time * 60) new_movement = "0";
                        else new_movement = "1";
                        move = "0";
                    }
                    if (Trigger_Start(newTime, NewLat, NewLon, NewSpeed))
                    {
                        new_movement = "1";
                        move = "1";
                        // LastStartDT moves only when the last start is older than the last stop,
                        // that is, at the first fast packet of a new trip rather than at every
                        // fast packet.
                        if (this.LastStartDT < this.FirstStopDT) this.LastStartDT = newTime;
                    }
                }

                // With ignition on and a valid distance, the packet becomes the new reference
                // point and its position is published with the move and movement codes.
                // valid_LastSpeed is updated only after the triggers, so they compare against the
                // previous speed.
                if (valid_NewIgnState)
                {
                    if (OutSensorValue >= 0)
                    {
                        valid_LastSpeed = NewSpeed;
                        valid_LastTime = newTime;
                        Last_gps_foi = String.Format("{0};{1};{2};{3};{4};{5};{6};{7}",
                            Math.Round(NewLat, 5).ToString(), Math.Round(NewLon, 5).ToString(),
                            Math.Round(valid_LastSpeed).ToString(), InSensAngle != null ? Math.Round(InSensAngle.getValue()) : 0, "{0}", move, new_movement, this.const_IdleTime);
                        sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, InSensSat.getValue(),
                            String.Format(Last_gps_foi, InSensSat.getValue()));
                        NewData(InSensSat.getValue());
                        TekValue = InSensSat.getValue();
                        valid_LastLat = NewLat;
                        valid_LastLon = NewLon;
                    }
                }
                else
                {
                    // With ignition off, speed is forced to 0 and movement to "0". The old
                    // reference position, if any remains, is republished with the current
                    // satellite count.
                    valid_LastSpeed = 0;
                    new_movement = "0";
                    if (valid_LastLon != 0 && valid_LastLat != 0)
                    {
                        Last_gps_foi = String.Format("{0};{1};{2};{3};{4};{5};{6};{7}",
                            Math.Round(valid_LastLat, 5).ToString(), Math.Round(valid_LastLon, 5).ToString(), 0,
                            InSensAngle != null ? Math.Round(InSensAngle.getValue()) : 0, "{0}", move, new_movement, this.const_IdleTime);
                        sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, newTime, InSensSat.getValue(),
                            String.Format(Last_gps_foi, InSensSat.getValue()));
                    }
                }
                // A packet after a gap always reports "2". Movement is published only when the
                // code changes, so steady driving sends no repeated movement messages.
                if (this.ambiguityInDB) new_movement = "2";
                if (new_movement != FOImovement)
                {
                    FillFOImovementDT(newTime, new_movement);
                }
                return true;
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_gps CalcNewData, sensor_id=" + sensor_id, ex);
                return false;
            }
        }
        /// <summary>
        /// Returns true for any packet faster than const_minspeed with ignition on, and refreshes
        /// LastMovementDT each time. A start row with a "lat;lon" address is queued only when the
        /// previous accepted speed was slow, or after a gap, so each trip gets one start row.
        /// </summary>
        private bool Trigger_Start(DateTime newTime, double NewLat, double NewLon, double NewSpeed)
        {
            if (NewSpeed > this.const_minspeed && valid_NewIgnState)
            {
                if (valid_LastSpeed <= this.const_minspeed || this.ambiguityInDB)
                {
                    sensor_table_vals.Add(new FMWinsert()
                    {
                        table_name = this.sensor_table_name,
                        col_names = new List<string>() { "p_time", "sensor_id", "movement", "address" },
                        col_vals = new List<string>() { worker.GetDateTime(newTime), this.sensor_id.ToString(),
                            "1", Math.Round(NewLat, 5).ToString() + ";" + Math.Round(NewLon, 5).ToString() }
                    });
                }
                LastMovementDT = newTime;
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true for a packet at or under const_minspeed or with ignition off, whether or
        /// not a row is written. The row code is "3" when ignition is off and "0" otherwise.
        /// </summary>
        private bool Trigger_Stop(DateTime newTime, double NewLat, double NewLon, double NewSpeed)
        {
            if ((NewSpeed <= this.const_minspeed || !valid_NewIgnState))
            {
                string move = "0";

                bool sendEmpty = false;
                if (!valid_NewIgnState)
                {
                    move = "3";
                    // valid_LastSpeed is zeroed here, so an ignition-off packet never counts as
                    // slowing down. It writes only on the on-to-off change or after a gap, so a
                    // long ignition-off period produces a single "3" row.
                    valid_LastSpeed = 0;
                }
                if (!valid_NewIgnState && valid_LastIgnState)
                {
                    sendEmpty = true;
                }

                // A stop row is queued when the previous accepted speed was above the minimum
                // (slowing down), after a gap, or when ignition has just turned off.
                if ((this.valid_LastSpeed > this.const_minspeed || this.ambiguityInDB) || sendEmpty)
                {
                    sensor_table_vals.Add(new FMWinsert()
                    {
                        table_name = this.sensor_table_name,
                        col_names = new List<string>() { "p_time", "sensor_id", "movement", "address" },
                        col_vals = new List<string>() { worker.GetDateTime(newTime), this.sensor_id.ToString(),
                            move, Math.Round(NewLat, 5).ToString() + ";" + Math.Round(NewLon, 5).ToString() }
                    });
                    // After a gap, FirstStopDT moves to LastTime only if a trip was in progress,
                    // dating the stop at the last packet before the silence. Otherwise it takes
                    // the new packet's time.
                    if (this.ambiguityInDB)
                    {
                        if (LastStartDT > FirstStopDT) FirstStopDT = LastTime;
                    }
                    else
                    {
                        FirstStopDT = newTime;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns metres travelled since the last accepted point. The result is 0 when there is no
        /// reference point and -1 when ignition is off or the hop is implausible. Otherwise it is
        /// the measured or speed-based distance.
        /// </summary>
        private double CalcOutSensorValue(double NewLat, double NewLon, double NewSpeed, double sec)
        {
            double valueDist = 0;
            if (valid_LastLat == 0 && valid_LastLon == 0) { }
            else
            {
                if (valid_NewIgnState)
                {
                    // Speed-based mode converts km/h to m/s and multiplies by the interval, but
                    // only for intervals up to 600 s. 36 km/h over 30 s gives 10 × 30 = 300 m,
                    // while a 700 s interval gives 0.
                    if (ProbegByAvgSpeed)
                    {
                        double secAbs = Math.Abs(sec);
                        if (secAbs <= 600) valueDist = NewSpeed * 1000.0 / 3600.0 * secAbs;
                    }
                    else
                    {
                        // Coordinate mode uses CountDistanceClass.Distance. When both speeds are
                        // at or below the minimum and the hop is under const_radius, it becomes 0,
                        // so 12 m of jitter with radius 30 adds nothing.
                        valueDist = CountDistanceClass.Distance(valid_LastLat, valid_LastLon, NewLat, NewLon, 0, 0);
                        if (NewSpeed <= const_minspeed && valid_LastSpeed <= const_minspeed)
                        {
                            if (valueDist < const_radius) valueDist = 0;
                        }
                    }
                    // The first packet after ignition comes on adds no distance, whichever mode is
                    // used.
                    if (!valid_LastIgnState) valueDist = 0;
                }
                else valueDist = -1;
            }
            // A zero interval with a positive distance counts as no movement, which also keeps the
            // speed check below from dividing by zero.
            if (sec == 0 && valueDist > 0) valueDist = 0;
            if (valueDist > 0)
            {
                // A hop longer than const_maxdist kilometres is kept as 1 metre. With 10 km, a
                // 15000 m jump becomes 1 m. Because 1 m passes the speed check below, the point
                // still becomes the new reference.
                if (const_maxdist > 0 && valueDist > const_maxdist * 1000)
                {
                    valueDist = 1;
                }
            }

            if (valueDist > 0)
            {
                // Intervals under one second, negative ones included, reject any hop longer than
                // const_maxspeed/3.6 metres, about 83.3 m at 300 km/h. Otherwise the implied speed
                // is checked: 500 m in 5 s is 100 m/s × 3.6 = 360 km/h, above 300, so the result
                // is -1.
                if (sec < 1 && valueDist > const_maxspeed / 3.6f) valueDist = -1;
                else
                {
                    double mspeed = valueDist / sec * 3.6f;
                    if (mspeed > const_maxspeed)
                    {
                        valueDist = -1;
                    }
                }
            }
            return valueDist;
        }
        /// <summary>
        /// Picks the time of the new state: FirstStopDT for "0", LastStartDT for "1", LastTime for
        /// "2". The new and previous codes are published only if that time lies strictly between
        /// MinValue and MaxValue. FOImovement takes the new code either way, and for other codes
        /// the previous FOImovementDT is reused.
        /// </summary>
        private void FillFOImovementDT(DateTime dtf, string _move_info)
        {
            if (_move_info == "0") FOImovementDT = FirstStopDT;
            if (_move_info == "1") FOImovementDT = LastStartDT;
            if (_move_info == "2") FOImovementDT = LastTime;
            if (FOImovementDT > DateTime.MinValue && FOImovementDT < DateTime.MaxValue)
            {
                sensorManager.foi2.Add2foi(object_id, 0, 0, dtf, _move_info + ";" + worker.GetDateTime(FOImovementDT) + ";" + FOImovement);
                sensorManager.foi2.Add2foi(FOImovementDT, _move_info, FOImovement);
            }
            FOImovement = _move_info;
        }
        /// <summary>
        /// Publishes a "2" state at LastTime, tagged obj_disconnected and carrying the previous
        /// code, then makes two more Add2foi calls with LastTime. Nothing happens if no packet was
        /// ever seen.
        /// </summary>
        public override void ObjectDisconnected()
        {
            if (LastTime == DateTime.MinValue) return;
            sensorManager.foi2.Add2foi(object_id, 0, 0, "2;" + worker.GetDateTime(LastTime) + ";" + FOImovement + ";obj_disconnected");
            sensorManager.foi2.Add2foi(LastTime, "2", FOImovement);
            FOImovement = "2";
            sensorManager.foi2.Add2foi(object_id, sensor_id, sensor_type_id, LastTime);
            sensorManager.foi2.Add2foi(object_id, 0, sensor_type_id, LastTime);
        }
        /// <summary>
        /// Returns false when the packet is out of order (output NaN), has fewer than const_minsat
        /// satellites, or exceeds const_maxspeed (output -1). A later failing check overwrites the
        /// output set by an earlier one. The gap tests below run whatever the result.
        /// </summary>
        private bool checkValid(DateTime newTime, DateTime oldTime, double sats, double speeds)
        {
            bool r = true;
            if (newTime < oldTime)
            {
                OutSensorValue = double.NaN;
                r = false;
            }
            if (sats < const_minsat)
            {
                OutSensorValue = -1;
                r = false;
            }
            if (speeds > const_maxspeed)
            {
                OutSensorValue = -1;
                r = false;
            }
            bool c1 = false;
            // First gap test: if the gap since the previous packet exceeds const_IdleTime, a "2"
            // row is queued at LastTime plus the idle time, unless the previous packet already
            // followed a gap. With idle 5, LastTime 10:00 and a packet at 10:07, 420 s > 300 s
            // gives a row at 10:05.
            if (LastTime > DateTime.MinValue && (newTime - LastTime).TotalSeconds > this.const_IdleTime * 60)
            {
                if (!this.ambiguityInDB)
                {
                    sensor_table_vals.Add(new FMWinsert()
                    {
                        table_name = this.sensor_table_name,
                        col_names = new List<string>() { "p_time", "sensor_id", "movement" },
                        col_vals = new List<string>() { worker.GetDateTime(LastTime.AddSeconds(this.const_IdleTime * 60)),
                            this.sensor_id.ToString(), "2" }
                    });
                }
                c1 = true;
            }
            bool c2 = false;
            // The second gap test measures from the last accepted point and applies only with
            // ignition on, which catches long runs of rejected packets. It queues its own row only
            // when the first test did not fire.
            if (valid_LastTime > DateTime.MinValue && (newTime - valid_LastTime).TotalSeconds > this.const_IdleTime * 60 && valid_NewIgnState) c2 = true;
            if (c2)
            {
                if (!this.ambiguityInDB && !c1)
                {
                    sensor_table_vals.Add(new FMWinsert()
                    {
                        table_name = this.sensor_table_name,
                        col_names = new List<string>() { "p_time", "sensor_id", "movement" },
                        col_vals = new List<string>() { worker.GetDateTime(valid_LastTime.AddSeconds(this.const_IdleTime * 60)), 
                            this.sensor_id.ToString(), "2" }
                    });
                }
                c1 = true;
            }
            // ambiguityInDB reflects only the current packet's tests, so it stays true just for
            // packets that themselves follow a gap.
            if (c1) ambiguityInDB = true;
            else ambiguityInDB = false;
            return r;
        }


        /// <summary>
        /// Replays stored packets between From and To once isNeedReCalc approves; a zero call id
        /// means there is nothing to do. It rewrites the output column of rows that need it,
        /// regenerates stop-table rows, then writes every change and releases the lock in finally.
        /// </summary>
        [Obsolete("Warning. See!", true)]
        public override void ReCalcData(DateTime From, DateTime To)
        {
            ulong callId = 0;
            string transName = "";
            try
            {
                DateTime ttd0 = DateTime.Now;
                DateTime ttd1 = DateTime.Now;
                TimeSpan t1 = new TimeSpan();
                TimeSpan t2 = new TimeSpan();
                TimeSpan t3 = new TimeSpan();
                TimeSpan t4 = new TimeSpan();
                // These counters and timers feed only the debug message at the end.
                uint start_count_select = worker.CountSelect;
                uint start_count_insert = worker.CountInsert;
                callId = this.isNeedReCalc(ref From, ref To, InSensSat.sensor_sys_name);
                if (callId == 0) return;
                t4 = DateTime.Now - ttd1;

                List<string> cols = new List<string>();
                cols.Add("id");
                cols.Add("p_time");
                cols.Add(this.InSensLat.sensor_sys_name);
                cols.Add(this.InSensLon.sensor_sys_name);
                cols.Add(this.InSensSpeed.sensor_sys_name);
                cols.Add(this.InSensSat.sensor_sys_name);
                string dbIgnCol = "";
                if (InIgn != null)
                {
                    dbIgnCol = InIgn.getDBcolName();
                    cols.Add(dbIgnCol);
                }
                cols.Add(this.OutSensorName);
                ttd1 = DateTime.Now;
                // Only rows that have a satellite value are replayed, and they are sorted
                // ascending in memory before the loop.
                DataTable dtFOI = worker.SelectTable("f_d_" + this.object_id, cols,
                    String.Format("p_time>={0} and p_time<={1} and {2} is not null", worker.GetDateTime(From), worker.GetDateTime(To), this.InSensSat.sensor_sys_name),
                    false, "");
                if (dtFOI == null || dtFOI.Rows.Count == 0) return;
                t2 = t2.Add(DateTime.Now - ttd1);
                DataView dv = dtFOI.DefaultView;
                dv.Sort = "p_time asc";
                dtFOI = dv.ToTable();

                List<FMWupdate> to_update = new List<FMWupdate>();
                this.sensor_table_vals.Clear();
                // Live state is reset. LastTime at MinValue disables the first gap test until a
                // row seeds it, ignition starts on, and speed starts at 0.
                LastTime = DateTime.MinValue;
                valid_NewIgnState = true;
                valid_LastSpeed = 0;

                DateTime dtNew = DateTime.MinValue;
                double valSats = 0;
                double valSpeed = 0;
                double valNewLat = 0;
                double valNewLon = 0;
                string oldValueDist = "0";
                string valLat = "0";
                string valLon = "0";
                string IgnState = "1";
                string oldmove = "";
                ambiguityInDB = false;
                bool ambiguityWrited = false;

                ttd1 = DateTime.Now;
                // Gap rows in the range are deleted because checkValid queues them again during
                // the replay. Start and stop rows are not deleted here.
                worker.Delete("f_sensor_stops", String.Format("sensor_id={2} AND p_time>={0} AND p_time<{1} AND movement=2",
                    worker.GetDateTime(From), worker.GetDateTime(To), this.sensor_id), "");
                t3 = t3.Add(DateTime.Now - ttd1);

                // rezex is set only when an ignition input exists and the FM2server property reads
                // "1". It enables forced ignition stops later in the loop.
                bool rezex = false;
                if (InIgn != null)
                {
                    try
                    {
                        string rez = worker.SelectField("f_server_properties", "value", "key=FM2server", "");
                        if (rez == "1")
                        {
                            rezex = true;
                        }
                    }
                    catch { }
                }
                DateTime utcnow = DateTime.UtcNow;
                for (int i = 0; i < dtFOI.Rows.Count; i++)
                {
                    DataRow dr = dtFOI.Rows[i];
                    try
                    {
                        // Before the first row, state is seeded from earlier data. The reference
                        // point, speed, time and previous output come from an earlier row with
                        // enough satellites, and LastTime from an earlier row of any quality. With
                        // no valid earlier row, OutSensorValue becomes 0 and the reference fields
                        // keep their current values.
                        if (i == 0)
                        {
                            ttd1 = DateTime.Now;
                            DataRow drx = worker.SelectRow("f_d_" + this.object_id, cols,
                                "p_time<" + worker.GetDateTime(dr["p_time"]) + " and " + this.InSensSat.sensor_sys_name + ">=" + this.const_minsat, "p_time", false, "");
                            t1 = t1.Add(DateTime.Now - ttd1);
                            if (drx == null)
                            {
                                OutSensorValue = 0;
                            }
                            else
                            {
                                valid_LastLat = WebStatic.StrToDbl(drx[this.InSensLat.sensor_sys_name]);
                                valid_LastLon = WebStatic.StrToDbl(drx[this.InSensLon.sensor_sys_name]);
                                valid_LastSpeed = WebStatic.StrToDbl(drx[this.InSensSpeed.sensor_sys_name]);
                                valid_LastTime = Convert.ToDateTime(drx["p_time"]);
                                oldmove = drx[this.OutSensorName].ToString();
                            }
                            DataRow drx1 = worker.SelectRow("f_d_" + this.object_id, cols, "p_time<" + worker.GetDateTime(dr["p_time"]), "p_time", false, "");
                            if (drx1 == null) { }
                            else
                            {
                                LastTime = Convert.ToDateTime(drx1["p_time"]);
                            }

                            // When the first row has no ignition value, the ignition sensor is
                            // asked for its state over the range. A null answer means off, and a
                            // failed query means on.
                            if (InIgn != null)
                            {
                                if (string.IsNullOrEmpty(dr[dbIgnCol].ToString()))
                                {
                                    ttd1 = DateTime.Now;
                                    try
                                    {
                                        KeyValuePair<DateTime, bool>? ign_state = (KeyValuePair<DateTime, bool>?)InIgn.GetSensorData(From, To, "ignstate");
                                        if (ign_state != null)
                                        {
                                            if (((KeyValuePair<DateTime, bool>)ign_state).Value) valid_NewIgnState = true;
                                            else valid_NewIgnState = false;
                                        }
                                        else valid_NewIgnState = false;
                                    }
                                    catch { valid_NewIgnState = true; }

                                    t1 = t1.Add(DateTime.Now - ttd1);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("f_sensor_gps ReCalcData firstpoint, sensor_id=" + this.sensor_id, ex);
                    }
                    try
                    {
                        oldValueDist = dr[this.OutSensorName].ToString();
                        valLat = dr[this.InSensLat.sensor_sys_name].ToString();
                        valLon = dr[this.InSensLon.sensor_sys_name].ToString();
                        string rid = dr["id"].ToString();
                        if (InIgn != null) IgnState = dr[dbIgnCol].ToString();
                        OutSensorValue = double.NaN;
                        // Rows without coordinates get -1 written and only advance LastTime.
                        if (string.IsNullOrEmpty(valLat) || string.IsNullOrEmpty(valLon))
                        {
                            OutSensorValue = -1;
                            to_update.Add(new FMWupdate()
                            {
                                table_name = "f_d_" + this.object_id,
                                col_name = this.OutSensorName,
                                col_val = this.OutSensorValue.ToString(),
                                where = "id=" + rid
                            });
                            LastTime = Convert.ToDateTime(dr["p_time"]);
                            continue;
                        }
                        else
                        {
                            // A missing speed after a positive speed skips the row without writing
                            // anything, so its stored output stays as it was.
                            if (valid_LastSpeed > 0 && Convert.IsDBNull(dr[this.InSensSpeed.sensor_sys_name]))
                            {
                                OutSensorValue = -1;
                                LastTime = Convert.ToDateTime(dr["p_time"]);
                                continue;
                            }
                        }

                        // An empty ignition value keeps the previous state. Otherwise a simple
                        // value of 0 means off and anything else on.
                        valid_LastIgnState = valid_NewIgnState;
                        if (InIgn != null)
                        {
                            bool ignst = true;
                            if (!string.IsNullOrEmpty(IgnState))
                            {
                                int iii = (int)InIgn.getSimpleValue(WebStatic.StrToDbl(IgnState));
                                if (iii == 0) ignst = false;
                                else ignst = true;
                                valid_NewIgnState = ignst;
                            }
                        }
                        else
                        {
                            valid_LastIgnState = true;
                            valid_NewIgnState = true;
                        }
                        // Ignition off clears the reference point, as in CalcNewData, so distance
                        // restarts from zero.
                        if (!valid_NewIgnState)
                        {
                            valid_LastLat = 0;
                            valid_LastLon = 0;
                        }

                        dtNew = Convert.ToDateTime(dr["p_time"]);
                        valSats = WebStatic.StrToDbl(dr[this.InSensSat.sensor_sys_name]);
                        valSpeed = WebStatic.StrToDbl(dr[this.InSensSpeed.sensor_sys_name]);
                        // Invalid rows store their -1 output. An out-of-order row leaves NaN,
                        // which is not a valid double and is therefore not written.
                        if (!checkValid(dtNew, LastTime, valSats, valSpeed))
                        {
                            LastTime = dtNew;
                            oldmove = oldValueDist;
                            if (!SensorManager.IsValidDoubleValue(OutSensorValue))
                            {
                                continue;
                            }
                            to_update.Add(new FMWupdate()
                            {
                                table_name = "f_d_" + this.object_id,
                                col_name = this.OutSensorName,
                                col_val = this.OutSensorValue.ToString(),
                                where = "id=" + rid
                            });
                            continue;
                        }
                        // The interval is measured from the last accepted point, as in
                        // CalcNewData.
                        double sec = (dtNew - valid_LastTime).TotalSeconds;

                        valNewLat = WebStatic.StrToDbl(valLat);
                        valNewLon = WebStatic.StrToDbl(valLon);
                        OutSensorValue = CalcOutSensorValue(valNewLat, valNewLon, valSpeed, sec);
                        bool ignore_ignign = false;
                        if (InIgn != null)
                        {
                            if (string.IsNullOrEmpty(IgnState)) ignore_ignign = true;
                        }
                        // A row is rewritten when its stored output is empty, when the previous
                        // row was rewritten, when its ignition value is empty, or when the
                        // previous row held -1 and this one does not. Other rows keep their stored
                        // output and run no triggers, but they still move the reference point.
                        if (string.IsNullOrEmpty(oldValueDist) || ambiguityWrited || ignore_ignign ||
                            (oldValueDist != "-1" && oldmove == "-1"))
                        {
                            // ambiguityWrited chains rewrites: after a rewritten row the next one
                            // is rewritten too, and the chain ends after the first following row
                            // that already has a stored value. Rows that skip the block reset it.
                            if (ambiguityWrited && !String.IsNullOrEmpty(oldValueDist))
                                ambiguityWrited = false;
                            else ambiguityWrited = true;

                            if (OutSensorValue >= 0)
                            {
                                if (Trigger_Stop(dtNew, valNewLat, valNewLon, valSpeed))
                                {
                                }
                                if (Trigger_Start(dtNew, valNewLat, valNewLon, valSpeed))
                                {
                                }
                            }
                            // Writes only when the value changed, comparing with a dot as decimal
                            // separator. A row that was -1 and is now valid also loses any
                            // stop-table row at exactly its time, before the rows queued by the
                            // triggers are inserted at the end.
                            if (String.IsNullOrEmpty(oldValueDist) || oldValueDist != OutSensorValue.ToString().Replace(',', '.'))
                            {
                                to_update.Add(new FMWupdate()
                                {
                                    table_name = "f_d_" + this.object_id,
                                    col_name = this.OutSensorName,
                                    col_val = this.OutSensorValue.ToString().Replace(',', '.'),
                                    where = "id=" + rid
                                });
                                if (oldValueDist == "-1")
                                {
                                    ttd1 = DateTime.Now;
                                    worker.Delete(this.sensor_table_name, "sensor_id=" + this.sensor_id + " and p_time=" + worker.GetDateTime(dtNew), "");
                                    t3 = t3.Add(DateTime.Now - ttd1);
                                }
                            }
                            // With rezex and ignition explicitly off, a stop is forced at speed 0
                            // and the gap flag is cleared, so the next row is not treated as
                            // following a gap.
                            if (rezex)
                            {
                                if (!string.IsNullOrEmpty(IgnState) && !valid_NewIgnState)
                                {
                                    Trigger_Stop(dtNew, valNewLat, valNewLon, 0);
                                    valid_LastSpeed = 0;
                                    ambiguityInDB = false;
                                }
                            }
                            // On the last row, a valid row after To has its output set to null. It
                            // then counts as empty and will be rewritten by a later replay that
                            // reaches it.
                            if (i == dtFOI.Rows.Count - 1)
                            {
                                ttd1 = DateTime.Now;
                                string idf = worker.SelectField("f_d_" + this.object_id, "id",
                                    "p_time>" + worker.GetDateTime(To) + " and " + this.InSensSat.sensor_sys_name + ">=" + this.const_minsat,
                                    "p_time", true, "");
                                t1 = t1.Add(DateTime.Now - ttd1);
                                if (!string.IsNullOrEmpty(idf))
                                    to_update.Add(new FMWupdate()
                                    {
                                        table_name = "f_d_" + this.object_id,
                                        col_name = this.OutSensorName,
                                        col_val = "null",
                                        where = "id=" + idf
                                    });
                            }
                        }
                        else ambiguityWrited = false;

                        // Accepted rows with ignition on become the new reference point. LastTime
                        // and oldmove advance for every row that gets this far.
                        if (valid_NewIgnState)
                        {
                            if (OutSensorValue >= 0)
                            {
                                valid_LastSpeed = valSpeed;
                                valid_LastTime = dtNew;
                                valid_LastLat = valNewLat;
                                valid_LastLon = valNewLon;
                            }
                        }
                        LastTime = dtNew;
                        oldmove = oldValueDist;
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("f_sensor_gps ReCalcData, sensor_id=" + this.sensor_id, ex);
                    }
                }
                // Updates are written one at a time, then the queued stop rows are inserted. A
                // single failure ends the rest of the batch and is logged.
                if ((to_update.Count > 0) || (this.sensor_table_vals.Count > 0))
                {
                    try
                    {
                        ttd1 = DateTime.Now;
                        transName = "";
                        DateTime dt_idl = DateTime.UtcNow;
                        foreach (FMWupdate fu in to_update)
                        {
                            worker.UpdateWhere(fu.table_name, fu.col_name, fu.col_val, fu.where, transName);
                            // During long batches, f_recalc.dt_last for this call id is refreshed
                            // every three minutes.
                            if ((DateTime.UtcNow - dt_idl).TotalMinutes > 3)
                            {
                                dt_idl = DateTime.UtcNow;
                                worker.UpdateWhere("f_recalc", "dt_last", worker.GetDateTime(dt_idl), "uid=" + callId, transName);
                            }
                        }
                        foreach (FMWinsert fi in sensor_table_vals)
                        {
                            worker.Insert(fi.table_name, fi.col_names, fi.col_vals, "");
                        }
                        t3 = t3.Add(DateTime.Now - ttd1);
                    }
                    catch (Exception ex)
                    {
                        worker.AddError("f_sensor_gps ReCalcData In TranZ, sensor_id=" + this.sensor_id, ex);
                    }
                    // Timings are logged only when the whole run took more than three seconds.
                    if ((DateTime.Now - ttd0).TotalSeconds > 3)
                        worker.AddDebug("ReCalcData f_sensor_gps time", String.Format("{0} s ({1} N, {2} S, {3} UI) on {4} BB of {5} total pakets",
                            ((DateTime.Now - ttd0).TotalMilliseconds / 1000).ToString("0.00"),
                            (t4.TotalMilliseconds / 1000).ToString("0.00"),
                            (t1.TotalMilliseconds / 1000).ToString("0.00"),
                            (t3.TotalMilliseconds / 1000).ToString("0.00"),
                            to_update.Count, dtFOI.Rows.Count),
                            String.Format("oid={0}, s_id={1}, Selects={2}, Updates={3}",
                            object_id, sensor_id, worker.CountSelect - start_count_select, worker.CountInsert - start_count_insert));
                }
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_gps ReCalcData, sensor_id=" + this.sensor_id, ex);
            }
            finally
            {
                // The lock taken by isNeedReCalc is released on every exit once a call id exists,
                // including errors.
                if (callId != 0) UnLockSensorDB(callId);
            }
        }


        /// <summary>
        /// Answers queries by parameter name. The track, integr_track, stops and repstops cases run
        /// ReCalcData first so stored outputs are current. The thread culture is switched to en-US
        /// for the call and restored in finally. Unknown parameters, break paths and caught errors
        /// fall through to base.GetSensorData.
        /// </summary>
        [Obsolete("Warning. See!", true)]
        public override object GetSensorData(DateTime From, DateTime To, string _param)
        {
            var currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            string transName = "";
            try
            {
                try
                {
                    System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("ru-RU");
                    ci.NumberFormat.NumberDecimalSeparator = ".";
                    params_helper ph = new params_helper(_param, "sats");
                    switch (ph.parameter)
                    {
                        // Track of rows in the range with enough satellites, positive output and a
                        // latitude, carrying row ids.
                        case "trackmm":
                            ReCalcData(From, To);
                            List<string> cols = new List<string>();
                            cols.Add("id");
                            cols.Add(this.InSensLat.sensor_sys_name);
                            cols.Add(this.InSensLon.sensor_sys_name);
                            if (this.InSensAngle != null) cols.Add(this.InSensAngle.sensor_sys_name);
                            cols.Add(this.OutSensorName);
                            DataTable dtm = worker.SelectTable("f_d_" + this.object_id, cols,
                                String.Format("p_time>={0} and p_time<={1} and {2}>={3} and {4}>0 and {5} is not null",
                                worker.GetDateTime(From), worker.GetDateTime(To),
                                this.InSensSat.sensor_sys_name, this.const_minsat, this.OutSensorName,
                                this.InSensLat.sensor_sys_name), "p_time", true, false, "");

                            ApiTrackMM ttm = new ApiTrackMM();
                            ttm.oid = this.object_id;
                            if (dtm.Rows.Count > 0) ttm.coords = new List<TrackPointMM>();
                            foreach (DataRow dtr in dtm.Rows)
                            {
                                TrackPointMM tp = new TrackPointMM();
                                tp.tid = ulong.Parse(dtr["id"].ToString());
                                tp.lat = Math.Round(WebStatic.StrToDbl(dtr[this.InSensLat.sensor_sys_name]), 5);
                                tp.lon = Math.Round(WebStatic.StrToDbl(dtr[this.InSensLon.sensor_sys_name]), 5);
                                if (this.InSensAngle != null) tp.dir = Math.Round(WebStatic.StrToDbl(dtr[this.InSensAngle.sensor_sys_name]));
                                // Distances are scaled by const_probegQualifier and negative
                                // values shown as 0.
                                tp.dst = Math.Round(WebStatic.StrToDbl(dtr[OutSensorName]) * const_probegQualifier);
                                if (tp.dst < 0) tp.dst = 0;
                                tp.st = 5;
                                ttm.coords.Add(tp);
                            }
                            // The first point gets 0 because its stored distance belongs to the
                            // hop before the range.
                            if (ttm.coords != null && ttm.coords.Count > 0) ttm.coords[0].dst = 0;
                            ttm.result = "Ok";
                            return ttm;
                        // Both variants include rows with a negative satellite value, whose value
                        // is later copied into dir as a marker.
                        case "track":
                        case "trackfull":
                            ReCalcData(From, To);
                            List<string> cols2 = new List<string>();
                            cols2.Add("p_time");
                            cols2.Add(this.InSensLat.sensor_sys_name);
                            cols2.Add(this.InSensLon.sensor_sys_name);
                            cols2.Add(this.InSensSat.sensor_sys_name);
                            cols2.Add(this.InSensSpeed.sensor_sys_name);
                            if (this.InSensAngle != null) cols2.Add(this.InSensAngle.sensor_sys_name);
                            cols2.Add(this.OutSensorName);
                            DataTable dt2 = null;
                            // "trackfull" keeps rows with zero distance, while "track" keeps only
                            // rows with positive distance.
                            if (ph.parameter == "trackfull")
                                dt2 = worker.SelectTable("f_d_" + this.object_id, cols2,
                                "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) +
                                " and (" + this.OutSensorName + ">=0 or " + this.InSensSat.sensor_sys_name + "<0)",
                                false, "");
                            else dt2 = worker.SelectTable("f_d_" + this.object_id, cols2,
                                "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) +
                                " and (" + this.OutSensorName + ">0 or " + this.InSensSat.sensor_sys_name + "<0)",
                                false, "");

                            DataView dv = dt2.DefaultView;
                            dv.Sort = "p_time asc";
                            dt2 = dv.ToTable();

                            ApiTrack tt = new ApiTrack();
                            tt.oid = object_id;
                            if (dt2.Rows.Count > 0) tt.coords = new List<TrackPoint>();
                            // A starting point from firstgpsinfo, or from prevgpsinfo before From,
                            // is prepended with distance 0 unless the first row already has the
                            // same time. The coordinate list is created here if the table was
                            // empty.
                            GPSinfo gpsinfo1 = (GPSinfo)this.GetSensorData(From, To, "firstgpsinfo");
                            if (gpsinfo1 == null) gpsinfo1 = (GPSinfo)this.GetSensorData(From, To, "prevgpsinfo");
                            if (gpsinfo1 != null)
                            {
                                if (dt2.Rows.Count == 0 || Convert.ToDateTime(dt2.Rows[0]["p_time"]) != gpsinfo1.time)
                                {
                                    TrackPoint tp0 = new TrackPoint();
                                    tp0.dt = gpsinfo1.time;
                                    tp0.lat = gpsinfo1.lat;
                                    tp0.lon = gpsinfo1.lon;
                                    tp0.dir = gpsinfo1.direction;
                                    tp0.speed = gpsinfo1.speed;
                                    tp0.dst = 0;
                                    tp0.st = 5;
                                    if (tt.coords == null) tt.coords = new List<TrackPoint>();
                                    tt.coords.Add(tp0);
                                }
                            }
                            foreach (DataRow dr in dt2.Rows)
                            {
                                try
                                {
                                    TrackPoint tp = new TrackPoint();
                                    tp.dt = Convert.ToDateTime(dr["p_time"]);
                                    tp.lat = Math.Round(WebStatic.StrToDbl(dr[this.InSensLat.sensor_sys_name]), 5);
                                    tp.lon = Math.Round(WebStatic.StrToDbl(dr[this.InSensLon.sensor_sys_name]), 5);
                                    if (this.InSensAngle != null)
                                    {
                                        tp.dir = Math.Round(WebStatic.StrToDbl(dr[this.InSensAngle.sensor_sys_name]));
                                    }
                                    if (!Convert.IsDBNull(dr[this.InSensSpeed.sensor_sys_name]))
                                    {
                                        tp.speed = Math.Round(WebStatic.StrToDbl(dr[this.InSensSpeed.sensor_sys_name]));
                                    }
                                    tp.dst = Math.Round(WebStatic.StrToDbl(dr[OutSensorName]) * const_probegQualifier);
                                    if (tp.dst < 0) tp.dst = 0;
                                    // When needRandomParam is set, the distance is replaced by a
                                    // random integer from 0 up to twice its value, seeded with the
                                    // current second.
                                    if (WebStatic.needRandomParam)
                                    {
                                        tp.dst = new Random(DateTime.UtcNow.Second).Next(0, (int)tp.dst*2);
                                    }
                                    tp.st = 5;
                                    // int.Parse throws on non-integer satellite text. The per-row
                                    // catch logs it and drops only that point.
                                    int isat = int.Parse(dr[this.InSensSat.sensor_sys_name].ToString());
                                    if (isat < 0)
                                    {
                                        tp.dir = isat;
                                    }
                                    tt.coords.Add(tp);
                                }
                                catch (Exception ex)
                                {
                                    DateTime dtp = DateTime.MinValue;
                                    DateTime.TryParse(dr["p_time"].ToString(), out dtp);
                                    worker.AddError("f_sensor_gps GetSensorData, sensor_id=" + this.sensor_id +
                                        ", track, p_time=" + worker.GetDateTime(dtp), ex);
                                }
                            }
                            tt.result = "Ok";
                            return tt;
                        // Builds stop intervals from start ("1"), stop ("0", "3") and gap ("2")
                        // rows of the stops table. An open stop is carried in curSp from before
                        // From to after To.
                        case "stops":
                            try
                            {
                                ReCalcData(From, To);
                                List<FMWupdate> to_update = new List<FMWupdate>();
                                DataTable dtStops = worker.SelectTable(this.sensor_table_name, new List<string>() { "uid", "p_time", "movement", "address" },
                                    String.Format("sensor_id={2} and p_time>={0} and p_time<={1}", worker.GetDateTime(From), worker.GetDateTime(To), this.sensor_id), false, "");
                                DataView dvStops = dtStops.DefaultView;
                                dvStops.Sort = "p_time asc";
                                dtStops = dvStops.ToTable();
                                ApiStops test = new ApiStops();
                                test.oid = this.object_id;
                                if (dtStops.Rows.Count > 0) test.stops = new List<StopPoint>();
                                DateTime oldDate = DateTime.MinValue;
                                StopPoint curSp = null;
                                // Looks up to two days back for a stops row before From, to learn
                                // whether the range starts inside a stop. A stop-type row opens
                                // curSp at its own time, with coordinates taken from its address
                                // when present.
                                try
                                {
                                    DataRow dra = worker.SelectRow(this.sensor_table_name, new List<string>() { "uid", "p_time", "movement", "address" },
                                        String.Format("sensor_id={2} and p_time>{0} and p_time<{1}", worker.GetDateTime(From.AddDays(-2)), worker.GetDateTime(From), this.sensor_id),
                                        "p_time", false, "");
                                    if (dra != null)
                                    {
                                        string m = dra["movement"].ToString();
                                        if (m == "0" || m == "2" || m == "3")
                                        {
                                            curSp = new StopPoint();
                                            curSp.dt = Convert.ToDateTime(dra["p_time"]);
                                            if (m == "3") curSp.byIgn = true;
                                            if (!String.IsNullOrEmpty(dra["address"].ToString()))
                                            {
                                                string[] mm = dra["address"].ToString().Split(';');
                                                try
                                                {
                                                    curSp.lat = WebStatic.StrToDbl(mm[0]);
                                                    curSp.lon = WebStatic.StrToDbl(mm[1]);
                                                }
                                                catch (Exception ex)
                                                {
                                                    worker.AddError("stops address parse error", ex);
                                                }
                                            }
                                            else
                                            {
                                                // Without an address, a "2" row is first replaced by
                                                // the previous non-gap row, and coordinates come
                                                // from the data row at that row's time, queuing an
                                                // address update. If no such row exists, a valid GPS
                                                // row before From supplies them.
                                                if (m == "2")
                                                {
                                                    dra = worker.SelectRow(this.sensor_table_name, new List<string>() { "uid", "p_time", "movement", "address" },
                                                        String.Format("sensor_id={2} and p_time>{0} and p_time<{1} and movement<>2", worker.GetDateTime(From.AddDays(-2)), worker.GetDateTime(From), this.sensor_id),
                                                        "p_time", false, "");
                                                }
                                                if (dra != null)
                                                {
                                                    DataRow dra2 = worker.SelectRow("f_d_" + this.object_id, new List<string>() { "p_time", this.InSensLat.sensor_sys_name, this.InSensLon.sensor_sys_name },
                                                        "p_time=" + worker.GetDateTime(Convert.ToDateTime(dra["p_time"])), "p_time", false, "");
                                                    if (dra2 != null)
                                                    {
                                                        curSp.lat = WebStatic.StrToDbl(dra2[this.InSensLat.sensor_sys_name]);
                                                        curSp.lon = WebStatic.StrToDbl(dra2[this.InSensLon.sensor_sys_name]);
                                                        string uid = dra["uid"].ToString();
                                                        to_update.Add(new FMWupdate()
                                                        {
                                                            table_name = this.sensor_table_name,
                                                            col_name = "address",
                                                            col_val = Math.Round(curSp.lat, 5).ToString() + ";" + Math.Round(curSp.lon, 5).ToString(),
                                                            where = "uid=" + uid
                                                        });
                                                    }
                                                }
                                                else//from gps rows
                                                {
                                                    DataRow drf = worker.SelectRow("f_d_" + this.object_id, new List<string>() { "p_time", this.InSensLat.sensor_sys_name, this.InSensLon.sensor_sys_name },
                                                        "p_time<" + worker.GetDateTime(From) + " and " + this.InSensSat.sensor_sys_name + ">=" + this.const_minsat, "p_time", false, "");
                                                    if (drf != null)
                                                    {
                                                        curSp.lat = WebStatic.StrToDbl(drf[this.InSensLat.sensor_sys_name]);
                                                        curSp.lon = WebStatic.StrToDbl(drf[this.InSensLon.sensor_sys_name]);
                                                    }
                                                }
                                            }
                                        }
                                        // If the last event before From was a start, a stop is
                                        // assumed only when the last data row with non-negative
                                        // output at or before From is at least const_IdleTime
                                        // older than From, meaning the object had gone silent
                                        // while driving.
                                        if (m == "1")
                                        {
                                            DateTime dst = Convert.ToDateTime(dra["p_time"]);
                                            List<string> cols3 = new List<string>();
                                            cols3.Add("p_time");
                                            cols3.Add(this.InSensLat.sensor_sys_name);
                                            cols3.Add(this.InSensLon.sensor_sys_name);
                                            cols3.Add(this.InSensSat.sensor_sys_name);
                                            cols3.Add(this.InSensSpeed.sensor_sys_name);
                                            cols3.Add(this.OutSensorName);
                                            dra = worker.SelectRow("f_d_" + this.object_id, cols3,
                                                String.Format("p_time<={0} and {1}>=0", worker.GetDateTime(From), this.OutSensorName), "p_time", false, "");
                                            if (dra != null)
                                            {
                                                DateTime dt3 = Convert.ToDateTime(dra["p_time"]);
                                                if ((From - dt3).TotalSeconds >= this.const_IdleTime * 60)
                                                {
                                                    curSp = new StopPoint();
                                                    curSp.dt = dt3;
                                                    curSp.lat = WebStatic.StrToDbl(dra[this.InSensLat.sensor_sys_name]);
                                                    curSp.lon = WebStatic.StrToDbl(dra[this.InSensLon.sensor_sys_name]);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With no event in the two days before From, the range is
                                        // assumed to start stopped, at From.
                                        curSp = new StopPoint();
                                        curSp.dt = From;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("f_sensor_gps GetSensorData stops get earler, sensor_id=" + this.sensor_id, ex);
                                }
                                // Minimum stop length in seconds: the requested value, or
                                // const_min_stop_time × 60. The minutes are truncated to a whole
                                // number first, so 5 gives 300.
                                int dur = ph.parameter_value;
                                if (dur <= 0) dur = (int)const_min_stop_time * 60;
                                bool dis_zoo_refr = false;
                                try
                                {
                                    string rez = worker.SelectField("f_server_properties", "value", "key=FM2server", "");
                                    // In FM2server mode with a non-negative request, the minimum
                                    // becomes 0 and gap rows are judged against day windows.
                                    if (rez == "1" && ph.parameter_value >= 0)
                                    {
                                        dur = 0;
                                        dis_zoo_refr = true;
                                    }
                                }
                                catch { }
                                // Day window end: From shifted back by grebanuyAN_dtz hours, moved
                                // to the next day's 00:00, then shifted back again. With offset 0
                                // and From at 10:00 it is the following 00:00. The end never falls
                                // at or before its start, and never beyond To.
                                DateTime dtzonestart = From;
                                DateTime dtzoneend = From.AddHours(0 - grebanuyAN_dtz).AddDays(1).Date.AddHours(0 - grebanuyAN_dtz);
                                if (dtzoneend <= dtzonestart) dtzoneend = dtzoneend.AddDays(1);
                                if (dtzoneend > To) dtzoneend = To;

                                for (int i = 0; i < dtStops.Rows.Count; i++)
                                {
                                    DataRow dr = dtStops.Rows[i];
                                    // In that mode the window moves forward until it contains the
                                    // row's time, recomputing its end from the row time the same
                                    // way.
                                    if (dis_zoo_refr)
                                    {
                                        DateTime dg = Convert.ToDateTime(dr["p_time"]);
                                        while (dg < dtzonestart)
                                        {
                                            dtzonestart = dtzoneend;
                                            dtzoneend = dg.AddHours(0 - grebanuyAN_dtz).AddDays(1).Date.AddHours(0 - grebanuyAN_dtz);
                                            if (dtzoneend <= dg) dtzoneend = dtzoneend.AddDays(1);
                                            if (dtzoneend > To) dtzoneend = To;
                                        }
                                        while (dg < To && dg > dtzoneend)
                                        {
                                            dtzonestart = dtzoneend;
                                            dtzoneend = dg.AddHours(0 - grebanuyAN_dtz).AddDays(1).Date.AddHours(0 - grebanuyAN_dtz);
                                            if (dtzoneend <= dg) dtzoneend = dtzoneend.AddDays(1);
                                            if (dtzoneend > To) dtzoneend = To;
                                        }
                                    }
                                    // A start closes the open stop at the start time. The stop is
                                    // kept if long enough or caused by ignition, clipped to begin
                                    // at From, and missing coordinates are filled from the start
                                    // row's address or data row, queuing an address update. curSp
                                    // is cleared either way.
                                    if (dr["movement"].ToString() == "1")//if start
                                    {
                                        oldDate = Convert.ToDateTime(dr["p_time"]);
                                        if (curSp != null)
                                        {
                                            curSp.duration = (int)(oldDate - curSp.dt).TotalSeconds;
                                            if (curSp.duration >= dur || curSp.byIgn)
                                            {
                                                if(curSp.dt < From)
                                                {
                                                    curSp.dt = From;
                                                    curSp.duration = (int)(oldDate - curSp.dt).TotalSeconds;
                                                }
                                                test.stops.Add(curSp);
                                                if (curSp.lat == 0 && curSp.lon == 0)
                                                {
                                                    if (!String.IsNullOrEmpty(dr["address"].ToString()))
                                                    {
                                                        string[] mm = dr["address"].ToString().Split(';');
                                                        try
                                                        {
                                                            curSp.lat = WebStatic.StrToDbl(mm[0]);
                                                            curSp.lon = WebStatic.StrToDbl(mm[1]);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            worker.AddError("stops address parse error", ex);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        System.Data.DataRow dra2 = worker.SelectRow("f_d_" + this.object_id, new List<string>() { "p_time", this.InSensLat.sensor_sys_name, this.InSensLon.sensor_sys_name },
                                                            "p_time=" + worker.GetDateTime(oldDate), "p_time", false, "");
                                                        if (dra2 != null)
                                                        {
                                                            curSp.lat = WebStatic.StrToDbl(dra2[this.InSensLat.sensor_sys_name]);
                                                            curSp.lon = WebStatic.StrToDbl(dra2[this.InSensLon.sensor_sys_name]);
                                                            string uid = dr["uid"].ToString();
                                                            to_update.Add(new FMWupdate()
                                                            {
                                                                table_name = this.sensor_table_name,
                                                                col_name = "address",
                                                                col_val = Math.Round(curSp.lat, 5).ToString() + ";" + Math.Round(curSp.lon, 5).ToString(),
                                                                where = "uid=" + uid
                                                            });
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        curSp = null;
                                    }
                                    // A stop row opens a new stop only when none is open, so
                                    // repeated stop rows extend the earliest one. A "3" marks the
                                    // stop as ignition-caused, which bypasses the minimum length.
                                    if (dr["movement"].ToString() == "0" || dr["movement"].ToString() == "3")//if stop
                                    {
                                        oldDate = Convert.ToDateTime(dr["p_time"]);
                                        if (curSp == null)
                                        {
                                            curSp = new StopPoint();
                                            curSp.dt = oldDate;
                                            if (dr["movement"].ToString() == "3") curSp.byIgn = true;
                                            if (!String.IsNullOrEmpty(dr["address"].ToString()))
                                            {
                                                string[] mm = dr["address"].ToString().Split(';');
                                                try
                                                {
                                                    curSp.lat = WebStatic.StrToDbl(mm[0]);
                                                    curSp.lon = WebStatic.StrToDbl(mm[1]);
                                                }
                                                catch (Exception ex)
                                                {
                                                    worker.AddError("stops address parse error", ex);
                                                }
                                            }
                                            else
                                            {
                                                System.Data.DataRow dra2 = worker.SelectRow("f_d_" + this.object_id, new List<string>() { "p_time", this.InSensLat.sensor_sys_name, this.InSensLon.sensor_sys_name },
                                                    "p_time=" + worker.GetDateTime(oldDate), "p_time", false, "");
                                                if (dra2 != null)
                                                {
                                                    curSp.lat = WebStatic.StrToDbl(dra2[this.InSensLat.sensor_sys_name]);
                                                    curSp.lon = WebStatic.StrToDbl(dra2[this.InSensLon.sensor_sys_name]);
                                                    string uid = dr["uid"].ToString();
                                                    to_update.Add(new FMWupdate()
                                                    {
                                                        table_name = this.sensor_table_name,
                                                        col_name = "address",
                                                        col_val = Math.Round(curSp.lat, 5).ToString() + ";" + Math.Round(curSp.lon, 5).ToString(),
                                                        where = "uid=" + uid
                                                    });
                                                }
                                            }
                                        }
                                    }
                                    // Outside FM2server mode, the last "2" row of a run opens a
                                    // stop const_IdleTime minutes before the row, never earlier
                                    // than From. Since checkValid writes gap rows at the last
                                    // packet plus the idle time, this dates the stop at that last
                                    // packet. The table's first row is not considered.
                                    if ((i > 0) && (dr["movement"].ToString() == "2") && !dis_zoo_refr) //if disconnect zuul
                                    {
                                        if ((i >= dtStops.Rows.Count - 1) || (dtStops.Rows[i + 1]["movement"].ToString() != "2") || i == dtStops.Rows.Count - 1)
                                        {
                                            if (curSp == null)
                                            {
                                                curSp = new StopPoint();
                                                curSp.dt = Convert.ToDateTime(dr["p_time"]).AddMinutes(0 - const_IdleTime);
                                                if (curSp.dt < From) curSp.dt = From;
                                            }
                                        }
                                    }
                                    // In FM2server mode the same gap opens a stop only when it is
                                    // the table's last row or the next row lies past the current
                                    // day window.
                                    if (i > 0 && dr["movement"].ToString() == "2" && dis_zoo_refr) //if disconnect zuul
                                    {
                                        if ((i >= dtStops.Rows.Count - 1) || (dtStops.Rows[i + 1]["movement"].ToString() != "2") || i == dtStops.Rows.Count - 1)
                                        {
                                            if (curSp == null)
                                            {
                                                try
                                                {
                                                    if (i == dtStops.Rows.Count - 1 || Convert.ToDateTime(dtStops.Rows[i + 1]["p_time"]) > dtzoneend)
                                                    {
                                                        curSp = new StopPoint();
                                                        curSp.dt = Convert.ToDateTime(dr["p_time"]).AddMinutes(0 - const_IdleTime);
                                                        if (curSp.dt < From) curSp.dt = From;
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                    }

                                    // At the last row, if no stop is open and the row is more than
                                    // const_IdleTime older than To (capped at now), a stop opens
                                    // at the later of the row time and the previous GPS point.
                                    if (i == dtStops.Rows.Count - 1 && !dis_zoo_refr)
                                    {
                                        DateTime dt = Convert.ToDateTime(dr["p_time"]);
                                        if (To > DateTime.Now.ToUniversalTime()) To = DateTime.Now.ToUniversalTime();
                                        if (curSp == null && (To - dt).TotalSeconds > this.const_IdleTime * 60)
                                        {
                                            GPSinfo gpsinfo2 = (GPSinfo)this.GetSensorData(To, To, "prevgpsinfo");
                                            if (gpsinfo2 != null)
                                                if (gpsinfo2.time > dt && dt <= To) dt = gpsinfo2.time;
                                            curSp = new StopPoint();
                                            curSp.dt = dt;
                                            if (curSp.dt < From) curSp.dt = From;
                                            // If that GPS point is within the idle time of To, the
                                            // first GPS point after To cancels the stop when it
                                            // arrives sooner than both the idle time and dur.
                                            if ((To - dt).TotalSeconds < this.const_IdleTime * 60)
                                            {
                                                gpsinfo2 = (GPSinfo)this.GetSensorData(To, To.AddDays(1), "firstgpsinfo");
                                                if (gpsinfo2 != null)
                                                {
                                                    if ((gpsinfo2.time - dt).TotalSeconds < this.const_IdleTime * 60 &&
                                                        (gpsinfo2.time - dt).TotalSeconds < dur) curSp = null;
                                                }
                                            }
                                        }
                                    }
                                }
                                // The open stop is closed at To, capped at now. A stop that is too
                                // short within the range is still kept when the next event after
                                // To is a stop type and the time up to it reaches dur. Its
                                // reported duration still ends at To.
                                if (curSp != null)
                                {
                                    if (test.stops == null) test.stops = new List<StopPoint>();
                                    if (To > DateTime.Now.ToUniversalTime()) To = DateTime.Now.ToUniversalTime();
                                    curSp.duration = (int)(To - curSp.dt).TotalSeconds;
                                    if (curSp.duration >= dur || curSp.byIgn)
                                    {
                                        if (curSp.dt < From)
                                        {
                                            curSp.dt = From;
                                            curSp.duration = (int)(To - curSp.dt).TotalSeconds;
                                        }
                                        test.stops.Add(curSp);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            DataRow drx = worker.SelectRow(this.sensor_table_name, new List<string>() { "uid", "p_time", "movement", "address" },
                                        String.Format("sensor_id={1} and p_time>{0}", worker.GetDateTime(To), this.sensor_id), "p_time", true, "");
                                            if (drx != null)
                                            {
                                                string m = drx["movement"].ToString();
                                                if (m == "0" || m == "2" || m == "3")
                                                {
                                                    curSp.duration = (int)(Convert.ToDateTime(drx["p_time"]) - curSp.dt).TotalSeconds;
                                                    if (curSp.duration >= dur || curSp.byIgn)
                                                    {
                                                        curSp.duration = (int)(To - curSp.dt).TotalSeconds;
                                                        test.stops.Add(curSp);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            worker.AddError("f_sensor_gps GetSensorData stops get earler, sensor_id=" + this.sensor_id, ex);
                                        }
                                    }
                                    // Coordinates still missing are taken from prevgpsinfo at the
                                    // stop's start.
                                    if (curSp.lat == 0 && curSp.lon == 0)
                                    {
                                        GPSinfo gpsinfo2 = (GPSinfo)this.GetSensorData(curSp.dt, To, "prevgpsinfo");
                                        if (gpsinfo2 != null)
                                        {
                                            curSp.lat = gpsinfo2.lat;
                                            curSp.lon = gpsinfo2.lon;
                                        }
                                    }
                                }

                                test.result = "Ok";
                                // Address updates collected while filling coordinates are written
                                // after the result is built. Failures are logged and the result is
                                // still returned.
                                if (to_update.Count > 0)
                                {
                                    try
                                    {
                                        foreach (FMWupdate fu in to_update)
                                        {
                                            worker.UpdateWhere(fu.table_name, fu.col_name, fu.col_val, fu.where, transName);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        worker.AddError("f_sensor_gps stops tranz, sensor_id=" + this.sensor_id, ex);
                                    }
                                }
                                return test;
                            }
                            catch (Exception ex)
                            {
                                worker.AddError("f_sensor_gps GetSensorData stops, sensor_id=" + this.sensor_id, ex);
                            }
                            break;
                        // Like "stops", but returns report points with start and end times, total
                        // stop time, per-stop and total mileage, and geocoded addresses.
                        case "repstops":
                            try
                            {
                                ReCalcData(From, To);
                                List<FMWupdate> to_update = new List<FMWupdate>();
                                DataTable dtStops = worker.SelectTable(this.sensor_table_name, new List<string>() { "uid", "p_time", "movement", "address" },
                                    String.Format("sensor_id={2} and p_time>={0} and p_time<={1}", worker.GetDateTime(From), worker.GetDateTime(To), this.sensor_id), false, "");
                                DataView dvStops = dtStops.DefaultView;
                                dvStops.Sort = "p_time asc";
                                dtStops = dvStops.ToTable();

                                RepStops test = new RepStops();
                                test.oid = this.object_id;
                                test.dt_from = From;
                                test.dt_end = To;
                                if (dtStops.Rows.Count > 0) test.stops = new List<RepStopPoint>();
                                RepStopPoint curSp = null;
                                try
                                {
                                    DataRow dra = worker.SelectRow(this.sensor_table_name, new List<string>() { "uid", "p_time", "movement", "address" },
                                        String.Format("sensor_id={2}  and p_time>{0} and p_time<{1}", worker.GetDateTime(From.AddDays(-2)), worker.GetDateTime(From), this.sensor_id), "p_time", false, "");
                                    if (dra != null)
                                    {
                                        string m = dra["movement"].ToString();
                                        // Unlike "stops", a stop event before From opens the stop
                                        // at From itself. Data-table coordinates are looked up
                                        // here only for a "0" event without address.
                                        if (m == "0" || m == "2" || m == "3")
                                        {
                                            curSp = new RepStopPoint();
                                            curSp.dt_from = From;
                                            if (m == "3") curSp.byIgn = true;
                                            if (!String.IsNullOrEmpty(dra["address"].ToString()))
                                            {
                                                string[] mm = dra["address"].ToString().Split(';');
                                                try
                                                {
                                                    curSp.lat = WebStatic.StrToDbl(mm[0]);
                                                    curSp.lon = WebStatic.StrToDbl(mm[1]);
                                                }
                                                catch (Exception ex)
                                                {
                                                    worker.AddError("stops address parse error", ex);
                                                }
                                            }
                                            else
                                            {
                                                if (m == "0")
                                                {
                                                    DataRow dra2 = worker.SelectRow("f_d_" + this.object_id, new List<string>() { "p_time", this.InSensLat.sensor_sys_name, this.InSensLon.sensor_sys_name },
                                                        "p_time=" + worker.GetDateTime(Convert.ToDateTime(dra["p_time"])), "p_time", false, "");
                                                    if (dra2 != null)
                                                    {
                                                        curSp.lat = WebStatic.StrToDbl(dra2[this.InSensLat.sensor_sys_name]);
                                                        curSp.lon = WebStatic.StrToDbl(dra2[this.InSensLon.sensor_sys_name]);
                                                        string uid = dra["uid"].ToString();
                                                        to_update.Add(new FMWupdate()
                                                        {
                                                            table_name = this.sensor_table_name,
                                                            col_name = "address",
                                                            col_val = Math.Round(curSp.lat, 5).ToString() + ";" + Math.Round(curSp.lon, 5).ToString(),
                                                            where = "uid=" + uid
                                                        });
                                                    }
                                                }
                                            }
                                        }
                                        if (m == "1")
                                        {
                                            DateTime dst = Convert.ToDateTime(dra["p_time"]);
                                            List<string> cols3 = new List<string>();
                                            cols3.Add("p_time");
                                            cols3.Add(this.InSensLat.sensor_sys_name);
                                            cols3.Add(this.InSensLon.sensor_sys_name);
                                            cols3.Add(this.InSensSat.sensor_sys_name);
                                            cols3.Add(this.InSensSpeed.sensor_sys_name);
                                            cols3.Add(this.OutSensorName);
                                            dra = worker.SelectRow("f_d_" + this.object_id, cols3,
                                                String.Format("p_time<={0} and {1}>=0", worker.GetDateTime(From), this.OutSensorName), "p_time", false, "");
                                            if (dra != null)
                                            {
                                                DateTime dt3 = Convert.ToDateTime(dra["p_time"]);
                                                if ((From - dt3).TotalSeconds >= this.const_IdleTime * 60)
                                                {
                                                    curSp = new RepStopPoint();
                                                    curSp.dt_from = dt3;
                                                    curSp.lat = WebStatic.StrToDbl(dra[this.InSensLat.sensor_sys_name]);
                                                    curSp.lon = WebStatic.StrToDbl(dra[this.InSensLon.sensor_sys_name]);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        curSp = new RepStopPoint();
                                        curSp.dt_from = From;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    worker.AddError("f_sensor_gps GetSensorData stops get earler, sensor_id=" + this.sensor_id, ex);
                                }
                                int dur = ph.parameter_value;
                                // Only an exact 0 selects the default length, so a negative
                                // request stays negative. In FM2server mode the length is always
                                // 0, and short stops are merged out afterwards.
                                if (dur == 0) dur = (int)const_min_stop_time * 60;
                                bool dis_zoo_refr = false;
                                try
                                {
                                    string rez = worker.SelectField("f_server_properties", "value", "key=FM2server", "");
                                    if (rez == "1")
                                    {
                                        dur = 0;
                                        dis_zoo_refr = true;
                                    }
                                }
                                catch { }

                                DateTime dtzonestart = From;

                                DateTime oldDate = dtzonestart;
                                DateTime tekDate = DateTime.MinValue;
                                for (int i = 0; i < dtStops.Rows.Count; i++)
                                {
                                    DataRow dr = dtStops.Rows[i];
                                    if (dr["movement"].ToString() == "1")//if start
                                    {
                                        tekDate = Convert.ToDateTime(dr["p_time"]);
                                        if (curSp != null)
                                        {
                                            curSp.dt_end = tekDate;
                                            // In FM2server mode the stop ends at the time of a
                                            // data row before the start that has an output, rather
                                            // than at the start row itself.
                                            if (dis_zoo_refr)
                                            {
                                                var tzr = worker.SelectRow("f_d_" + this.object_id, new List<string>() { "p_time" },
                                                        String.Format("p_time<{0} and {1} is not null", worker.GetDateTime(tekDate), this.OutSensorName), "p_time", false, "");
                                                if (tzr != null)
                                                {
                                                    curSp.dt_end = Convert.ToDateTime(tzr["p_time"]);
                                                }
                                            }
                                            curSp.duration = (int)(curSp.dt_end - curSp.dt_from).TotalSeconds;
                                            // Kept stops add to StopDuration, and missing
                                            // coordinates are filled as in "stops".
                                            if (curSp.duration >= dur || curSp.byIgn)
                                            {
                                                oldDate = tekDate;
                                                test.stops.Add(curSp);
                                                test.StopDuration += curSp.duration;
                                                if (curSp.lat == 0 && curSp.lon == 0)
                                                {
                                                    if (!String.IsNullOrEmpty(dr["address"].ToString()))
                                                    {
                                                        string[] mm = dr["address"].ToString().Split(';');
                                                        try
                                                        {
                                                            curSp.lat = WebStatic.StrToDbl(mm[0]);
                                                            curSp.lon = WebStatic.StrToDbl(mm[1]);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            worker.AddError("stops address parse error", ex);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        DataRow dra2 = worker.SelectRow("f_d_" + this.object_id, new List<string>() { "p_time", this.InSensLat.sensor_sys_name, this.InSensLon.sensor_sys_name },
                                                            "p_time=" + worker.GetDateTime(tekDate), "p_time", false, "");
                                                        if (dra2 != null)
                                                        {
                                                            curSp.lat = WebStatic.StrToDbl(dra2[this.InSensLat.sensor_sys_name]);
                                                            curSp.lon = WebStatic.StrToDbl(dra2[this.InSensLon.sensor_sys_name]);
                                                            string uid = dr["uid"].ToString();
                                                            to_update.Add(new FMWupdate()
                                                            {
                                                                table_name = this.sensor_table_name,
                                                                col_name = "address",
                                                                col_val = Math.Round(curSp.lat, 5).ToString() + ";" + Math.Round(curSp.lon, 5).ToString(),
                                                                where = "uid=" + uid
                                                            });
                                                        }
                                                    }
                                                }
                                                try
                                                {
                                                    // Addresses are resolved through FMA.getAddress,
                                                    // except in FM2server mode for stops shorter than
                                                    // the requested length, which the merge below
                                                    // removes.
                                                    if (!(dis_zoo_refr && ph.parameter_value > 0 &&
                                                        curSp.duration < ph.parameter_value))
                                                        curSp.address = FMA.getAddress(curSp.lat, curSp.lon);
                                                }
                                                catch { }
                                            }
                                        }
                                        curSp = null;
                                    }
                                    if (dr["movement"].ToString() == "0" || dr["movement"].ToString() == "3")//if stop
                                    {
                                        tekDate = Convert.ToDateTime(dr["p_time"]);
                                        if (curSp == null)
                                        {
                                            curSp = new RepStopPoint();
                                            curSp.dt_from = tekDate;
                                            if (dr["movement"].ToString() == "3") curSp.byIgn = true;
                                            if (!String.IsNullOrEmpty(dr["address"].ToString()))
                                            {
                                                string[] mm = dr["address"].ToString().Split(';');
                                                try
                                                {
                                                    curSp.lat = WebStatic.StrToDbl(mm[0]);
                                                    curSp.lon = WebStatic.StrToDbl(mm[1]);
                                                }
                                                catch (Exception ex)
                                                {
                                                    worker.AddError("stops address parse error", ex);
                                                }
                                            }
                                            else
                                            {
                                                DataRow dra2 = worker.SelectRow("f_d_" + this.object_id, new List<string>() { "p_time", this.InSensLat.sensor_sys_name, this.InSensLon.sensor_sys_name },
                                                    "p_time=" + worker.GetDateTime(tekDate), "p_time", false, "");
                                                if (dra2 != null)
                                                {
                                                    curSp.lat = WebStatic.StrToDbl(dra2[this.InSensLat.sensor_sys_name]);
                                                    curSp.lon = WebStatic.StrToDbl(dra2[this.InSensLon.sensor_sys_name]);
                                                    string uid = dr["uid"].ToString();
                                                    to_update.Add(new FMWupdate()
                                                    {
                                                        table_name = this.sensor_table_name,
                                                        col_name = "address",
                                                        col_val = Math.Round(curSp.lat, 5).ToString() + ";" + Math.Round(curSp.lon, 5).ToString(),
                                                        where = "uid=" + uid
                                                    });
                                                }
                                            }
                                        }
                                    }
                                    // Gap rows open a stop only outside FM2server mode, dated at
                                    // the last packet before the gap as in "stops".
                                    if ((i > 0) && (dr["movement"].ToString() == "2") && !dis_zoo_refr) //if disconnect zuul
                                    {
                                        if ((i >= dtStops.Rows.Count - 1) || (dtStops.Rows[i + 1]["movement"].ToString() != "2") || i == dtStops.Rows.Count - 1)
                                        {
                                            if (curSp == null)
                                            {
                                                curSp = new RepStopPoint();
                                                curSp.dt_from = Convert.ToDateTime(dr["p_time"]).AddMinutes(0 - const_IdleTime);
                                                if (curSp.dt_from < From) curSp.dt_from = From;
                                            }
                                        }
                                    }

                                    // The final open stop is opened as in "stops", but without the
                                    // look-ahead that can cancel it.
                                    if (i == dtStops.Rows.Count - 1 && !dis_zoo_refr)
                                    {
                                        DateTime dt = Convert.ToDateTime(dr["p_time"]);
                                        if (To > DateTime.Now.ToUniversalTime()) To = DateTime.Now.ToUniversalTime();
                                        if (curSp == null && (To - dt).TotalSeconds > this.const_IdleTime * 60)
                                        {
                                            GPSinfo gpsinfo2 = (GPSinfo)this.GetSensorData(To, To, "prevgpsinfo");
                                            if (gpsinfo2 != null)
                                                if (gpsinfo2.time > dt && dt <= To) dt = gpsinfo2.time;
                                            curSp = new RepStopPoint();
                                            curSp.dt_from = dt;
                                            if (curSp.dt_from < From) curSp.dt_from = From;
                                        }
                                    }
                                }
                                // The final stop and all mileage figures are computed only when
                                // the range holds output values, that is, when the count is
                                // neither empty nor "0".
                                var lastprobeg = worker.SelectField("f_d_" + object_id, this.OutSensorName, "p_time>" + worker.GetDateTime(From) + " AND p_time<=" + worker.GetDateTime(To), fmFunctionDB.Count, "");

                                if (!String.IsNullOrEmpty(lastprobeg) && lastprobeg != "0")
                                {
                                    if (curSp != null)
                                    {
                                        if (test.stops == null) test.stops = new List<RepStopPoint>();
                                        if (To > DateTime.Now.ToUniversalTime()) To = DateTime.Now.ToUniversalTime();
                                        // The final stop ends at To, capped at now. Missing
                                        // coordinates come from a data row at or after its start
                                        // with non-negative output.
                                        curSp.dt_end = To;
                                        curSp.duration = (int)(curSp.dt_end - curSp.dt_from).TotalSeconds;
                                        if (curSp.lat == 0 && curSp.lon == 0)
                                        {
                                            DataRow drLL = worker.SelectRow("f_d_" + object_id, new List<string>() { "p_time", InSensLat.sensor_sys_name, InSensLon.sensor_sys_name },
                                                String.Format("p_time>={0} and {1}>=0", this.worker.GetDateTime(curSp.dt_from), OutSensorName), "p_time", true, "");
                                            if (drLL != null)
                                            {
                                                curSp.lat = WebStatic.StrToDbl(drLL[InSensLat.sensor_sys_name]);
                                                curSp.lon = WebStatic.StrToDbl(drLL[InSensLon.sensor_sys_name]);
                                            }
                                        }
                                        if (curSp.duration >= dur || curSp.byIgn)
                                        {
                                            test.stops.Add(curSp);
                                            test.StopDuration += curSp.duration;
                                            try
                                            {
                                                curSp.address = FMA.getAddress(curSp.lat, curSp.lon);
                                            }
                                            catch { }
                                        }
                                    }
                                    // Mileage before each stop is the sum of positive outputs from
                                    // the previous stop's end (at first From) to this stop's
                                    // start, scaled by const_probegQualifier. tatalprobeg is the
                                    // running total. A stop starting exactly at From is skipped
                                    // and does not move the start point.
                                    if (test.stops != null)
                                    {
                                        oldDate = From;
                                        foreach (var sp in test.stops)
                                        {
                                            if (sp.dt_from == From) continue;
                                            string probeghere = worker.SelectField("f_d_" + object_id, OutSensorName,
                                                "p_time>=" + worker.GetDateTime(oldDate) + " AND p_time<=" + worker.GetDateTime(sp.dt_from) + " and " + OutSensorName + ">0", fmFunctionDB.Sum, "");

                                            double oldprobeg = 0;

                                            if (!String.IsNullOrEmpty(probeghere)) sp.probeg = Math.Round((WebStatic.StrToDbl(probeghere) - oldprobeg) * const_probegQualifier);
                                            sp.tatalprobeg = test.TotalProbeg + sp.probeg;
                                            test.TotalProbeg = sp.tatalprobeg;
                                            oldDate = sp.dt_end;
                                        }
                                        // Driving after the last stop up to To is added only to
                                        // the total.
                                        if (oldDate != To)
                                        {
                                            var lprobeg = worker.SelectField("f_d_" + object_id, OutSensorName, "p_time>" + worker.GetDateTime(oldDate) + " AND p_time<=" + worker.GetDateTime(To) + " and " + OutSensorName + ">0", fmFunctionDB.Sum, "");
                                            double oldprobeg = 0;
                                            if (!String.IsNullOrEmpty(lprobeg)) test.TotalProbeg += Math.Round((WebStatic.StrToDbl(lprobeg) - oldprobeg) * const_probegQualifier);
                                        }
                                        // In FM2server mode, stops shorter than the requested
                                        // length are removed. Their time leaves StopDuration and
                                        // their mileage moves into the next kept stop. With 300 s,
                                        // stops of 120 s (5), 60 s (3) and 900 s (10) leave one
                                        // stop with mileage 18.
                                        if (dis_zoo_refr && ph.parameter_value > 0)
                                        {
                                            List<RepStopPoint> newstops = new List<RepStopPoint>();
                                            double probegadd = 0;
                                            foreach (RepStopPoint sp in test.stops)
                                            {
                                                if (sp.duration < ph.parameter_value)
                                                {
                                                    test.StopDuration -= sp.duration;
                                                    probegadd += sp.probeg;
                                                    continue;
                                                }
                                                sp.probeg += probegadd;
                                                newstops.Add(sp);
                                                probegadd = 0;
                                            }
                                            test.stops.Clear();
                                            test.stops = newstops;
                                        }
                                    }
                                }
                                test.result = "Ok";

                                if (to_update.Count > 0)
                                {
                                    try
                                    {
                                        foreach (FMWupdate fu in to_update)
                                        {
                                            worker.UpdateWhere(fu.table_name, fu.col_name, fu.col_val, fu.where, transName);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        worker.AddError("f_sensor_gps repstops tranz, sensor_id=" + this.sensor_id, ex);
                                    }
                                }
                                return test;
                            }
                            catch (Exception ex)
                            {
                                worker.AddError("f_sensor_gps GetSensorData stops, sensor_id=" + this.sensor_id, ex);
                            }
                            break;
                        // Speed series for rows with enough satellites, positive output and a
                        // speed value, rounded to 0.1.
                        case "speed":
                            DataTable dt4 = worker.SelectTable("f_d_" + this.object_id, new List<string>() { "p_time", this.InSensSpeed.sensor_sys_name },
                                "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and " +
                                this.InSensSat.sensor_sys_name + ">=" + this.const_minsat + " and " + this.OutSensorName + ">0 and " +
                                this.InSensSpeed.sensor_sys_name + " is not null", false, "");
                            DataView dv4 = dt4.DefaultView;
                            dv4.Sort = "p_time asc";
                            dt4 = dv4.ToTable();

                            ApiParamValues tts = new ApiParamValues();
                            tts.oid = object_id;
                            tts.sid = sensor_id;
                            tts.param = _param;
                            if (dt4.Rows.Count > 0) tts.vals = new List<ValuePoint>();
                            foreach (DataRow dr4 in dt4.Rows)
                            {
                                ValuePoint tp = new ValuePoint();
                                tp.tm = Convert.ToDateTime(dr4["p_time"]).ToString(WebStatic.datePatt);
                                tp.val = Math.Round(WebStatic.StrToDbl(dr4[this.InSensSpeed.sensor_sys_name]), 1);
                                tts.vals.Add(tp);
                            }
                            tts.result = "Ok";
                            return tts;

                        // One data row with enough satellites, a latitude and non-negative output;
                        // the period variant limits it to From through To. With no match, an empty
                        // GPSinfo is returned rather than null.
                        case "lastgpsinfo":
                        case "lastgpsinfoperiod":
                            try
                            {
                                List<string> cols5 = new List<string>();
                                cols5.Add("p_time");
                                cols5.Add(this.InSensLat.sensor_sys_name);
                                cols5.Add(this.InSensLon.sensor_sys_name);
                                cols5.Add(this.InSensSpeed.sensor_sys_name);
                                cols5.Add(this.InSensSat.sensor_sys_name);
                                if (this.InSensAngle != null) cols5.Add(this.InSensAngle.sensor_sys_name);
                                string where = String.Format("{0}>={1} AND {2} is not null AND {3}>=0",
                                    this.InSensSat.sensor_sys_name, this.const_minsat, this.InSensLat.sensor_sys_name, this.OutSensorName);
                                if (ph.parameter == "lastgpsinfoperiod")
                                {
                                    where = String.Format("{0}>={1} AND {2} is not null AND {3}>=0 and p_time>={4} and p_time<={5}",
                                    this.InSensSat.sensor_sys_name, this.const_minsat, this.InSensLat.sensor_sys_name, this.OutSensorName,
                                    this.worker.GetDateTime(From), this.worker.GetDateTime(To));
                                }
                                DataRow dr5 = worker.SelectRow("f_d_" + object_id, cols5, where, "p_time", false, "");
                                GPSinfo gpsinfo = new GPSinfo();
                                if (dr5 != null)
                                {
                                    gpsinfo.time = Convert.ToDateTime(dr5["p_time"]);
                                    gpsinfo.lat = Math.Round(WebStatic.StrToDbl(dr5[this.InSensLat.sensor_sys_name]), 5);
                                    gpsinfo.lon = Math.Round(WebStatic.StrToDbl(dr5[this.InSensLon.sensor_sys_name]), 5);
                                    gpsinfo.speed = Math.Round(WebStatic.StrToDbl(dr5[this.InSensSpeed.sensor_sys_name]), 1);
                                    if (this.InSensAngle != null) gpsinfo.direction = Math.Round(WebStatic.StrToDbl(dr5[this.InSensAngle.sensor_sys_name]));
                                    string sat = dr5[this.InSensSat.sensor_sys_name].ToString();
                                    // Satellite text that does not parse leaves sat at 0.
                                    if (!String.IsNullOrEmpty(sat)) Int32.TryParse(sat, out gpsinfo.sat);
                                }
                                return gpsinfo;
                            }
                            catch (Exception ex)
                            {
                                worker.AddError("f_sensor_gps GetSensorData lastgpsinfo, sensor_id=" + this.sensor_id, ex);
                            }
                            break;
                        // Mileage report by day windows over the result of "stops". The offset is
                        // stored in grebanuyAN_dtz first so "stops" cuts windows the same way.
                        case "repprobeg":
                            try
                            {
                                grebanuyAN_dtz = ph.dtz;
                                ApiStops s_stops = (ApiStops)GetSensorData(From, To, "stops");
                                if (s_stops.stops == null) s_stops.stops = new List<StopPoint>();
                                DateTime from = From;
                                // Windows use the same arithmetic as in "stops"; the first ends at
                                // the next day boundary after From and none extends beyond To.
                                DateTime to = From.AddHours(0 - ph.dtz).AddDays(1).Date.AddHours(0 - ph.dtz);
                                if (to <= from) to = to.AddDays(1);
                                bool dis_zoo_refr = false;
                                try
                                {
                                    string rez = worker.SelectField("f_server_properties", "value", "key=FM2server", "");
                                    if (rez == "1")
                                    {
                                        dis_zoo_refr = true;
                                    }
                                }
                                catch { }
                                if (to > To) to = To;
                                // dsz caps the loop at 371 windows.
                                int dsz = 370;
                                RepProbeg rep = new RepProbeg();
                                rep.data = new List<RepProbegData>();
                                rep.oid = this.object_id;
                                while (to <= To && dsz >= 0)
                                {
                                    dsz--;
                                    RepProbegData rpd = new RepProbegData();
                                    DateTime curTime = DateTime.Now.ToUniversalTime();
                                    rpd.dt_move_from = from;
                                    if (to > curTime) rpd.dt_move_end = curTime; else rpd.dt_move_end = to;
                                    foreach (StopPoint sp in s_stops.stops)
                                    {
                                        DateTime dt = sp.dt.AddSeconds(sp.duration);
                                        // A stop beginning inside the window adds its time,
                                        // clipped at the window end. A clipped stop also ends the
                                        // window's movement at the stop's start.
                                        if (sp.dt > from && sp.dt < to)
                                        {
                                            if (dt >= to)
                                            {
                                                rpd.dt_move_end = sp.dt;
                                                rpd.stop_duration += (int)(to - sp.dt).TotalSeconds;
                                                rpd.stops_count += 1;
                                            }
                                            else
                                            {
                                                rpd.stop_duration += sp.duration;
                                                rpd.stops_count += 1;
                                            }
                                        }
                                        // A stop that began at or before the window start covers
                                        // either the whole window (up to now for the current day),
                                        // or the part up to its end, which then becomes the
                                        // movement start.
                                        if (sp.dt <= from)
                                        {
                                            if (dt >= to)
                                            {
                                                if (to > curTime) rpd.stop_duration = (int)(curTime - from).TotalSeconds;
                                                else rpd.stop_duration = (int)(to - from).TotalSeconds;
                                                rpd.stops_count += 1;
                                            }
                                            else
                                            {
                                                if (dt >= from)
                                                {
                                                    rpd.stop_duration = (int)(dt - from).TotalSeconds;
                                                    rpd.dt_move_from = dt;
                                                    rpd.stops_count += 1;
                                                }
                                            }
                                        }
                                    }
                                    // Moving time is window length minus stop time. For a window
                                    // reaching past now, the terms add up to now minus the window
                                    // start, minus stop time.
                                    if (to > curTime) rpd.duration = (int)((rpd.dt_move_end - from).TotalSeconds - rpd.stop_duration + (curTime - rpd.dt_move_end).TotalSeconds);
                                    else rpd.duration = (int)((to - from).TotalSeconds - rpd.stop_duration);
                                    string dstr = worker.SelectField("f_d_" + object_id, this.InSensSpeed.sensor_sys_name,
                                        "p_time>=" + worker.GetDateTime(from) + " AND p_time<" + worker.GetDateTime(to) + " and " + OutSensorName + ">0",
                                        fmFunctionDB.Max, "");
                                    if (!String.IsNullOrEmpty(dstr)) rpd.max_speed = Math.Round(WebStatic.StrToDbl(dstr), 1);
                                    // Mileage is the sum of positive outputs in the window,
                                    // excluding the start instant and including the end.
                                    dstr = worker.SelectField("f_d_" + object_id, OutSensorName,
                                        "p_time>" + worker.GetDateTime(from) + " AND p_time<=" + worker.GetDateTime(to) + " and " + OutSensorName + ">0",
                                        fmFunctionDB.Sum, "");
                                    double oldprobeg = 0;
                                    // In FM2server mode, the output of a row at or after the
                                    // window start is subtracted from that sum before scaling.
                                    if (dis_zoo_refr)
                                    {
                                        string t00 = worker.SelectField("f_d_" + object_id, OutSensorName,
                                            "p_time>=" + worker.GetDateTime(from) + " and " + OutSensorName + ">=0", "p_time", true, "");
                                        if (!String.IsNullOrEmpty(t00)) oldprobeg = double.Parse(t00.Replace(",", "."));
                                    }

                                    if (!String.IsNullOrEmpty(dstr)) rpd.probeg = Math.Round((WebStatic.StrToDbl(dstr) - oldprobeg) * const_probegQualifier);

                                    if (WebStatic.needRandomParam)
                                    {
                                        rpd.probeg = new Random(DateTime.UtcNow.Second).Next(0, (int)rpd.probeg*2);
                                    }
                                    // Average speed is metres × 3.6 / seconds, which gives km/h:
                                    // 36000 m over 3600 s gives 36.
                                    if (rpd.duration > 0) rpd.avg_speed = Math.Round((rpd.probeg * 3.6) / rpd.duration, 1);
                                    rpd.dt_from = from;
                                    rpd.dt_end = to;
                                    rep.data.Add(rpd);
                                    // Windows advance a day at a time. Once the next end reaches
                                    // To it is clamped to To and the loop runs one last time, or
                                    // stops at once when that window would be empty.
                                    from = to;
                                    to = to.AddDays(1);
                                    if (to >= To)
                                    {
                                        to = To;
                                        dsz = 0;
                                        if (from == to) dsz = -1;
                                    }
                                }
                                rep.Total = new RepProbegData();
                                rep.Total.dt_from = From;
                                rep.Total.dt_end = To;
                                // Totals sum durations, stop times, mileage and stop counts, take
                                // the first movement start found, the latest end and the highest
                                // speed, and recompute average speed.
                                foreach (RepProbegData d in rep.data)
                                {
                                    if (d.dt_move_from > DateTime.MinValue && rep.Total.dt_move_from == DateTime.MinValue) rep.Total.dt_move_from = d.dt_move_from;
                                    if (d.dt_move_end > DateTime.MinValue && d.dt_move_end > rep.Total.dt_move_end) rep.Total.dt_move_end = d.dt_move_end;
                                    rep.Total.duration += d.duration;
                                    rep.Total.stop_duration += d.stop_duration;
                                    rep.Total.probeg += d.probeg;
                                    rep.Total.stops_count += d.stops_count;
                                    if (d.max_speed > rep.Total.max_speed) rep.Total.max_speed = d.max_speed;
                                    if (rep.Total.duration > 0) rep.Total.avg_speed = Math.Round(rep.Total.probeg * 3.6 / rep.Total.duration, 1);
                                }
                                // A parameter value of 0 returns only the totals.
                                int daycount = ph.parameter_value;
                                if (daycount == 0) rep.data.Clear();
                                rep.result = "Ok";
                                return rep;
                            }
                            catch (Exception ex)
                            {
                                worker.AddError("f_sensor_gps GetSensorData repprobeg, sensor_id=" + this.sensor_id, ex);
                            }
                            break;
                        // Sum of positive outputs in the range, scaled and rounded, with the same
                        // random replacement when needRandomParam is set.
                        case "probeg":
                            string probeg = worker.SelectField("f_d_" + object_id, this.OutSensorName, "p_time>=" + worker.GetDateTime(From) +
                                " AND p_time<=" + worker.GetDateTime(To) + " and " + OutSensorName + ">0", 
                                fmFunctionDB.Sum, "");
                            double probegi = 0;
                            if (!String.IsNullOrEmpty(probeg)) probegi = Math.Round(WebStatic.StrToDbl(probeg) * const_probegQualifier);
                            if (WebStatic.needRandomParam)
                            {
                                probegi = new Random(DateTime.UtcNow.Second).Next(0, (int)probegi*2);
                            }
                            return probegi;
                        // Row in the range with enough satellites, a latitude and non-negative
                        // output. Each field is set only when present, and the result is null when
                        // no row is found.
                        case "firstgpsinfo":
                            try
                            {
                                List<string> cols6 = new List<string>();
                                cols6.Add("p_time");
                                cols6.Add(this.InSensLat.sensor_sys_name);
                                cols6.Add(this.InSensLon.sensor_sys_name);
                                cols6.Add(this.InSensSpeed.sensor_sys_name);
                                cols6.Add(this.InSensSat.sensor_sys_name);
                                if (this.InSensAngle != null) cols6.Add(this.InSensAngle.sensor_sys_name);
                                DataRow dr6 = worker.SelectRow("f_d_" + this.object_id, cols6, "p_time>=" + worker.GetDateTime(From) +
                                    " and p_time<=" + worker.GetDateTime(To) + " and " + this.InSensSat.sensor_sys_name + ">=" + this.const_minsat +
                                    " and " + this.InSensLat.sensor_sys_name + " is not null and " + this.OutSensorName + ">=0", "p_time", true, "");
                                GPSinfo gpsinfo = null;
                                if (dr6 == null)
                                {
                                    // Fallback to a row whose satellite value is negative, the
                                    // same marker the track queries keep.
                                    dr6 = worker.SelectRow("f_d_" + this.object_id, cols6, "p_time>=" + worker.GetDateTime(From) +
                                        " and p_time<=" + worker.GetDateTime(To) + " and " + this.InSensSat.sensor_sys_name + "<0 and " + this.InSensLat.sensor_sys_name + " is not null", "p_time", true, "");
                                }
                                if (dr6 != null)
                                {
                                    gpsinfo = new GPSinfo();
                                    gpsinfo.time = Convert.ToDateTime(dr6["p_time"]);
                                    string val = dr6[this.InSensLat.sensor_sys_name].ToString();
                                    if (!String.IsNullOrEmpty(val)) gpsinfo.lat = Math.Round(WebStatic.StrToDbl(val), 5);
                                    val = dr6[this.InSensLon.sensor_sys_name].ToString();
                                    if (!String.IsNullOrEmpty(val)) gpsinfo.lon = Math.Round(WebStatic.StrToDbl(val), 5);
                                    val = dr6[this.InSensSpeed.sensor_sys_name].ToString();
                                    if (!String.IsNullOrEmpty(val)) gpsinfo.speed = Math.Round(WebStatic.StrToDbl(val), 1);
                                    if (this.InSensAngle != null)
                                    {
                                        val = dr6[this.InSensAngle.sensor_sys_name].ToString();
                                        if (!String.IsNullOrEmpty(val)) gpsinfo.direction = Math.Round(WebStatic.StrToDbl(val));
                                    }
                                    val = dr6[this.InSensSat.sensor_sys_name].ToString();
                                    if (!String.IsNullOrEmpty(val)) gpsinfo.sat = Int32.Parse(val);
                                }
                                return gpsinfo;
                            }
                            catch (Exception ex)
                            {
                                worker.AddError("f_sensor_gps GetSensorData lastgpsinfo, sensor_id=" + this.sensor_id, ex);
                            }
                            break;
                        // Plain point list for rows with enough satellites or a negative marker,
                        // and a latitude, with time as dd.MM.yyyy HH:mm:ss. A row that fails to
                        // convert is logged and skipped.
                        case "integr_track":
                            ReCalcData(From, To);
                            List<string> colst = new List<string>();
                            colst.Add("p_time");
                            colst.Add(this.InSensLat.sensor_sys_name);
                            colst.Add(this.InSensLon.sensor_sys_name);
                            colst.Add(this.InSensSat.sensor_sys_name);
                            colst.Add(this.InSensSpeed.sensor_sys_name);
                            DataTable dtt1 = worker.SelectTable("f_d_" + this.object_id, colst,
                                    "p_time>=" + worker.GetDateTime(From) + " and p_time<=" + worker.GetDateTime(To) + " and ((" +
                                    this.InSensSat.sensor_sys_name + ">=" + this.const_minsat + ") or (" +
                                    this.InSensSat.sensor_sys_name + "<0)) and " +
                                    this.InSensLat.sensor_sys_name + " is not null", "p_time", true, false, "");
                            List<ApiVehicleTrackPoint> res1 = new List<ApiVehicleTrackPoint>();
                            foreach (DataRow dr in dtt1.Rows)
                            {
                                try
                                {
                                    ApiVehicleTrackPoint tp = new ApiVehicleTrackPoint();
                                    tp.t = Convert.ToDateTime(dr["p_time"]).ToString("dd.MM.yyyy HH:mm:ss");
                                    tp.lat = Math.Round(WebStatic.StrToDbl(dr[this.InSensLat.sensor_sys_name]), 5);
                                    tp.lon = Math.Round(WebStatic.StrToDbl(dr[this.InSensLon.sensor_sys_name]), 5);
                                    if (!Convert.IsDBNull(dr[this.InSensSpeed.sensor_sys_name]))
                                    {
                                        tp.sp = (int)Math.Round(WebStatic.StrToDbl(dr[this.InSensSpeed.sensor_sys_name]));
                                    }
                                    tp.sat = Int32.Parse(dr[this.InSensSat.sensor_sys_name].ToString());
                                    res1.Add(tp);
                                }
                                catch (Exception ex)
                                {
                                    DateTime dtp = DateTime.MinValue;
                                    DateTime.TryParse(dr["p_time"].ToString(), out dtp);
                                    worker.AddError("f_sensor_gps GetSensorData, sensor_id=" + this.sensor_id +
                                        ", track, p_time=" + worker.GetDateTime(dtp), ex);
                                }
                            }
                            return res1;
                        // Satellite series for the range, with row ids.
                        case "graph":
                        case "sats":
                            DataTable dtt5 = worker.SelectTable("f_d_" + this.object_id, new List<string>() { "id", "p_time", InSensSat.sensor_sys_name },
                                    String.Format("p_time>={1} and p_time<={2}", InSensSat.sensor_sys_name,
                                    worker.GetDateTime(From), worker.GetDateTime(To)), false, "");
                            if (dtt5 != null)
                            {
                                DataView dvt5 = dtt5.DefaultView;
                                dvt5.Sort = "p_time asc";
                                dtt5 = dvt5.ToTable();
                                ApiParamValues tts2 = new ApiParamValues();
                                tts2.oid = object_id;
                                tts2.sid = sensor_id;
                                tts2.param = ph.parameter;
                                if (dtt5.Rows.Count > 0) tts2.vals = new List<ValuePoint>();
                                foreach (DataRow dr5 in dtt5.Rows)
                                {
                                    ValuePoint tp = new ValuePoint();
                                    tp.tm = Convert.ToDateTime(dr5["p_time"]).ToString(WebStatic.datePatt);
                                    // Values that fail to parse, are negative or are not valid
                                    // doubles are skipped. The rest pass through GetDoubleVal.
                                    if (!WebStatic.StrToDbl(dr5[InSensSat.sensor_sys_name], out tp.val))
                                    {
                                        continue;
                                    }
                                    else if (tp.val < 0 || !SensorManager.IsValidDoubleValue(tp.val))
                                    {
                                        continue;
                                    }
                                    tp.val = GetDoubleVal(tp.val);
                                    tp.id = dr5["id"].ToString();

                                    // A value is kept when no Filter is set or the Filter does not
                                    // reject it.
                                    if (Filter == null || !Filter.IsFiltered(tp.val))
                                        tts2.vals.Add(tp);
                                }
                                tts2.result = "Ok";
                                return tts2;
                            }
                            break;
                        // Point at or before From with enough satellites, a latitude and
                        // non-negative output, falling back to a negative-marker row. Returns null
                        // when neither exists, and only time and coordinates are filled.
                        case "prevgpsinfo":
                            try
                            {
                                List<string> cols7 = new List<string>();
                                cols7.Add("p_time");
                                cols7.Add(this.InSensLat.sensor_sys_name);
                                cols7.Add(this.InSensLon.sensor_sys_name);
                                DataRow dr7 = worker.SelectRow("f_d_" + this.object_id, cols7, "p_time<=" + worker.GetDateTime(From) + 
                                    " and " + this.InSensSat.sensor_sys_name + ">=" + this.const_minsat +
                                    " and " + this.InSensLat.sensor_sys_name + " is not null and " + this.OutSensorName + ">=0", "p_time", false, "");
                                GPSinfo gpsinfo = null;
                                if (dr7 == null)
                                {
                                    dr7 = worker.SelectRow("f_d_" + this.object_id, cols7, "p_time<=" + worker.GetDateTime(From) +
                                        " and " + this.InSensSat.sensor_sys_name + "<0 and " + this.InSensLat.sensor_sys_name + " is not null", "p_time", true, "");
                                }
                                if (dr7 != null)
                                {
                                    gpsinfo = new GPSinfo();
                                    gpsinfo.time = Convert.ToDateTime(dr7["p_time"]);
                                    string val = dr7[this.InSensLat.sensor_sys_name].ToString();
                                    if (!String.IsNullOrEmpty(val)) gpsinfo.lat = Math.Round(WebStatic.StrToDbl(val), 5);
                                    val = dr7[this.InSensLon.sensor_sys_name].ToString();
                                    if (!String.IsNullOrEmpty(val)) gpsinfo.lon = Math.Round(WebStatic.StrToDbl(val), 5);
                                }
                                return gpsinfo;
                            }
                            catch (Exception ex)
                            {
                                worker.AddError("f_sensor_gps GetSensorData prevgpsinfo, sensor_id=" + this.sensor_id, ex);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    worker.AddError("f_sensor_gps GetSensorData, sensor_id=" + this.sensor_id +
                        ", From=" + worker.GetDateTime(From) + ", To=" + worker.GetDateTime(To) + ", param=" + _param, ex);
                }
                // Reached for unknown parameters, for break paths and after caught errors.
                return base.GetSensorData(From, To, _param);
            }
            finally
            {
                // Restores the caller's culture on every exit, including returns from inside the
                // switch.
                System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }
        /// <summary>
        /// Fills a stop point's coordinates from the data row at exactly its time. Nothing changes
        /// if no row exists, and errors are logged.
        /// </summary>
        [Obsolete("Warning. See!", true)]
        private void getLatLonByTime(ref StopPoint sp)
        {
            try
            {
                DataRow dra2 = worker.SelectRow("f_d_" + this.object_id, new List<string>() { this.InSensLat.sensor_sys_name, this.InSensLon.sensor_sys_name },
                                    "p_time=" + worker.GetDateTime(sp.dt), "p_time", true, "");
                if (dra2 != null)
                {
                    var ci = new System.Globalization.CultureInfo("ru-RU");
                    ci.NumberFormat.NumberDecimalSeparator = ".";
                    sp.lat = WebStatic.StrToDbl(dra2[this.InSensLat.sensor_sys_name]);
                    sp.lon = WebStatic.StrToDbl(dra2[this.InSensLon.sensor_sys_name]);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("f_sensor_gps getLatLonByTime, sensor_id=" + this.sensor_id, ex);
            }
        }
        /// <summary>
        /// Raises a negative value of this sensor to 0, so a -1 marker becomes 0.
        /// </summary>
        public static void fixParamDval(FMWork w, ref OIdynamic oi, ref WebSimpleObjectSensors wsos, ulong sid)
        {
            WebSimpleSensor wss = wsos.getSensor(sid);
            if (wss.val < 0) wss.val = 0;
        }
        /// <summary>
        /// Deletes this sensor's rows from f_sensor_stops in the range before the base clears its
        /// own data.
        /// </summary>
        public override void NullOutData(DateTime From, DateTime To)
        {
            worker.Delete("f_sensor_stops", String.Format("p_time>={0} AND p_time<={1} AND sensor_id={2}",
                worker.GetDateTime(From), worker.GetDateTime(To), this.sensor_id), "");
            base.NullOutData(From, To);
        }
        /// <summary>
        /// Returns the base value for a data row only when it is a valid double with at least
        /// const_minsat satellites and the row's output is neither an empty string nor negative. A
        /// DBNull output still passes, an empty output column name gives NaN, and any error gives
        /// NaN.
        /// </summary>
        [Obsolete("Warning. See!", true)]
        public override double GetSensorData(DataRow dr)
        {
            try
            {
                double r = base.GetSensorData(dr);
                if (!SensorManager.IsValidDoubleValue(r)) return r;
                if (r < const_minsat) return double.NaN;
                string outputname = this.OutSensorName;
                if (String.IsNullOrEmpty(outputname)) return double.NaN;
                if (!Convert.IsDBNull(dr[outputname]))
                {
                    string pr = dr[outputname].ToString();
                    if (String.IsNullOrEmpty(pr)) return double.NaN;
                    double ppr = WebStatic.StrToDbl(pr);
                    if (ppr < 0) return double.NaN;
                }
                return r;
            }
            catch (Exception ex)
            {
                worker.AddError("FsensorGPS GetSensorData DataRow", ex);
            }
            return double.NaN;
        }
        private void NewPointOfRepStops()
        {
        }
    }
}
