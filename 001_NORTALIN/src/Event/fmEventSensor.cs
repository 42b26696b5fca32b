/*
 * Defines a threshold rule that ties an fmEvent to one sensor through a row in f_events_sensors
 * holding event_id, sensor_id, lim and ratio. IsOverlimit applies the rule to one value.
 * getAlarmsList turns a time series into alarm intervals. getEventStatus and commitEvent read and
 * close the rule's open sensor alarms in f_alarms. Save, Update and Delete write the row and then
 * mark the sensor's owning object as changed. Failures are logged through AddError and give 0 or
 * null.
 */
using System;
using System.Collections.Generic;

using NORTALIN.Base;
using NORTALIN.Web;
using NORTALIN.Alarms;
using NORTALIN.Sensors;

namespace NORTALIN.Event
{
    [Serializable]
    public class fmEventSensor
    {
        ulong uid = 0;
        fmEvent evnt = new fmEvent();
        ulong sensor_id = 0;
        double limit = 0;
        /// <summary>
        /// Chooses the comparison in IsOverlimit: Larger, Less, or exact equality for any other
        /// value.
        /// </summary>
        fmEventRatio ratio;

        public ulong Uid { get { return uid; } set { this.uid = value; } }
        public fmEvent Event { get { return evnt; } set { this.evnt = value; } }
        /// <summary>
        /// Read-only: only Save, Parse and LoadById set it.
        /// </summary>
        public ulong Sensor_id { get { return sensor_id; } }
        public double Limit { get { return limit; } set { this.limit = value; } }
        public fmEventRatio Ratio { get { return ratio; } set { this.ratio = value; } }

        public fmEventSensor()
        {
        }

        public fmEventSensor(fmEvent _Event, double lim, fmEventRatio _ratio)
        {
            this.Event = _Event;
            this.limit = lim;
            this.ratio = _ratio;
        }

        /// <summary>
        /// Returns the new events_sensors_id from InsertAndLastId but does not store it in uid. The
        /// owning object is looked up from f_sensors after the insert.
        /// </summary>
        public ulong Save(FMWork worker, ulong _sensor_id)
        {
            try
            {
                this.sensor_id = _sensor_id;
                ulong ret = 0;

                ret = worker.InsertAndLastId("f_events_sensors", new List<string>() { "event_id", "sensor_id", "lim", "ratio" }, new List<string>() { this.Event.Event_id.ToString(), this.sensor_id.ToString(), WebStatic.doubleToStr(this.limit), Convert.ToInt32(this.ratio).ToString() });
                WebStatic.setObjectLastChange(worker, Convert.ToUInt64(worker.SelectField("f_sensors", "object_id", "sensor_id=" + _sensor_id.ToString())));
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("Save() in fmEventSensor.cs", e);
                return 0;
            }
        }

        /// <summary>
        /// After updating the rule, commitEvent closes every alarm of this rule that is still open,
        /// so an edited rule starts with no open interval. sensor_id itself is not rewritten.
        /// </summary>
        public int Update(FMWork worker, ulong _sensor_id)
        {
            try
            {
                ulong obj_uid = Convert.ToUInt64(worker.SelectField("f_sensors", "object_id", "sensor_id=" + _sensor_id.ToString()));

                int ret = worker.UpdateWhere("f_events_sensors",
                    new List<string>() { "event_id", "lim", "ratio" },
                    new List<string>() { this.Event.Event_id.ToString(), WebStatic.doubleToStr(this.limit), Convert.ToInt32(this.ratio).ToString() },
                    "events_sensors_id=" + this.Uid.ToString());

                this.commitEvent(worker, obj_uid);
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("Update() in fmEventSensor.cs", e);
                return 0;
            }
        }

        public int Delete(FMWork worker)
        {
            try
            {
                worker.Delete("f_alarms", string.Format("sens_event_id={0} and atype={1}", this.uid, (int)fmAlarmTypeEnum.sensor));
                // The owning object is read through a join on this row, so it must run before the
                // row is deleted below.
                string obj_uid = worker.SelectField(new List<string>() { "f_events_sensors as es", "f_sensors as s" }, "s.object_id", "es.sensor_id=s.sensor_id and es.events_sensors_id=" + this.uid);

                int r = worker.Delete("f_events_sensors", string.Format("events_sensors_id={0}", this.uid));
                WebStatic.setObjectLastChange(worker, Convert.ToUInt64(obj_uid));
                return r;
            }
            catch (Exception e)
            {
                worker.AddError("Delete() in fmEventSensor.cs", e);
                return 0;
            }
        }

        /// <summary>
        /// With a non-empty allEvents the event is found in memory by getEvent, which saves one
        /// f_events query per row. Otherwise it is loaded from the database.
        /// </summary>
        public static fmEventSensor Parse(FMWork worker, System.Data.DataRow row, List<fmEvent> allEvents = null)
        {
            try
            {
                fmEventSensor evSens = new fmEventSensor();
                if (allEvents == null || allEvents.Count == 0)
                    evSens.Event = fmEvent.Parse(worker, worker.SelectRow("f_events", "event_id=" + row["event_id"].ToString()));
                else
                    evSens.Event = fmEvent.getEvent( Convert.ToUInt64(row["event_id"]), allEvents );

                evSens.uid = Convert.ToUInt64(row["events_sensors_id"]);
                evSens.sensor_id = Convert.ToUInt64(row["sensor_id"]);
                evSens.limit = Convert.ToDouble(row["lim"]);
                evSens.ratio = (fmEventRatio)Convert.ToInt32(row["ratio"]);
                return evSens;
            }
            catch (Exception e)
            {
                worker.AddError("Parse() in fmEventSensor.cs", e);
                return null;
            }
        }

        /// <summary>
        /// Same mapping as Parse, always querying f_events; a missing row gives null.
        /// </summary>
        public static fmEventSensor LoadById(FMWork worker, ulong evenSensorId)
        {
            try
            {
                System.Data.DataRow row = worker.SelectRow("f_events_sensors", "events_sensors_id=" + evenSensorId.ToString());
                if (row == null) return null;

                fmEventSensor evSens = new fmEventSensor();
                evSens.Event = fmEvent.Parse(worker, worker.SelectRow("f_events", "event_id=" + row["event_id"].ToString()));
                evSens.uid = Convert.ToUInt64(row["events_sensors_id"]);
                evSens.sensor_id = Convert.ToUInt64(row["sensor_id"]);
                evSens.limit = Convert.ToDouble(row["lim"]);
                evSens.ratio = (fmEventRatio)Convert.ToInt32(row["ratio"]);

                return evSens;
            }
            catch (Exception e)
            {
                worker.AddError("LoadById() in fmEventSensor.cs", e);
                return null;
            }
        }

        /// <summary>
        /// Larger and Less are strict comparisons; any other ratio requires exact equality. With
        /// limit 10, Larger gives true for 10.5 and false for 10, and Less gives true for 9.9. The
        /// catch returns true.
        /// </summary>
        public bool IsOverlimit(double value)
        {
            try
            {
                if (this.ratio == fmEventRatio.Larger)
                {
                    if (value > this.limit) return true;
                }
                else if (this.ratio == fmEventRatio.Less)
                {
                    if (value < this.limit) return true;
                }
                else
                {
                    if (value == this.limit) return true;
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Shares its name with the overload below that also filters by event id, but this one
        /// returns raw ids, not parsed rules.
        /// </summary>
        public static List<ulong> getEventsSensorsBySensorId(FMWork worker, ulong sensor_id)
        {
            try
            {
                List<ulong> ret = new List<ulong>();
                List<string> son = worker.SelectList("f_events_sensors", "events_sensors_id", "sensor_id=" + sensor_id);
                for (int i = 0; i < son.Count; i++) ret.Add(Convert.ToUInt64(son[i]));
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("getEventsSensorsBySensorId() in fmEventSensor.cs", e);
                return null;
            }
        }

        public static List<fmEventSensor> getEventsSensorsParsedBySensorId(FMWork worker, ulong sensor_id)
        {
            try
            {
                List<fmEventSensor> ret = new List<fmEventSensor>();
                System.Data.DataTable son = worker.SelectTable("f_events_sensors", "sensor_id=" + sensor_id);
                for (int i = 0; i < son.Rows.Count; i++)
                {
                        fmEventSensor evSens = fmEventSensor.Parse(worker, son.Rows[i]);
                        if (evSens != null) ret.Add(evSens);
                }
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("getEventsSensorsParsedBySensorId() in fmEventSensor.cs", e);
                return null;
            }
        }

        public static List<fmEventSensor> getEventsSensorsBySensorId(FMWork worker, ulong sensor_id, ulong event_id)
        {
            try
            {
                List<fmEventSensor> ret = new List<fmEventSensor>();
                System.Data.DataTable son = worker.SelectTable("f_events_sensors", "sensor_id=" + sensor_id + " and event_id=" + event_id);
                for (int i = 0; i < son.Rows.Count; i++)
                {
                    fmEventSensor evSens = fmEventSensor.Parse(worker, son.Rows[i]);
                    if (evSens != null) ret.Add(evSens);
                }
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("getEventsSensorsBySensorId() in fmEventSensor.cs", e);
                return null;
            }
        }

        /// <summary>
        /// Walks the values in order. Consecutive over-limit points inside the event's worked time
        /// form one alarm, with atime at the first point. The first point that is not over the
        /// limit (or lies outside the worked time) closes the alarm, and its time becomes ztime.
        /// For example, Larger 10 with values 11, 12, 9 at t1, t2, t3 gives one alarm from t1 to
        /// t3.
        /// </summary>
        public List<fmAlarm> getAlarmsList(ApiParamValues vals, FObject obj, Fsensor sens, FMAclient fma)
        {
            List<fmAlarm> ret = new List<fmAlarm>();
            fmAlarm toSave = null;
            if (vals == null || vals.vals.Count == 0) return ret;
            
            for (int i = 0; i < vals.vals.Count; i++)
            {
                bool esisWorked = false;
                if (this.Event.isWorkedTime(obj, vals.vals[i].time))
                {
                    esisWorked = IsOverlimit(vals.vals[i].val);
                }

                if (esisWorked)
                {
                    if (toSave == null)
                    {
                        toSave = new fmAlarm();
                        toSave.alarmType = fmAlarmTypeEnum.sensor;
                        toSave.atime = vals.vals[i].time;
                        toSave.objName = obj.object_name;
                        toSave.oid = obj.oid;
                        toSave.prior = Convert.ToUInt32(this.Event.Crit);
                        toSave.sensName = sens.SensorName;
                        toSave.sensorId = sens.Sensor_id;
                        toSave.ztime = vals.vals[i].time;
                        toSave.alText = this.Event.Name;
                    }
                    else
                        toSave.ztime = vals.vals[i].time;
                }
                else
                {
                    if (toSave != null)
                    {
                        toSave.ztime = vals.vals[i].time;

                        // An address is added only to closed alarms, when fma is given and the
                        // object has a "gps" sensor. It uses the first GPS fix between atime and
                        // ztime.
                        if (fma != null)
                        {
                            Fsensor gpsSen = obj.sensorManager.getSensor("gps");
                            if (gpsSen != null)
                            {
                                GPSinfo _gi = (GPSinfo)gpsSen.GetSensorData(toSave.atime, toSave.ztime, "firstgpsinfo");
                                if (_gi != null)
                                {
                                    toSave.address = fma.getAddress(_gi.lat, _gi.lon);
                                }
                            }
                        }

                        ret.Add(toSave);
                    }
                    toSave = null;
                }
            }
            // An alarm still open at the end is added without an address; its ztime is the last
            // over-limit point.
            if (toSave != null) ret.Add(toSave);
            return ret;
        }

        public bool isCurrentOpened(FMWork worker)
        {
            return (getEventStatus(worker) == 1);
        }

        public bool isWasClosed(FMWork worker)
        {
            return (getEventStatus(worker) == 2);
        }

        /// <summary>
        /// Sets ztime and g_time to the current UTC time on this rule's sensor alarms that have no
        /// ztime yet.
        /// </summary>
        public void commitEvent(FMWork worker, ulong obj_uid)
        {
            worker.UpdateWhere("f_alarms", new List<string>() { "ztime", "g_time" }, new List<string>() { worker.GetDateTime(DateTime.UtcNow), worker.GetDateTime(DateTime.UtcNow) }, string.Format("sens_event_id={0} and atype={1} and ztime is null", this.Uid, (int)fmAlarmTypeEnum.sensor));
            WebStatic.setObjectLastChange(worker, obj_uid);
        }

        /// <summary>
        /// Reads one f_alarms row of this rule, chosen by ordering on uid. The result is 0 when no
        /// alarm exists, 1 when that row has an empty ztime (still open), and 2 when it is closed.
        /// </summary>
        public int getEventStatus(FMWork worker)
        {
            System.Data.DataRow row = worker.SelectRow("f_alarms", new List<string>() { "uid", "ztime" }, string.Format("sens_event_id={0} and atype={1}", this.Uid, (int)fmAlarmTypeEnum.sensor), "uid", false);
            if (row == null) return 0;//event not asked
            if (String.IsNullOrEmpty(row["ztime"].ToString())) return 1;//event currently opened
            return 2;//event was opened and closed yet
        }
    }
}
