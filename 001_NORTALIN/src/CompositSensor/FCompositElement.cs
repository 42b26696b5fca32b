/*
 * Represents one element of a composite sensor expression: a sensor comparison, a zone or
 * control-zone membership test, a bracket, or a logical operator. Rows come from
 * f_composit_element through LoadBySensorId and Parse. The caller then attaches the backing
 * sensors and zones to the public fields. Either LoadLastInputValue/LoadInputValueByTime (from
 * stored history) or CalcNewData (from fresh sensor readings) fills currentSensorValue and
 * currentTime. GetStringValue renders that value with the operator and threshold, and GetGraph
 * builds a time series. Zone tests always yield 1 or 0. GetCopy and GetClone duplicate the stored
 * configuration only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web;
using System.Runtime.Serialization;

using NORTALIN.Sensors;
using NORTALIN.Web;

namespace NORTALIN.CompositSensor
{
    [DataContract]
    public class FCompositElement
    {
        public static string tableName = "f_composit_element";
        /// <summary>
        /// Gates the AddDebug calls in LoadLastSensorValue; with false, the early returns there
        /// leave no trace.
        /// </summary>
        bool debug = false;

        /// <summary>
        /// Not a DataMember itself; it is serialized through the operation property as its integer
        /// code.
        /// </summary>
        public FCompositActionType actionType;
        /// <summary>
        /// Packs pid and sid as "pid-sid", e.g. pid 3 and sid 17 give "3-17". The setter splits on
        /// '-': any string that does not give exactly two parts, such as "5" or "1-2-3", resets
        /// both ids to 0. Two non-numeric parts make Convert.ToUInt64 throw FormatException.
        /// </summary>
        [DataMember]
        public string sensorId
        {
            get
            {
                return pid.ToString() + "-" + sid.ToString();
            }
            set
            {
                string[] spl = value.Split('-');
                if (spl.Length == 2)
                {
                    pid = Convert.ToUInt64(spl[0]);
                    sid = Convert.ToUInt64(spl[1]);
                }
                else
                {
                    pid = 0;
                    sid = 0;
                }
            }
        }
        [DataMember]
        public ulong zoneId { get; set; }
        [DataMember]
        public ulong controlZoneId { get; set; }
        /// <summary>
        /// Exposes actionType as the decimal string of its enum value. The setter converts back
        /// with Convert.ToInt32, so a null string becomes 0 and non-numeric text throws
        /// FormatException.
        /// </summary>
        [DataMember]
        public string operation
        {
            get
            {
                return Convert.ToInt32(actionType).ToString();
            }
            set
            {
                actionType = (FCompositActionType)Convert.ToInt32(value);
            }
        }
        [DataMember]
        public string value { get; set; }
        [DataMember]
        public FCompositElementType elType { get; set; }
        /// <summary>
        /// pid is matched against Fsensor.protocol_sensor_id and sid against Fsensor.Sensor_id, as
        /// GetCopy shows.
        /// </summary>
        public ulong pid;
        public ulong sid;

        /// <summary>
        /// Uses "if not exists", so calling it again on an existing table changes nothing. num
        /// orders the elements of one composite, and the composit_id index serves the lookup in
        /// LoadBySensorId. Parse reads every column except num and composit_id.
        /// </summary>
        public static void CreateTable(FMWork worker)
        {
            string sql = string.Format("create table if not exists {0}(" +
                "composit_id BIGINT(20) NOT NULL," +
                "pid BIGINT(20) NOT NULL DEFAULT '0'," +
                "sid BIGINT(20) NOT NULL DEFAULT '0'," +
                "zone_id BIGINT(20) NOT NULL DEFAULT '0'," +
                "control_zone_id BIGINT(20) NOT NULL DEFAULT '0'," +
                "operation TINYINT UNSIGNED NOT NULL," +
                "val VARCHAR(50) NOT NULL," +
                "num TINYINT UNSIGNED NOT NULL," +
                "element_type TINYINT UNSIGNED NULL DEFAULT NULL, INDEX composit_id(composit_id)" +
                ") CHARACTER SET=utf8", tableName);
            worker.Execute(sql);
        }

        /// <summary>
        /// Maps an operator or bracket to its expression text; any enum value not listed yields "".
        /// </summary>
        public static string GetActionString(FCompositActionType action)
        {
            string ret = "";
            switch (action)
            {
                case FCompositActionType.And: ret = "and"; break;
                case FCompositActionType.Equals: ret = "="; break;
                case FCompositActionType.Greater: ret = ">"; break;
                case FCompositActionType.GreaterEquals: ret = ">="; break;
                case FCompositActionType.LeftBracket: ret = "("; break;
                case FCompositActionType.Lower: ret = "<"; break;
                case FCompositActionType.LowerEquals: ret = "<="; break;
                case FCompositActionType.NotEquals: ret = "<>"; break;
                case FCompositActionType.Or: ret = "or"; break;
                case FCompositActionType.RightBracket: ret = ")"; break;
            }
            return ret;
        }

        /// <summary>
        /// Result of the last successful load or CalcNewData. For zone and control-zone elements it
        /// is 1 (inside/alarm) or 0. currentTime stays DateTime.MinValue until a load succeeds.
        /// </summary>
        public double currentSensorValue = 0;
        public DateTime currentTime = DateTime.MinValue;

        /// <summary>
        /// Bracket and Operand elements render only their symbol. Data elements render current
        /// value, operator and stored threshold; a value of 12.5 with Greater and value "10" gives
        /// doubleToStr's text of 12.5 followed by "&gt;10". Any other elType gives "".
        /// </summary>
        public string GetStringValue()
        {
            string ret = "";
            switch (elType)
            {
                case FCompositElementType.Bracket: ret = GetActionString(actionType); break;
                case FCompositElementType.Operand: ret = GetActionString(actionType); break;
                case FCompositElementType.Sensor: ret = string.Format("{0}{1}{2}", WebStatic.doubleToStr(currentSensorValue), GetActionString(actionType), value); break;
                case FCompositElementType.Zone: ret = string.Format("{0}{1}{2}", WebStatic.doubleToStr(currentSensorValue), GetActionString(actionType), value); break;
                case FCompositElementType.ControlZone: ret = string.Format("{0}{1}{2}", WebStatic.doubleToStr(currentSensorValue), GetActionString(actionType), value); break;
            }

            return ret;
        }

        /// <summary>
        /// A null row gives null. Any conversion failure is rethrown to the caller, and
        /// LoadBySensorId catches it. The attached sensors, zones and current values are left at
        /// their defaults.
        /// </summary>
        public static FCompositElement Parse(System.Data.DataRow row)
        {
            if (row == null) return null;
            try
            {
                FCompositElement ec = new FCompositElement();
                ec.actionType = (FCompositActionType)Convert.ToInt32(row["operation"]);
                ec.elType = (FCompositElementType)Convert.ToInt32(row["element_type"]);
                ec.pid = Convert.ToUInt64(row["pid"]);
                ec.sid = Convert.ToUInt64(row["sid"]);
                ec.value = row["val"].ToString();
                ec.zoneId = Convert.ToUInt64(row["zone_id"]);
                ec.controlZoneId = Convert.ToUInt64(row["control_zone_id"]);
                return ec;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Selects rows with composit_id equal to the given id, ordered by num. A null table gives
        /// an empty list. An exception is logged, and the elements parsed before it are still
        /// returned.
        /// </summary>
        public static List<FCompositElement> LoadBySensorId(FMWork worker, ulong sensorId)
        {
            List<FCompositElement> ret = new List<FCompositElement>();
            try
            {
                System.Data.DataTable t = worker.SelectTable(tableName, "composit_id=" + sensorId.ToString(), "num", true, false);
                if (t == null) return ret;

                foreach (System.Data.DataRow row in t.Rows)
                {
                    FCompositElement ce = Parse(row);
                    if (ce != null) ret.Add(ce);
                }
            }
            catch (Exception e)
            {
                worker.AddError("LoadBySensorId in FCompositElement", e);
            } 
            return ret;
        }

        /// <summary>
        /// None of these references are set here; callers must assign them before loading values.
        /// latSens and lonSens are read only by CalcNewData. gpsSens is used by the history loads,
        /// GetGraph and NullOutData.
        /// </summary>
        public Fsensor InSens = null;

        public geoZones.fmGeoZone zone = null;
        public geoZones.fmGeoZoneControl controlZone = null;
        public Fsensor gpsSens = null;

        public Fsensor latSens = null;
        public Fsensor lonSens = null;

        /// <summary>
        /// Evaluates at the current UTC time; Bracket and Operand elements do nothing.
        /// </summary>
        public void LoadLastInputValue(FMWork worker)
        {
            switch (elType)
            {
                case FCompositElementType.Sensor: LoadLastSensorValue(worker, DateTime.UtcNow); break;
                case FCompositElementType.Zone: LoadLastZoneValue(worker, DateTime.UtcNow); break;
                case FCompositElementType.ControlZone: LoadLastControlZoneValue(worker, DateTime.UtcNow); break;
            }
        }

        public void LoadInputValueByTime(FMWork worker, DateTime dt)
        {
            switch (elType)
            {
                case FCompositElementType.Sensor: LoadLastSensorValue(worker, dt); break;
                case FCompositElementType.Zone: LoadLastZoneValue(worker, dt); break;
                case FCompositElementType.ControlZone: LoadLastControlZoneValue(worker, dt); break;
            }
        }

        /// <summary>
        /// Queries "lastsensorstate" with from and to both set to dt. Each early return keeps the
        /// previous currentSensorValue and currentTime.
        /// </summary>
        void LoadLastSensorValue(FMWork worker, DateTime dt)
        {
            if (InSens == null) { if (debug) worker.AddDebug("InSens == null", sensorId); return; }
            object so = InSens.GetSensorData(dt, dt, "lastsensorstate");
            if (so == null) { if (debug) worker.AddDebug("InSens.GetSensorData == null", sensorId); return; }
            // Unboxing cast: any result that is not a KeyValuePair<DateTime, double> throws
            // InvalidCastException. The pair is written into both the sensor (LastTime/TekValue)
            // and this element.
            var pair = (KeyValuePair<DateTime, double>)so;
            InSens.LastTime = pair.Key;
            InSens.TekValue = pair.Value;
            currentSensorValue = pair.Value;
            currentTime = pair.Key;
        }

        void LoadLastZoneValue(FMWork worker, DateTime dt)
        {
            if (gpsSens == null) return;
            if (zone == null) return;
            GPSinfo gi = gpsSens.GetSensorData(dt, dt, "prevgpsinfo") as GPSinfo;
            if (gi == null) return;
            // A fix at exactly 0,0 is treated as no position, so the previous value is kept.
            if (gi.lat == 0 && gi.lon == 0) return;
            currentSensorValue = zone.pointIntoZone(gi.lat, gi.lon) ? 1 : 0;
            currentTime = gi.time;
        }

        void LoadLastControlZoneValue(FMWork worker, DateTime dt)
        {
            if (gpsSens == null) return;
            if (controlZone == null) return;
            GPSinfo gi = gpsSens.GetSensorData(dt, dt, "prevgpsinfo") as GPSinfo;
            if (gi == null) return;
            if (gi.lat == 0 && gi.lon == 0) return;
            // Uses the IsAlarm overload that takes the worker; CalcNewData uses the overload that
            // takes GeoZonesWithData.
            currentSensorValue = controlZone.IsAlarm(worker, gi.lat, gi.lon) ? 1 : 0;
            currentTime = gi.time;
        }

        /// <summary>
        /// Live evaluation: returns true when the element took a new value, and also for Bracket
        /// and Operand, whose ret stays true. Zone types need fresh data from both lat and lon
        /// sensors. currentTime is the passed time, not a time read from the sensor. Any exception,
        /// such as an unassigned latSens or zone, makes the result false and leaves the value as it
        /// was.
        /// </summary>
        public bool CalcNewData(DateTime time)
        {
            try
            {
                bool ret = true;
                switch (elType)
                {
                    case FCompositElementType.Sensor:
                        // Unlike the zone branches, a missing sensor is checked explicitly here.
                        if (InSens == null) return false;
                        if (InSens.newData)
                        {
                            currentSensorValue = InSens.getValue();
                            currentTime = time;
                        }
                        else
                            ret = false;
                        break;
                    case FCompositElementType.Zone:
                        if (latSens.newData && lonSens.newData)
                        {
                            double lat = latSens.getValue();
                            double lon = lonSens.getValue();
                            currentSensorValue = zone.pointIntoZone(lat, lon) ? 1 : 0;
                            currentTime = time;
                        }else
                            ret = false;
                        break;
                    case FCompositElementType.ControlZone:
                        if (latSens.newData && lonSens.newData)
                        {
                            double lat = latSens.getValue();
                            double lon = lonSens.getValue();
                            currentSensorValue = controlZone.IsAlarm(lat, lon, controlZone.GeoZonesWithData) ? 1 : 0;
                            currentTime = time;
                        }
                        else
                            ret = false;
                        break;
                }
                return ret;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sensor elements ask the sensor for a "graph" series with the time zone appended. Zone
        /// elements replay every "trackfull" point through the zone test, giving a 1/0 point per
        /// track point. Brackets, operands and a null track give null.
        /// </summary>
        public FCompositElementGraphData GetGraph(FMWork worker, DateTime from, DateTime to, double timeZone)
        {
            ApiParamValues vals = null;
            switch (elType)
            {
                case FCompositElementType.Sensor: vals = (ApiParamValues)InSens.GetSensorData(from, to, "graph;dtz=" + timeZone.ToString() ); break;
                case FCompositElementType.Zone: 
                    ApiTrack trck = (ApiTrack)gpsSens.GetSensorData(from, to, "trackfull");
                    if (trck != null)
                    {
                        vals = new ApiParamValues();
                        foreach (TrackPoint tp in trck.coords)
                        {
                            vals.vals.Add(new ValuePoint() { time = tp.dt, val = zone.pointIntoZone(tp.lat, tp.lon) ? 1 : 0 });
                        }
                    }
                    break;
                case FCompositElementType.ControlZone:
                    ApiTrack trck2 = (ApiTrack)gpsSens.GetSensorData(from, to, "trackfull");
                    if (trck2 != null)
                    {
                        vals = new ApiParamValues();
                        foreach (TrackPoint tp in trck2.coords)
                        {
                            vals.vals.Add(new ValuePoint() { time = tp.dt, val = controlZone.IsAlarm(worker, tp.lat, tp.lon) ? 1 : 0 });
                        }
                    }
                    break;
            }
            if (vals == null) return null;
            FCompositElementGraphData ret = new FCompositElementGraphData() { element = this };
            foreach (ValuePoint vp in vals.vals)
            {
                FCompositSensorsGraphPoint csgp = new FCompositSensorsGraphPoint() { time = vp.time, val = vp.val };
                ret.points.Add(csgp);
                // Keyed by time: points with equal times all stay in points, but pointsHash keeps
                // only the last one.
                ret.pointsHash[vp.time] = csgp;
            }
            return ret;
        }

        /// <summary>
        /// Forwards to the backing sensor; zone and control-zone elements both clear gpsSens.
        /// </summary>
        public void NullOutData(DateTime From, DateTime To)
        {
            switch (elType)
            {
                case FCompositElementType.Sensor: InSens.NullOutData(From, To); break;
                case FCompositElementType.Zone: gpsSens.NullOutData(From, To); break;
                case FCompositElementType.ControlZone: gpsSens.NullOutData(From, To); break;
            }
        }

        /// <summary>
        /// Remaps a Sensor element onto allSensNew. If the same pid/sid exist there, the clone
        /// keeps them. Otherwise the current sensor with those ids is found and matched by
        /// sensor_sys_name, then by sensor_sys_name_simple. If nothing matches, or no current
        /// sensor exists (the lambdas then return false), ids become 0, shown as "0-0". Other
        /// element types are cloned unchanged.
        /// </summary>
        public FCompositElement GetCopy(List<Fsensor> allSensCurrent, List<Fsensor> allSensNew)
        {
            if (this.elType != FCompositElementType.Sensor)
                return this.GetClone();

            Fsensor newSens = allSensNew.FirstOrDefault(x => x.Sensor_id == sid && x.protocol_sensor_id == pid);
            if (newSens != null)
                return this.GetClone();

            Fsensor curr = allSensCurrent.FirstOrDefault(x => x.Sensor_id == sid && x.protocol_sensor_id == pid);
            newSens = allSensNew.FirstOrDefault(x => curr != null && x.sensor_sys_name == curr.sensor_sys_name);
            if (newSens != null)
            {
                FCompositElement ret = this.GetClone();
                ret.sid = newSens.Sensor_id;
                ret.pid = newSens.protocol_sensor_id;
                return ret;
            }

            newSens = allSensNew.FirstOrDefault(x => curr != null && x.sensor_sys_name_simple == curr.sensor_sys_name_simple);
            if (newSens != null)
            {
                FCompositElement ret = this.GetClone();
                ret.sid = newSens.Sensor_id;
                ret.pid = newSens.protocol_sensor_id;
                return ret;
            }

            FCompositElement r = this.GetClone();
            r.sid = 0;
            r.pid = 0;
            return r;
        }

        /// <summary>
        /// Copies only the configured fields. Attached sensors, zones and current values keep their
        /// defaults, so the caller must attach them again. sensorId rebuilds pid and sid from the
        /// "pid-sid" string.
        /// </summary>
        public FCompositElement GetClone()
        {
            FCompositElement ret = new FCompositElement();
            ret.actionType = this.actionType;
            ret.elType = this.elType;
            ret.operation = this.operation;
            ret.sensorId = this.sensorId;
            ret.zoneId = this.zoneId;
            ret.controlZoneId = this.controlZoneId;
            ret.value = this.value;
            return ret;
        }
    }
}
