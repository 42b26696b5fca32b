/*
 * Loads a task, meaning an object's planned visits to geozone points within time windows, from
 * f_tasks and its points from f_tasks_points, and checks it against a track. Parse fills an
 * instance from a database row. It must run before getPostAlarms, which reads the points,
 * deviation, downtime and lunch-break settings that Parse loads. The static helpers find tasks by
 * object and period or by geozone, and delete an object's tasks, removing the point rows before
 * the task rows. getPostAlarms keeps only the track inside the task window widened by the
 * deviation, collects the point visits, and adds alarms for unvisited or late points, visiting
 * order, long stops and system events, sorted by start time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Web;

namespace NORTALIN.Reference
{
    /// <summary>
    /// Задание объекту: посетить точки (геозоны) в заданное время
    /// </summary>
    [Serializable]
    public class fmTask : fmReference
    {
        /// <summary>
        /// These static metadata properties are read directly by the static methods here: tableName
        /// and id_name build the queries in DeleteByObjectId and getTasksOnPeriodByObjectId, and
        /// fileName tags logged errors.
        /// </summary>
        protected static string tableName { get { return "f_tasks"; } }
        protected static List<string> tableFields { get { return new List<string>() { "name", "company_id", "object_id", "date_start", "date_finish" }; } }
        protected static string id_name { get { return "task_id"; } }
        protected static string fileName { get { return "fmTask.cs"; } }
        protected static string nameRef { get { return "Task"; } }
        protected static fmLogAction logActionCreate { get { return fmLogAction.TaskCreate; } }
        protected static fmLogAction logActionChange { get { return fmLogAction.TaskChange; } }
        protected static fmLogAction logActionDelete { get { return fmLogAction.TaskDelete; } }

        /// <summary>
        /// Id of the object whose track the task is checked against; Parse reads it from the row.
        /// </summary>
        public UInt64 Object_id { get; set; }
        public DateTime Date_start { get; set; }
        public DateTime Date_finish { get; set; }
        public string Driver_name { get; set; }
        /// <summary>
        /// Показывать события системы событий среди нарушений задания
        /// </summary>
        public bool View_events { get; set; }
        private List<fmTaskPoint> points = new List<fmTaskPoint>(); // точки задания по порядку

        /// <summary>
        /// The deviation is applied twice in getPostAlarms: it widens the track window around
        /// Date_start and Date_finish, and it widens each point's allowed entry window.
        /// </summary>
        private int deviation = 0;          // допустимое отклонение от времени, мин
        /// <summary>
        /// Downtime is checked only when this is true and downtime_value is greater than zero.
        /// </summary>
        private bool downtime = false;      // контроль простоев
        private int downtime_value = 0;     // допустимый простой, мин
        private bool points_in_series = false; // точки посещаются по порядку
        /// <summary>
        /// When the row has no break times, both values stay TimeSpan.Zero; because they are equal,
        /// the lunch exemption is switched off in getPostAlarms.
        /// </summary>
        private TimeSpan eat_start, eat_finish; // обеденный перерыв - простои не считаются

        public fmTask()
        {
            Driver_name = string.Empty;
        }

        public override string getFields()
        {
            return "task_id=" + Uid + ", name=" + Name + ", company_id=" + Company_id + ", object_id=" + Object_id +
                ", date_start=" + Date_start + ", date_finish=" + Date_finish;
        }

        /// <summary>
        /// Returns "Ok" on success. On any exception it logs the error and returns null, and fields
        /// set before the failure keep their new values.
        /// </summary>
        public string Parse(DataRow row, List<geoZones.fmGeoZone> geozones)
        {
            try
            {
                copyParameters(row);
                Object_id = Convert.ToUInt64(row["object_id"]);
                Date_start = Convert.ToDateTime(row["date_start"]);
                Date_finish = Convert.ToDateTime(row["date_finish"]);
                // driver_id may be NULL, in which case Driver_name stays an empty string.
                if (!Convert.IsDBNull(row["driver_id"]))
                    Driver_name = fmDriver.getNameByID(worker, Convert.ToUInt64(row["driver_id"]));
                deviation = Convert.ToInt32(row["deviation"]);
                downtime = Convert.ToBoolean(row["downtime"]);
                downtime_value = Convert.ToInt32(row["downtime_value"]);
                // points_in_series is stored as an integer, and any non-zero value turns the order
                // check on.
                points_in_series = Convert.ToInt32(row["points_in_series"]) != 0;
                View_events = Convert.ToBoolean(row["view_events"]);
                // Break times are read only when both columns are non-NULL; otherwise the earlier
                // values are kept.
                if (!Convert.IsDBNull(row["eat_start"]) && !Convert.IsDBNull(row["eat_finish"]))
                {
                    eat_start = TimeSpan.Parse(row["eat_start"].ToString());
                    eat_finish = TimeSpan.Parse(row["eat_finish"].ToString());
                }
                // The list is replaced, not appended to, so calling Parse again does not duplicate
                // points.
                points = new List<fmTaskPoint>();
                // Selects this task's points by Uid and keeps only those whose own Parse returns
                // non-null. They are then ordered by Index.
                DataTable dt = worker.SelectTable("f_tasks_points", "task_id=" + Uid, false, "");
                foreach (DataRow r in dt.Rows)
                {
                    fmTaskPoint p = new fmTaskPoint();
                    if (p.Parse(r, geozones) != null) points.Add(p);
                }
                points = points.OrderBy(x => x.Index).ToList();
                return "Ok";
            }
            catch (Exception ex)
            {
                worker.AddError("Parse(row, geozones) in " + fileName, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the point deletion reports "Ok - id:", and otherwise passes the
        /// message from DeleteFromTask back to the caller.
        /// </summary>
        protected override string additionalDelete(string transId = "")
        {
            string ret = fmTaskPoint.DeleteFromTask(Uid, transId);
            if (ret.IndexOf("Ok - id:") == -1) return ret;
            return null;
        }

        /// <summary>
        /// Deletes the points of every task the object has, then the tasks themselves. The object's
        /// last-change mark is set only when Delete returns a non-negative count, and that count is
        /// returned.
        /// </summary>
        public static int DeleteByObjectId(FMWork worker, UInt64 object_id, string transId = "")
        {
            List<string> tasks = worker.SelectList(tableName, id_name, "object_id=" + object_id, true, transId);
            for (int i = 0; i < tasks.Count; i++)
                worker.Delete("f_tasks_points", "task_id=" + tasks[i], transId);
            int r = worker.Delete(tableName, "object_id=" + object_id, transId);
            if (r > -1)
                WebStatic.setObjectLastChange(worker, object_id, transId);
            return r;
        }

        /// <summary>
        /// Задания объекта, пересекающиеся с периодом
        /// </summary>
        public static List<fmTask> getTasksOnPeriodByObjectId(FMWork worker, UInt64 object_id, DateTime from, DateTime to)
        {
            List<fmTask> list = new List<fmTask>();
            try
            {
                // Selects tasks that overlap the period: they start before `to` and finish after
                // `from`, ordered by date_start. For example, a task from 10:00 to 12:00 and a
                // period from 11:00 to 13:00 overlap, because 10:00 < 13:00 and 12:00 > 11:00.
                DataTable dt = worker.SelectTable(tableName, "object_id=" + object_id + " and date_start<" + worker.GetDateTime(to) +
                    " and date_finish>" + worker.GetDateTime(from), "date_start", true, false, "");
                if (dt.Rows.Count == 0) return list;
                // Geozones are loaded once, for the company of the first row, and the same list is
                // passed to every task's Parse.
                List<geoZones.fmGeoZone> zones = geoZones.fmGeoZone.GetListByCompanyId(worker, Convert.ToUInt64(dt.Rows[0]["company_id"]));
                foreach (DataRow row in dt.Rows)
                {
                    fmTask task = new fmTask();
                    // Tasks that fail to parse are skipped. An exception in the query or zone load
                    // returns whatever was collected so far.
                    if (task.Parse(row, zones) == "Ok") list.Add(task);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("getTasksOnPeriodByObjectId in " + fileName, ex);
            }
            return list;
        }

        /// <summary>
        /// Названия заданий, в точках которых есть геозона (через запятую)
        /// </summary>
        public static string getTasksNameByGeoZoneId(FMWork worker, UInt64 geo_id)
        {
            // Joins tasks with their points on task_id and keeps the names of tasks that have a
            // point with this geo_id. A null result gives an empty string.
            List<string> list = worker.SelectList(new List<string> { "f_tasks as t", "f_tasks_points as p" }, "t.name", "t.task_id=p.task_id and p.geo_id=" + geo_id, true, "");
            if (list == null) return string.Empty;
            return string.Join(", ", list);
        }

        /// <summary>
        /// Выполнение задания по треку: фактические начало и конец, посещения точек и нарушения
        /// </summary>
        public fmTaskVisit getPostAlarms(FMWork worker, List<TrackPoint> coords, FObject obj, string lang)
        {
            // The result is returned even when an exception is caught, so it may be only partly
            // filled.
            fmTaskVisit res = new fmTaskVisit();
            try
            {
                TimeSpan dev = TimeSpan.FromMinutes(deviation);
                ApiTrack track = new ApiTrack();
                // Example: with deviation 10 and a task from 08:00 to 17:00, only track points
                // from 07:50 to 17:10 are checked.
                track.coords = coords.Where(x => x.dt >= Date_start - dev && x.dt <= Date_finish + dev).ToList();
                foreach (fmTaskPoint p in points)
                {
                    // The zone is loaded before getZoneEntrances is called on p.zone.
                    p.loadZone(worker);
                    List<ReportsManager.PeriodsWithDist> ents = p.zone.getZoneEntrances(track);
                    // A point with no entrance gets a NoVisited alarm spanning its planned window,
                    // and it adds no visits.
                    if (ents.Count == 0)
                    {
                        res.alarms.Add(new fmTaskAlarm(p.Date_start, p.Date_finish, WebStatic.lang.translate("NoVisited", lang) + ": " + p.Geo_name));
                        continue;
                    }
                    // Every entrance counts as a visit, but only the first one is checked against
                    // the point's window widened by the deviation.
                    foreach (ReportsManager.PeriodsWithDist e in ents)
                        res.pointVisits.Add(new fmTaskPointVisit(p, e));
                    // первое посещение вне времени точки
                    if (ents[0].begin < p.Date_start - dev || ents[0].begin > p.Date_finish + dev)
                        res.alarms.Add(new fmTaskAlarm(ents[0].begin, ents[0].end, WebStatic.lang.translate("TaskPointOutOfTime", lang) + ": " + p.Geo_name));
                }
                // With no visits at all, realBegin and realEnd stay DateTime.MinValue, and the
                // order, downtime and event checks and the final alarm sort are all skipped.
                if (res.pointVisits.Count == 0) return res;
                res.pointVisits = res.pointVisits.OrderBy(x => x.visit.begin).ToList();
                res.realBegin = res.pointVisits[0].visit.begin;
                // The maximum end is used rather than the last visit's end, because a visit that
                // starts earlier can end later.
                res.realEnd = res.pointVisits.Max(x => x.visit.end);

                // нарушение порядка посещения точек
                if (points_in_series)
                {
                    // index holds the highest point Index seen so far. A visit with a lower Index
                    // is flagged and leaves index unchanged. Example: indexes 1, 3, 2, 4 flag only
                    // the visit to 2.
                    int index = -1;
                    foreach (fmTaskPointVisit v in res.pointVisits)
                    {
                        if (v.point.Index < index)
                            res.alarms.Add(new fmTaskAlarm(v.visit.begin, v.visit.end, WebStatic.lang.translate("TaskPointsOrder", lang) + ": " + v.point.Geo_name));
                        else index = v.point.Index;
                    }
                }

                // простои дольше допустимого, кроме обеденного перерыва
                if (downtime && downtime_value > 0)
                {
                    // DateTime.MinValue marks that no stop is open.
                    DateTime stopBegin = DateTime.MinValue;
                    foreach (TrackPoint tp in track.coords)
                    {
                        // Only track points between the first and last actual visits are
                        // considered.
                        if (tp.dt < res.realBegin || tp.dt > res.realEnd) continue;
                        if (tp.speed == 0)
                        {
                            // A stop starts at the first zero-speed point and stays open through
                            // the following zero-speed points.
                            if (stopBegin == DateTime.MinValue) stopBegin = tp.dt;
                            continue;
                        }
                        if (stopBegin == DateTime.MinValue) continue;
                        // A stop counts as lunch when its start time of day falls within
                        // [eat_start, eat_finish). With a break from 12:00 to 13:00, a stop from
                        // 12:30 to 14:00 is ignored entirely.
                        bool eat = eat_start != eat_finish && stopBegin.TimeOfDay >= eat_start && stopBegin.TimeOfDay < eat_finish;
                        // A stop lasts until the first moving point. Example: downtime_value 15, a
                        // stop starting at 10:00 and movement at 10:20 gives 20 > 15, so an alarm
                        // is raised. A stop still open at the end of the track raises no alarm.
                        if (!eat && (tp.dt - stopBegin).TotalMinutes > downtime_value)
                            res.alarms.Add(new fmTaskAlarm(stopBegin, tp.dt, WebStatic.lang.translate("TaskDowntime", lang)));
                        stopBegin = DateTime.MinValue;
                    }
                }

                // события системы событий за время выполнения
                if (View_events)
                {
                    // Joins the object's alarm records with their event names, keeping alarms
                    // whose atime lies within [realBegin, realEnd].
                    DataTable dt = worker.SelectTable(new List<string> { "f_alarms as a", "f_events as e" }, new List<string> { "a.atime", "a.ztime", "e.name" },
                        "a.event_id=e.event_id and a.o_id=" + obj.oid + " and a.atime>=" + worker.GetDateTime(res.realBegin) + " and a.atime<=" + worker.GetDateTime(res.realEnd), false, "");
                    foreach (DataRow r in dt.Rows)
                    {
                        DateTime atime = Convert.ToDateTime(r["atime"]);
                        // An alarm with no end time is treated as lasting until realEnd.
                        DateTime ztime = Convert.IsDBNull(r["ztime"]) ? res.realEnd : Convert.ToDateTime(r["ztime"]);
                        res.alarms.Add(new fmTaskAlarm(atime, ztime, r["name"].ToString()));
                    }
                }
                res.alarms = res.alarms.OrderBy(x => x.period.begin).ToList();
            }
            catch (Exception ex)
            {
                worker.AddError("getPostAlarms, task_id=" + Uid, ex);
            }
            return res;
        }
    }
}
