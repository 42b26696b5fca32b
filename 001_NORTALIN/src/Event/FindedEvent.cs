/*
 * Keeps event rules in the f_events table and their actions in f_events_actions. It loads them
 * through Parse, Load and loadAllEvents, inserts them with Save, rewrites them with Update and
 * removes them with Delete. Save and Update write the event row first, because every action row
 * needs the event's id. Update then flags each object linked to the event through
 * WebStatic.setObjectLastChange. isWorkedTime uses an object's schedule to decide whether a rule
 * applies at a given moment. fmEventAction stores its string list as one ';'-joined column and
 * splits it again when read back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Web;

#pragma warning disable 660,661
namespace NORTALIN.Event
{
    /// <summary>
    /// One event rule, built from a f_events row plus the action rows that carry its event_id.
    /// </summary>
    [Serializable]
    public class fmEvent 
    {
        private ulong event_id = 0; public ulong Event_id { get { return event_id; } set { event_id = value; } }
        private string name = String.Empty; public string Name { get { return name; } set { name = value; } }
        private fmEventCrit crit; public fmEventCrit Crit { get { return crit; } set { crit = value; } }
        private string message = String.Empty; public string Message { get { return message; } set { message = value; } }
        private ulong company_id = 0;public ulong Company_id { get { return company_id; } set { company_id = value; } }
        private List<fmEventAction> actions = new List<fmEventAction>(); public List<fmEventAction> Actions { get { return actions; } set { actions = value; } }
        private string soundFile = ""; public string SoundFile { get { return soundFile; } set { soundFile = value; } }
        private bool showPopupWindow = false; public bool ShowPopupWindow { get { return showPopupWindow; } set { showPopupWindow = value; } }
        
        /// <summary>
        /// Linear search that returns the first event with a matching Event_id, or null if none
        /// matches. A null list throws when foreach starts.
        /// </summary>
        public static fmEvent getEvent(ulong uid, List<fmEvent> all)
        {
            foreach (var e in all)
            {
                if (e.Event_id == uid) return e;
            }
            return null;
        }


        /// <summary>
        /// Chooses which schedule window isWorkedTime checks. The default, Always, makes the event
        /// apply at every moment. Stored as its int value in work_time.
        /// </summary>
        public fmEventWorkTime enabledTime = fmEventWorkTime.Always; 
        /// <summary>
        /// Persisted in the min_duration column. Parse leaves it at 0 when that column can't be
        /// read.
        /// </summary>
        public int min_duration_seconds = 0;


        public fmEvent() { }
        /// <summary>
        /// The actions list is kept by reference, not copied. SoundFile, ShowPopupWindow and
        /// min_duration_seconds keep their defaults.
        /// </summary>
        public fmEvent(String _name, fmEventCrit _crit, String _message, ulong _company_id, List<fmEventAction> _actions, fmEventWorkTime _enabledTime = fmEventWorkTime.Always)
        {
            name = _name;
            crit = _crit;
            message = _message;
            company_id = _company_id;
            actions = _actions;
            enabledTime = _enabledTime;
        }
        /// <summary>
        /// Always inserts a new row, even if event_id is already set, then overwrites event_id with
        /// the id that comes back. On any exception it logs and returns 0.
        /// </summary>
        public ulong Save(FMWork worker)
        {
            try
            {
                // Turns a null sound file into an empty string before it goes into the value list.
                if (String.IsNullOrEmpty(soundFile)) soundFile = "";
                // The column list and the value list are parallel and must stay in the same order.
                // Enums are written as their int values, and the popup flag as "1" or "0".
                event_id = worker.InsertAndLastId("f_events", new List<string>(){"name", "crit", "message", "company_id", "show_window", "sound_file", "work_time", "min_duration"},
                                                      new List<string>(){name, ((int)crit).ToString(), 
                                                        message, company_id.ToString(), showPopupWindow ? "1" : "0", soundFile, ((int)enabledTime).ToString(), min_duration_seconds.ToString()});
                // Actions are saved after the insert, because each one is stored under the new
                // event_id.
                for (int i = 0; i < actions.Count; i++) actions[i].Save(worker, event_id);
                
                return event_id;
            }
            catch (Exception e) { worker.AddError("Save() in fmEvent.cs", e); return 0; }
        }
        /// <summary>
        /// Returns null on success, or an error key string, or the exception text. Child rows go
        /// first: actions, then alarms, then the event row itself. Zero deleted children is
        /// accepted. Zero deleted event rows returns "ErrorEventNotDelete", since the event was not
        /// there to remove.
        /// </summary>
        public String Delete(FMWork worker)
        {
            String error = "";
            try
            {
                int res = 0;
                res = worker.Delete("f_events_actions", "event_id=" + this.event_id, error);
                if (res < 0) { return "ErrorEventDeleteAction"; }
                res = worker.Delete("f_alarms", "event_id=" + this.event_id, error);
                if (res < 0) { return "ErrorEventDeleteMes"; }
                res = worker.Delete("f_events", "event_id=" + this.event_id, error);
                if (res <= 0) { return "ErrorEventNotDelete"; }
                return null;
            }
            catch (Exception e) { worker.AddError("Delete() in fmEvent.cs", e); return e.Message; }
        }
        /// <summary>
        /// Overload that takes the preloaded actions table as its third argument, as loadAllEvents
        /// uses it, and forwards to the main Parse.
        /// </summary>
        public static fmEvent Parse(FMWork worker, DataRow row, DataTable acts = null, bool needLoadActions = true)
        {
            return Parse(worker, row, needLoadActions, acts);
        }
        /// <summary>
        /// Columns event_id, name, crit, message, company_id and show_window are required: a
        /// failure on any of them is logged and returns null. sound_file, work_time and
        /// min_duration are each read in their own try, so a missing column leaves its default ("",
        /// Always or 0).
        /// </summary>
        public static fmEvent Parse(FMWork worker, DataRow row, bool needLoadActions, DataTable acts = null)
        {
            try
            {
                fmEvent result = new fmEvent();
                result.event_id = Convert.ToUInt64(row["event_id"]);
                result.name = row["name"].ToString();
                result.crit = (fmEventCrit)Convert.ToInt32(row["crit"]);
                result.message = row["message"].ToString();
                result.company_id = Convert.ToUInt64(row["company_id"]);
                result.ShowPopupWindow = Convert.ToBoolean(row["show_window"]);
                try { result.SoundFile = row["sound_file"].ToString(); }
                catch { result.soundFile = ""; }
                try { result.enabledTime = (fmEventWorkTime)Convert.ToInt32(row["work_time"]); }
                catch(Exception ex) { string msg = ex.ToString(); }
                try { result.min_duration_seconds = Convert.ToInt32(row["min_duration"]); }
                catch(Exception ex) { string msg = ex.ToString(); }
                // With no preloaded table, one query per event fetches its actions. Otherwise the
                // rows are filtered in memory, so loading many events needs no extra queries.
                if (needLoadActions)
                {
                    if (acts == null)
                    {
                        DataTable tmpActs = worker.SelectTable("f_events_actions", "event_id=" + result.event_id);
                        for (int i = 0; i < tmpActs.Rows.Count; i++) result.actions.Add(fmEventAction.Parse(tmpActs.Rows[i]));
                    }
                    else
                    {
                        // DataTable.Select takes a filter expression here, for example
                        // "event_id=42", and returns the matching action rows.
                        DataRow[] events = acts.Select("event_id=" + result.event_id);
                        for (int i = 0; i < events.Length; i++) result.actions.Add(fmEventAction.Parse(events[i]));
                    }
                }
                return result;
            }
            catch (Exception e) { worker.AddError("Parse() in fmEvent.cs", e); return null; }
        }
        /// <summary>
        /// Rewrites the event row, replaces its actions, then flags the affected objects. It
        /// returns the UpdateWhere result, or 0 after logging an exception.
        /// </summary>
        public int Update(FMWork worker)
        {
            try
            {
                if (String.IsNullOrEmpty(soundFile)) soundFile = "";
                int ret = worker.UpdateWhere("f_events", new List<String>() { "name", "crit", "message", "company_id", "show_window", "sound_file", "work_time", "min_duration" },
                  new List<String>() { name, ((int)crit).ToString(), message, company_id.ToString(), showPopupWindow ? "1" : "0", soundFile, ((int)enabledTime).ToString(), min_duration_seconds.ToString() },
                  "event_id=" + this.event_id, "");
                // All actions are deleted and inserted again, so every action gets a new
                // events_actions_id after each Update.
                worker.Delete("f_events_actions", "event_id=" + this.event_id);
                for (int i = 0; i < actions.Count; i++) actions[i].Save(worker, event_id);


                // Objects reached through the event's sensors. This lookup is checked for null
                // instead of being wrapped in its own try.
                var objs_sensors = worker.SelectList(new List<string>() { "f_events_sensors as e", "f_sensors as s" }, "s.object_id", "e.sensor_id=s.sensor_id and e.event_id=" + event_id, true);
                if (objs_sensors != null)
                {
                    for (int i = 0; i < objs_sensors.Count; i++) 
                        WebStatic.setObjectLastChange(worker, Convert.ToUInt64(objs_sensors[i]));
                }

                // The direct object links, geozone controls and speed limits each get their own
                // try with an empty catch. A failing lookup skips only its own objects and still
                // lets Update return ret.
                try
                {
                    var objs_events = worker.SelectList(new List<string>() { "f_events_objects as e" }, "e.object_id", "e.event_id=" + event_id, true);
                    for (int i = 0; i < objs_events.Count; i++) WebStatic.setObjectLastChange(worker, Convert.ToUInt64(objs_events[i]));
                }
                catch { }
                try
                {
                    var objs_gz = worker.SelectList(new List<string>() { "f_geozones_control as gz", "f_geozones_control_obj as cc" }, "cc.object_id", "gz.geozones_control_id=cc.geozones_control_id and gz.event_id=" + event_id, true);
                    for (int i = 0; i < objs_gz.Count; i++) WebStatic.setObjectLastChange(worker, Convert.ToUInt64(objs_gz[i]));
                }
                catch { }
                try
                {
                    var objs_sl = worker.SelectList(new List<string>() { "f_speed_limit as sl", "f_speed_limit_obj as lo" }, "lo.object_id", "sl.speed_limit_id=lo.speed_limit_id and sl.event_id=" + event_id, true);
                    for (int i = 0; i < objs_sl.Count; i++) WebStatic.setObjectLastChange(worker, Convert.ToUInt64(objs_sl[i]));
                }
                catch { }

                return ret;
            }
            catch (Exception e) { worker.AddError("Update() in fmEvent.cs", e); return 0; }
        }
        /// <summary>
        /// Ids of all sensors linked to this event, or null after a logged error.
        /// </summary>
        public List<UInt64> getSensors(FMWork worker)
        {
            try
            {
                List<UInt64> result = new List<UInt64>();
                List<string> sens = worker.SelectList("f_events_sensors", "sensor_id", "event_id=" + event_id);
                for (int i = 0; i < sens.Count; i++) result.Add(Convert.ToUInt64(sens[i]));
                return result;
            }
            catch (Exception e) { worker.AddError("getSensors() in fmEvent.cs", e); return null; }
        }
        /// <summary>
        /// Same as getSensors, but a join with f_sensors keeps only the sensors that belong to
        /// object obj_uid.
        /// </summary>
        public List<UInt64> getSensors(FMWork worker, UInt64 obj_uid)
        {
            try
            {
                List<UInt64> result = new List<UInt64>();
                List<string> sens = worker.SelectList(new List<string>() { "f_events_sensors", "f_sensors" }, "f_events_sensors.sensor_id", 
                    String.Format("f_events_sensors.event_id={0} and f_events_sensors.sensor_id=f_sensors.sensor_id and f_sensors.object_id={1}", event_id, obj_uid));
                for (int i = 0; i < sens.Count; i++) result.Add(Convert.ToUInt64(sens[i]));
                return result;
            }
            catch (Exception e) { worker.AddError("getSensors() in fmEvent.cs", e); return null; }
        }
        /// <summary>
        /// Loads the event together with its actions.
        /// </summary>
        public static fmEvent Load(FMWork worker, UInt64 event_id)
        {
            return Load(worker, event_id, true);
        }
        public static fmEvent Load(FMWork worker, UInt64 event_id, bool needLoadActions)
        {
            // Any failure reading the selected row is caught inside Parse, which logs it and
            // returns null.
            return Parse(worker, worker.SelectRow("f_events", "event_id=" + event_id), needLoadActions);
        }
        /// <summary>
        /// Uses two queries in total: one for all events and one for all actions, filtered in
        /// memory for each event. Returns null only when the events table is null. Rows that Parse
        /// rejects are left out. If the actions table is null, Parse falls back to one query per
        /// event.
        /// </summary>
        public static List<fmEvent> loadAllEvents(FMWork worker)
        {
            DataTable tmpEvents = worker.SelectTable("f_events");
            DataTable tmpActions = worker.SelectTable("f_events_actions");
            if (tmpEvents == null) return null;
            List<fmEvent> result = new List<fmEvent>();
            foreach (DataRow i in tmpEvents.Rows)
            {
                fmEvent ev = fmEvent.Parse(worker, i, tmpActions);
                if (ev != null) result.Add(ev);
            }
            return result;
        }

        /// <summary>
        /// value has the form "&lt;key&gt; &lt;direction&gt;", for example "crit descending". Both
        /// parts are case-insensitive. Any direction other than "ascending" swaps the operands, so
        /// the order is reversed. A value with no space throws IndexOutOfRangeException. A key
        /// other than event_id, name, crit or message throws ArgumentException.
        /// </summary>
        public int CompareTo(fmEvent evnt, String value)
        {
            fmEvent first = null;
            fmEvent second = null;
            if (value.Split(' ')[1].ToLower() == "ascending") { first = this; second = evnt; }
            else { first = evnt; second = this; }

            if (value.Split(' ')[0].ToLower() == "event_id")  return first.event_id.CompareTo(second.event_id);
            else if (value.Split(' ')[0].ToLower() == "name")  return first.name.CompareTo(second.name);
            else if (value.Split(' ')[0].ToLower() == "crit")  return first.crit.CompareTo(second.crit);
            else if (value.Split(' ')[0].ToLower() == "message")  return first.message.CompareTo(second.message);
            else throw new System.ArgumentException("Key is not found");
        }
        /// <summary>
        /// Sorts by company name, looked up in the given list. string.Compare ranks null before any
        /// string, so in ascending order events whose company is not in the list come first.
        /// </summary>
        public int CompareTo(List<FMUsers.fmCompanyClass> company, fmEvent evnt, String value)
        {
            fmEvent first = null;
            fmEvent second = null;
            if (value.Split(' ')[1].ToLower() == "ascending") { first = this; second = evnt; }
            else { first = evnt; second = this; }

            if (value.Split(' ')[0].ToLower() == "company") return string.Compare(getCompany(company, first.company_id)?.Name, getCompany(company, second.company_id)?.Name);
            else throw new System.ArgumentException("Key is not found");
        }
        /// <summary>
        /// Linear search by Uid. Returns null when there is no match, or when the list is null (the
        /// exception is swallowed).
        /// </summary>
        private FMUsers.fmCompanyClass getCompany(List<FMUsers.fmCompanyClass> company, ulong company_id)
        {
            try
            {
                for (int i = 0; i < company.Count; i++) if (company[i].Uid == company_id) return company[i];
                return null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Builds a one-line text of the id, name, crit, message, company and action count. The
        /// sound, popup and timing fields are not included.
        /// </summary>
        public String getFields()
        {
            return "event_id: " + this.Event_id + ", name: " + this.Name + ", crit: " + this.Crit +
                ", message: " + this.Message + ", company_id: " + this.Company_id +   ", actions.Count: " + this.Actions.Count;
        }

        /// <summary>
        /// Names of objects whose sensors are linked to this event, joined by listToString.
        /// </summary>
        public String getObjectsName(FMWork worker)
        {
            return listToString(worker, worker.SelectList(new List<string>() { "f_objects as o", "f_sensors as s", "f_events_sensors as e" }, 
                "o.object_name", "o.object_id=s.object_id and s.sensor_id=e.sensor_id and e.event_id=" + event_id));
        }
        /// <summary>
        /// Same join as getObjectsName but returns object ids. A null or empty query result gives
        /// an empty list, never null.
        /// </summary>
        public List<UInt64> GetObjectsOids(FMWork worker)
        {
            var tmp = worker.SelectList(new List<string>() { "f_objects as o", "f_sensors as s", "f_events_sensors as e" },
                "o.object_id", "o.object_id=s.object_id and s.sensor_id=e.sensor_id and e.event_id=" + event_id);
            var result = new List<UInt64>();
            if (tmp == null || tmp.Count == 0) return result;
            foreach (var t in tmp) result.Add(Convert.ToUInt64(t));
            return result;
        }
        /// <summary>
        /// Names of objects linked directly through f_events_objects, not through sensors.
        /// </summary>
        public String getEvObjectsName(FMWork worker)
        {
            return listToString(worker, worker.SelectList(new List<string>() { "f_objects as o", "f_events_objects as e" }, 
                "o.object_name", "o.object_id=e.object_id and e.event_id=" + event_id));
        }
        /// <summary>
        /// Names of the geozone controls that point to this event.
        /// </summary>
        public String getGeozonesControlName(FMWork worker)
        {
            return listToString(worker, worker.SelectList("f_geozones_control", "name", "event_id=" + event_id));
        }
        /// <summary>
        /// Names of the fueling zone controls that point to this event.
        /// </summary>
        public String getFuelControlName(FMWork worker)
        {
            return listToString(worker, worker.SelectList(geoZones.fmFuelingZoneControl.table_name, "name", "event_id=" + event_id));
        }
        /// <summary>
        /// Names of the speed limits that point to this event.
        /// </summary>
        public String getSpeedLimitName(FMWork worker)
        {
            return listToString(worker, worker.SelectList("f_speed_limit", "name", "event_id=" + event_id));
        }
        /// <summary>
        /// Quotes each item, joins them with ", " and cuts off the trailing separator. For example,
        /// ["A","B"] becomes "'A', 'B', " and then "'A', 'B'". A null or empty list gives "". An
        /// exception is logged and gives null.
        /// </summary>
        private String listToString(FMWork worker, List<String> list)
        {
            try
            {
                string result = String.Empty;
                if (list != null)
                    if (list.Count > 0)
                    {
                        for (int i = 0; i < list.Count; i++) result += "'" + list[i] + "', ";
                        result = result.Remove(result.Length - 2);
                    }
                return result;
            }
            catch (Exception e) { worker.AddError("fmEvent listToString()", e); return null; }
        }
        /// <summary>
        /// Checks the time against the object's own schedule. A null obj throws
        /// NullReferenceException before the schedule is read.
        /// </summary>
        public bool isWorkedTime(FObject obj, DateTime time)
        {
            return isWorkedTime(obj.schedule, time);
        }
        /// <summary>
        /// Always, or a null schedule, returns true. Each other mode builds periods for a window
        /// from 5 s before to 5 s after time, and checks whether time lies inside any of them,
        /// bounds included. An exception, an unhandled enum value, or Work or Shift with no period
        /// covering the time all end at result (false).
        /// </summary>
        public bool isWorkedTime(Schedules.fmScheduleObj schedule, DateTime time)
        {
            
            var result = false;
            if (enabledTime == fmEventWorkTime.Always) return true;
            if (schedule == null) return true;

            List<ReportsManager.Periods> periods = new List<ReportsManager.Periods>();
            try
            {
                if (enabledTime == fmEventWorkTime.Work)
                {
                    // With no work time, or work time without spans, the event is treated as
                    // active.
                    if (schedule.WorkTime == null) return true;
                    if (schedule.WorkTime.Spans == null || schedule.WorkTime.Spans.Count == 0) return true;
                    // The ±5 s window limits period generation to the instant being checked.
                    periods = ReportsManager.getPeriodsFromSchedule(time.AddSeconds(-5), time.AddSeconds(5), schedule.WorkTime, false);
                    if (periods.Count == 0) return false;

                    for (int i = 0; i < periods.Count; i++)
                    {
                        if (periods[i].begin <= time && periods[i].end >= time) return true;
                    }
                    
                }
                if (enabledTime == fmEventWorkTime.NotWork)
                {
                    if (schedule.WorkTime == null) return true;
                    if (schedule.WorkTime.Spans == null || schedule.WorkTime.Spans.Count == 0) return true;
                    // A time inside any work period makes the event inactive in NotWork mode.
                    periods = ReportsManager.getPeriodsFromSchedule(time.AddSeconds(-5), time.AddSeconds(5), schedule.WorkTime, false);
                    if (periods.Count == 0) return true; //не в работе

                    for (int i = 0; i < periods.Count; i++)
                    {
                        if (periods[i].begin <= time && periods[i].end >= time) return false;
                    }
                    return true;
                }

                if (enabledTime == fmEventWorkTime.Shift)
                {
                    // Missing shifts are skipped. If all three are null, Shift returns false and
                    // NotShift returns true.
                    var shifts = new Schedules.fmSchedule[] { schedule.Shift1, schedule.Shift2, schedule.Shift3 };
                    for (int i = 0; i < shifts.Length; i++)
                    {
                        if (shifts[i] == null) continue;
                        periods = ReportsManager.getPeriodsFromSchedule(time.AddSeconds(-5), time.AddSeconds(5), shifts[i], false);
                        for (int j = 0; j < periods.Count; j++)
                        {
                            if (periods[j].begin <= time && periods[j].end >= time) return true;
                        }
                    }
                }
                if (enabledTime == fmEventWorkTime.NotShift)
                {
                    var shifts = new Schedules.fmSchedule[] { schedule.Shift1, schedule.Shift2, schedule.Shift3 };
                    for (int i = 0; i < shifts.Length; i++)
                    {
                        if (shifts[i] == null) continue;
                        periods = ReportsManager.getPeriodsFromSchedule(time.AddSeconds(-5), time.AddSeconds(5), shifts[i], false);
                        for (int j = 0; j < periods.Count; j++)
                        {
                            if (periods[j].begin <= time && periods[j].end >= time) return false;
                        }
                    }
                    return true;
                }
            }
            catch { }
            return result;
        }
    }

    /// <summary>
    /// One action attached to an event: a type code plus a list of string parameters.
    /// </summary>
    [Serializable]
    public class fmEventAction
    {
        private UInt64 event_action_id = 0; public UInt64 Event_action_id { get { return event_action_id; } set { event_action_id = value; } }
        /// <summary>
        /// Read-only. It is set only by Save or Parse.
        /// </summary>
        public ulong Event_id { get { return event_id; } }
        private fmEventTypeAction event_type_action; public fmEventTypeAction Event_type_action { get { return event_type_action; } set { event_type_action = value; } }
        /// <summary>
        /// The setter replaces null with an empty list, so code such as getCommandNameForAction can
        /// read Count without checking for null.
        /// </summary>
        private List<string> event_action_data = new List<string>(); public List<string> Event_action_data { get { return event_action_data; } set { if (value == null) value = new List<string>(); event_action_data = value; } }

        /// <summary>
        /// Written as "1" or "0" to use_objgrp_email and use_obj_email.
        /// </summary>
        public bool useObjectGroupsEmails { get; set; }
        public bool useObjectEmails { get; set; }

        private UInt64 event_id = 0;

        public fmEventAction() { }
        /// <summary>
        /// The list is kept by reference and may be null; Save handles null as no data.
        /// </summary>
        public fmEventAction(fmEventTypeAction type_action, List<String> action_data)
        {
            event_type_action = type_action;
            event_action_data = action_data;
        }

        /// <summary>
        /// Always inserts a new row under _event_id and returns its new id, or 0 after logging an
        /// exception.
        /// </summary>
        public ulong Save(FMWork worker, ulong _event_id)
        {
            try
            {
                string ActionData = string.Empty;
                this.event_id = _event_id;
                if (event_action_data != null)
                    for (int i = 0; i < event_action_data.Count; i++) ActionData += event_action_data[i] + ";";
                // Drops the final ';'. For example, ["12","ab"] becomes "12;ab;" and then "12;ab".
                // An item that contains ';' is read back by Parse as several items.
                if (ActionData.Length > 0) ActionData = ActionData.Remove(ActionData.Length - 1);
                this.event_action_id = worker.InsertAndLastId("f_events_actions", 
                    new List<string>() { "event_id", "type", "data", "use_objgrp_email", "use_obj_email" }, 
                    new List<string>() { event_id.ToString(), ((int)event_type_action).ToString(), ActionData, useObjectGroupsEmails ? "1" : "0", useObjectEmails ? "1" : "0"});
                return event_action_id;
            }
            catch (Exception e) { worker.AddError("Save() in fmEventAction.cs", e); return 0; }
        }
        /// <summary>
        /// Deletes by events_actions_id and returns the affected count, or 0 after a logged
        /// exception.
        /// </summary>
        public int Delete(FMWork worker)
        {
            try
            {
                int ret = worker.Delete("f_events_actions", "events_actions_id=" + this.event_action_id);
                return ret;
            }
            catch (Exception e) { worker.AddError("Delete() in fmEventAction.cs", e); return 0; }
        }
        /// <summary>
        /// Returns null on any failure in the required columns. There is no worker here, so nothing
        /// is logged.
        /// </summary>
        public static fmEventAction Parse(DataRow row)
        {
            try
            {
                fmEventAction result = new fmEventAction();
                result.event_action_id = Convert.ToUInt64(row["events_actions_id"]);
                result.event_id = Convert.ToUInt64(row["event_id"]);
                result.event_type_action = (fmEventTypeAction)Convert.ToInt32(row["type"]);
                string data = row["data"].ToString();
                int index;
                // Splits data on ';'. For example, "12;ab" adds "12", leaves "ab", and the check
                // after the loop adds "ab". Empty text adds nothing.
                while ((index = data.IndexOf(';')) > -1)
                {
                    result.event_action_data.Add(data.Remove(index)); data = data.Remove(0, index + 1);
                }
                if (!String.IsNullOrEmpty(data)) result.event_action_data.Add(data);
                // Both email flags are optional. A missing column leaves them false, and if the
                // first conversion fails the second is not attempted.
                try
                {
                    result.useObjectGroupsEmails = Convert.ToBoolean(row["use_objgrp_email"]);
                    result.useObjectEmails = Convert.ToBoolean(row["use_obj_email"]);
                }
                catch {  }
                return result;
            }
            catch { return null; }
        }
        /// <summary>
        /// Treats the first data item as a command uid and compares it with each command's Uid as
        /// text. Returns the first matching Name, or "" when nothing matches, there is no data, or
        /// cmds is null.
        /// </summary>
        public string getCommandNameForAction(List<Reference.fmUserCommand> cmds)
        {
            var result = "";
            try
            {
                if (Event_action_data.Count > 0)
                {
                    foreach (var c in cmds)
                    {
                        if (c.Uid.ToString() == Event_action_data[0]) { result = c.Name; break; }
                    }
                }
            }
            catch{}
            return result;
        }
    }
}
