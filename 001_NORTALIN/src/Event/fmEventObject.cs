/*
 * Links an fmEvent to a monitored object through a row in f_events_objects holding event_id,
 * object_id and param_name. Save, Update and Delete write or remove that row and then mark the
 * affected object as changed through WebStatic.setObjectLastChange. Parse builds an instance from
 * a row and loads its event from f_events with a separate query. The static lookups list link ids,
 * parsed links or object ids. Each method catches exceptions and logs them with AddError,
 * returning 0, null, or an empty list for getObjectsUidsByEventId.
 */
using System;
using System.Collections.Generic;

using NORTALIN.Web;
using NORTALIN.Base;
using NORTALIN.Sensors;

namespace NORTALIN.Event
{
    [Serializable]
    public class fmEventObject
    {
        /// <summary>
        /// Primary key events_objects_id; Update and Delete address the row by it.
        /// </summary>
        ulong uid = 0;
        fmEvent evnt = new fmEvent();
        ulong object_id = 0;
        string param_name;
        /// <summary>
        /// Public field that no method here writes to or reads from the database.
        /// </summary>
        public string param_val = "";

        public ulong Uid { get { return uid; } set { this.uid = value; } }
        public fmEvent Event { get { return evnt; } set { this.evnt = value; } }
        public ulong Object_id { get { return object_id; } set { this.object_id = value; } }
        public string Param_name { get { return param_name; } set { this.param_name = value; } }

        public fmEventObject() { }
        public fmEventObject(fmEvent _Event, string _param_name)
        {
            this.Event = _Event;
            this.param_name = _param_name;
        }

        /// <summary>
        /// Stores object_id before the insert so that the change mark goes to that object. The new
        /// row id is not copied into uid, so Update or Delete on this instance target uid 0 unless
        /// Uid is set afterwards.
        /// </summary>
        public int Save(FMWork worker, ulong _object_id)
        {
            try
            {
                this.object_id = _object_id;

                int ret = 0;

                ret = worker.Insert("f_events_objects", new List<string>() { "event_id", "object_id", "param_name" }, new List<string>() { this.Event.Event_id.ToString(), this.object_id.ToString(), this.param_name });
                WebStatic.setObjectLastChange(worker, this.object_id);
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("Save() in fmEventObject.cs", e);
                return 0;
            }
        }

        /// <summary>
        /// object_id is not rewritten. The change mark goes to the object that owns the given
        /// sensor id in f_sensors, not to this link's object_id.
        /// </summary>
        public int Update(FMWork worker, ulong _sensor_id)
        {
            try
            {
                int ret = worker.UpdateWhere("f_events_objects", new List<string>() { "event_id", "param_name" }, new List<string>() { this.Event.Event_id.ToString(), this.param_name }, "events_objects_id=" + this.Uid.ToString());
                WebStatic.setObjectLastChange(worker, Convert.ToUInt64(worker.SelectField("f_sensors", "object_id", "sensor_id=" + _sensor_id.ToString())));
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("Update() in fmEventObject.cs", e);
                return 0;
            }
        }

        /// <summary>
        /// Object-type alarms raised for this link are removed before the link row itself. The
        /// change mark uses the object_id field, which is 0 unless Parse, Save or the property set
        /// it.
        /// </summary>
        public int Delete(FMWork worker)
        {
            try
            {
                worker.Delete("f_alarms", string.Format("sens_event_id={0} and atype={1}", this.uid, (int)NORTALIN.Alarms.fmAlarmTypeEnum.objects));
                int r = worker.Delete("f_events_objects", string.Format("events_objects_id={0}", this.uid));
                WebStatic.setObjectLastChange(worker, this.object_id);
                return r;
            }
            catch (Exception e)
            {
                worker.AddError("Delete() in fmEventObject.cs", e);
                return 0;
            }
        }

        /// <summary>
        /// Runs one extra query per row to load the event. Any failure is logged and gives null,
        /// which the list loaders skip.
        /// </summary>
        public static fmEventObject Parse(FMWork worker, System.Data.DataRow row)
        {
            try
            {
                fmEventObject evObj = new fmEventObject();
                evObj.Event = fmEvent.Parse(worker, worker.SelectRow("f_events", "event_id=" + row["event_id"].ToString()));
                evObj.uid = Convert.ToUInt64(row["events_objects_id"]);
                evObj.object_id = Convert.ToUInt64(row["object_id"]);
                evObj.param_name = row["param_name"].ToString();
                return evObj;
            }
            catch (Exception e)
            {
                worker.AddError("Parse() in fmEventObject.cs", e);
                return null;
            }
        }

        /// <summary>
        /// Returns null on error rather than an empty list; a non-numeric id throws and ends in
        /// that path.
        /// </summary>
        public static List<ulong> getEventsObjectsByObjectId(FMWork worker, ulong obj_id)
        {
            try
            {
                List<ulong> ret = new List<ulong>();
                List<string> son = worker.SelectList("f_events_objects", "events_objects_id", "object_id=" + obj_id);
                for (int i = 0; i < son.Count; i++) ret.Add(Convert.ToUInt64(son[i]));
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("getEventsObjectsByObjectId() in fmEventObject.cs", e);
                return null;
            }
        }


        public static List<fmEventObject> getEventsListByObjectId(FMWork worker, ulong obj_id)
        {
            try
            {
                List<fmEventObject> ret = new List<fmEventObject>();
                System.Data.DataTable son = worker.SelectTable("f_events_objects", "object_id=" + obj_id);
                for (int i = 0; i < son.Rows.Count; i++)
                {
                    fmEventObject evObj = fmEventObject.Parse(worker, son.Rows[i]);
                    if (evObj != null) ret.Add(evObj);
                }
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("getEventsListByObjectId() in fmEventObject.cs", e);
                return null;
            }
        }

        /// <summary>
        /// Values that fail to parse or parse to 0 are skipped. On error it returns an empty list,
        /// unlike the other lookups here, which return null.
        /// </summary>
        public static List<ulong> getObjectsUidsByEventId(FMWork worker, ulong ev_id)
        {
            try
            {
                List<ulong> ret = new List<ulong>();
                List<string> son = worker.SelectList("f_events_objects", "object_id", "event_id=" + ev_id);
                for (int i = 0; i < son.Count; i++)
                {
                    ulong uid = 0;
                    if (ulong.TryParse(son[i], out uid))
                    {
                        if (uid != 0) ret.Add(uid);
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                worker.AddError("getObjectsUidsByEventId() in fmEventObject.cs", e);
                return new List<ulong>();
            }
        }
    }
}
