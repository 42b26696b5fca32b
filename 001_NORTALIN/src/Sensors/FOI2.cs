/*
 * Collects sensor readings for one object and either passes each one straight to the FMWork worker
 * or, in buffered mode, keeps the latest time, value and text per sensor id in SensorsFOIs and
 * writes them later as one packed row. The Add2foi overloads and Add2foiST(oid, sid, st) fill the
 * buffer. Add2foi(dt) and Add2foiST() flush it, but only when check4newData finds a newer
 * timestamp, a changed status or a change in the lowest status. ParseState reads a packed row back
 * into the buffer. Both flush methods share the newValue flags, and each check clears them.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using NORTALIN.Web; 

namespace NORTALIN.Sensors
{
    public class FOI2
    {
        FMWork worker;
        /// <summary>
        /// When true every write goes straight to the worker and both flush methods return at once;
        /// when false readings are buffered in SensorsFOIs.
        /// </summary>
        bool as_foi_1 = true;
        ulong object_id = 0;
        /// <summary>
        /// Lowest sensor status stored by the last Add2foiST(); check4newData compares the current
        /// minimum against it to detect a status change.
        /// </summary>
        uint object_status = 0;
        /// <summary>
        /// Position entry kept apart from the per-sensor entries; Add2foi(dt) sends its age and
        /// text as a separate argument.
        /// </summary>
        sensor_foi gps_foi = new sensor_foi();

        /// <summary>
        /// Keyed by boxed ulong sensor id; id 0 holds the object itself, which is left out of the
        /// value list but counted for status.
        /// </summary>
        public Hashtable SensorsFOIs = new Hashtable();

        /// <summary>
        /// Time of the last movement change; Add2foi(dt) writes its age in seconds, and ParseState
        /// rebuilds the time from that age.
        /// </summary>
        DateTime FOImovementDT = DateTime.MinValue;
        string move_info = "0";
        string FOImovement = "0";

        public FOI2(FMWork _worker, bool work_as_foi_1, ulong _object_id)
        {
            object_id = _object_id;
            as_foi_1 = work_as_foi_1;
            worker = _worker;
        }

        #region записать данные

        internal void Add2foi(ulong oid, ulong sid, uint sensor_type_id, DateTime dt, double val)
        {
            // Readings that fail the validity check are dropped before either path.
            if (!SensorManager.IsValidDoubleValue(val)) return;

            // Id 0 goes to the worker even in buffered mode, so object-level values are written
            // immediately.
            if (as_foi_1 || sid == 0)
                worker.Add2foi(oid, sid, sensor_type_id, dt, val);
            else
            {
                // Setting dt marks the entry as new only when the time moves forward, so a
                // repeated timestamp does not trigger a flush.
                sensor_foi t = getSensorFOI(sid);
                t.dt = dt;
                t.val = val;
            }
        }

        internal void Add2foi(ulong oid, ulong sid, uint sensor_type_id, DateTime dt, string tval)
        {
            if (as_foi_1) worker.Add2foi(oid, sid, sensor_type_id, dt, tval);
            else
            {
                sensor_foi t = getSensorFOI(sid);
                t.dt = dt;
                t.tval = tval;
            }
        }

        internal void Add2foi(ulong oid, ulong sid, uint sensor_type_id, DateTime dt)
        {
            if (as_foi_1) worker.Add2foi(oid, sid, sensor_type_id, dt);
            else
            {
                sensor_foi t = getSensorFOI(sid);
                t.dt = dt;
            }
        }

        internal void Add2foi(ulong oid, ulong sid, uint sensor_type_id, string tval)
        {
            if (as_foi_1) worker.Add2foi(oid, sid, sensor_type_id, tval);
            else
            {
                sensor_foi t = getSensorFOI(sid);
                t.tval = tval;
            }
        }

        internal void Add2foi(ulong oid, ulong sid, uint sensor_type_id, DateTime dt, double val, string tval)
        {
            if (as_foi_1) worker.Add2foi(oid, sid, sensor_type_id, dt, val, tval);
            else
            {
                sensor_foi t = getSensorFOI(sid);
                t.dt = dt;
                t.val = val;

                // In buffered mode this overload also refreshes the position entry whose age and
                // text go into the gps argument of the flush.
                gps_foi.dt = dt;
                gps_foi.val = val;
                gps_foi.tval = tval;
            }
        }

        internal void Add2foi(ulong oid, ulong sid, uint sensor_type_id, uint st, DateTime dt)
        {
            if (as_foi_1) worker.Add2foi(oid, sid, sensor_type_id, st, dt);
            else
            {
                sensor_foi t = getSensorFOI(sid);
                t.dt = dt;
                // In buffered mode only the object row (id 0) is forwarded here; other ids just
                // get their timestamp stored.
                if (sid == 0)
                {
                     worker.Add2foi(oid, sid, sensor_type_id, st, dt);
                }
                
            }
        }

        internal void Add2foi(DateTime _FOImovementDT, string _move_info, string _FOImovement)
        {
            // будет одно на все датчики  запись делать по мере поступления данных датчиков в дату и фоми в рез строке
            FOImovementDT = _FOImovementDT;
            move_info = _move_info;
            FOImovement = _FOImovement;
        }

        // обновит состояние по датчику
        public void Add2foiST(ulong oid, ulong sid, uint st)
        {
            // Direct mode updates the st column of that sensor's own row at once.
            if (as_foi_1) worker.UpdateWhere("f_o_i", "st", st.ToString(), String.Format("oid={0} and sid={1}", oid, sid), "");
            else
            {
                sensor_foi t = getSensorFOI(sid);
                t.status = st;
                // Status 5 on the object entry is pushed to every buffered sensor, which makes
                // Add2foiST() leave them all out and write an empty list.
                if (sid == 0 && st == 5) { 
                    foreach(DictionaryEntry sfi in SensorsFOIs){
                        sensor_foi tnn= (sensor_foi)sfi.Value;
                        tnn.status = 5;
                    }
                }
            }
        }
        #endregion

        #region определения изменения статусов и данных
        internal sensor_foi getSensorFOI(ulong sid)
        {
            // Creates and stores an empty entry on first use, so callers always get a live
            // reference whose changes land in the table.
            object o = SensorsFOIs[sid];
            if (o == null)
            {
                sensor_foi t = new sensor_foi()
                {
                    sensor_id = sid
                };
                SensorsFOIs[sid] = t;
                return t;
            }
            else return (sensor_foi)o;
        }

        private bool check4newData()
        {
            // Visits every entry and clears every newValue flag in one pass, so whichever flush
            // runs first consumes the changes and the other will not see them again.
            bool result = false;
            uint min_st = 5;
            foreach (DictionaryEntry sfi in SensorsFOIs)
            {
                sensor_foi sf = (sensor_foi)sfi.Value;
                min_st = Math.Min(min_st, sf.status);
                if (sf.newValue)
                {
                    result = true;
                    sf.newValue = false;
                }
            }
            // A change in the lowest status counts as new data even with no fresh readings, until
            // Add2foiST() stores it in object_status.
            if (min_st != object_status) result = true;
            return result;
        }
        #endregion

        #region записать все разом в f_o_i
        internal void Add2foi(DateTime dt)
        {
            if (as_foi_1) return;
            if (!check4newData()) return;
            StringBuilder sbf = new StringBuilder();

            // Header is 0:age:move_info:FOImovement:v2, which ParseState needs in full. Example:
            // dt 12:00:10 and FOImovementDT 12:00:00 give an age of 10.
            sbf.Append("0:");
            sbf.Append((dt - FOImovementDT).TotalSeconds.ToString("F0"));
            sbf.Append(":");
            sbf.Append(move_info);
            sbf.Append(":");
            sbf.Append(FOImovement);
            sbf.Append(":v2");
            foreach (DictionaryEntry sfi in SensorsFOIs)
            {
                // The object entry carries no value of its own, so it is not listed.
                string ssid = sfi.Key.ToString(); if (ssid == "0") continue;
                sbf.Append("|");
                sbf.Append(ssid); sbf.Append(":");
                sensor_foi sfo = (sensor_foi)sfi.Value;
                // Each sensor becomes |id:age:v<value> or |id:age:t<text>; for example sensor 17,
                // last seen 3 s before dt with value 12.3456, gives |17:3:v12.35.
                sbf.Append((dt - sfo.dt).TotalSeconds.ToString("F0"));
                sbf.Append(":");
                // Text takes precedence: a sensor with any non-empty tval is written as text and
                // its numeric value is left out.
                if (string.IsNullOrEmpty(sfo.tval)) { sbf.Append("v"); sbf.Append(Math.Round(sfo.val, 2).ToString()); }
                else { sbf.Append("t"); sbf.Append(sfo.tval); }
            }
            string _gps = ((dt - gps_foi.dt).TotalSeconds).ToString("F0") + ";" + gps_foi.tval;
            worker.Add2foi2(object_id, dt, _gps, sbf.ToString());
        }

        public void Add2foiST()
        {
            if (as_foi_1) return;
            if (!check4newData()) return;
            StringBuilder sbf = new StringBuilder();
            // Starts at 5, the default status of a new entry, so the result is 5 when no entry has
            // a lower status.
            uint min_st = 5;
            bool first = true;
            foreach (DictionaryEntry sfi in SensorsFOIs)
            {
                string ssid = sfi.Key.ToString();
                sensor_foi sfo = (sensor_foi)sfi.Value;
                // The object entry only lowers the minimum; it is not listed.
                if (ssid == "0")
                {
                    min_st = Math.Min(min_st, sfo.status); continue;
                }
                // Sensors in status 5 are neither listed nor counted in the minimum.
                if (sfo.status == 5) { continue; }


                if (!first) sbf.Append("|");
                first = false;
                sbf.Append(ssid);
                sbf.Append(":");
                sbf.Append(sfo.status);
                if (sfo.status < min_st) min_st = sfo.status;
            }

            // Storing the minimum here stops check4newData from reporting the same status change
            // again.
            object_status = min_st;
            // When the object ends up in status 5, the per-sensor list is written empty.
            if (object_status == 5) sbf.Clear();
            // Writes the list as id:status|id:status together with the minimum into the object's
            // row (sid 0).
            worker.UpdateWhere("f_o_i",
                new List<string>() { "status", "st" },
                new List<string>() { sbf.ToString(), min_st.ToString() },
                String.Format("oid={0} and sid=0", object_id),
                ""
                );
        }
        #endregion

        public void ParseState(DateTime dt, string sens)
        {
           try
           {
                if (string.IsNullOrEmpty(sens)) return;
                int off = 0;
                string[] ssens=sens.Split('|');
                string[] sfomoves = ssens[0].Split(':');
                // Rows without the five-field v2 header are ignored, leaving the buffer as it was.
                if (sfomoves.Length < 5 || sfomoves[4] != "v2") return;
                Int32.TryParse(sfomoves[1], out off); 
                // Stored ages become times again relative to dt; an age that does not parse gives
                // 0, so the time is dt itself.
                FOImovementDT = dt.AddSeconds(-off);
                move_info = sfomoves[2];
                FOImovement = sfomoves[3];

                for (int i = 1; i < ssens.Length; i++)
                {
                   string[] ssfoi=ssens[i].Split(':');
                   ulong sid = 0;
                   ulong.TryParse(ssfoi[0], out sid);
                   sensor_foi sfo= this.getSensorFOI(sid);
                   Int32.TryParse(ssfoi[1], out off);
                   sfo.dt = dt.AddSeconds(-off);
                   // The first character chooses value or text; a malformed item throws, and the
                   // catch ends parsing with the earlier items already applied.
                   string vvv = ssfoi[2].Substring(1);
                   if (ssfoi[2][0] == 'v') sfo.val = WebStatic.StrToDbl(vvv);
                   else
                       sfo.tval = vvv;
                }

           }
           catch 
           {  }

        }
    }

    /// <summary>
    /// Per-sensor buffer entry; newValue is raised by the dt and status setters and cleared by
    /// check4newData.
    /// </summary>
    internal class sensor_foi
    {
        internal double val;
        internal string tval;
        internal DateTime dt
        {
            get { return dt_last; }
            set
            {
                // Only a later time raises the flag, but older or equal times are still stored.
                if (value > dt_last) newValue = true;
                dt_last = value;
            }
        }
        internal uint status
        {
            get { return st; }
            set { if (value != st) newValue = true; st = value; }
        }
        
        internal ulong sensor_id=0;
        DateTime dt_last= DateTime.MinValue;
        internal bool newValue=false;
        /// <summary>
        /// A new entry starts in status 5, which Add2foiST() leaves out of its list.
        /// </summary>
        uint st = 5;
    }
}
