/*
 * Stores and reads work schedules and the links that attach them to objects. fmSchedule holds a
 * date range, a time zone, time spans and two lists of special days. Parse rebuilds it from an
 * f_schedules row by splitting semicolon-separated text columns, and Save2db writes the same text
 * forms back, inserting when schedule_id is 0 and updating otherwise. fmSchedulePart is one span,
 * stored as comma-separated minutes and weekday numbers. fmScheduleObj links one object to a work
 * schedule and three shift schedules in f_schedules_obj and loads each through fmSchedule.Load.
 * Writes that change schedules or links also mark the affected objects as changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using NORTALIN.Web;

namespace NORTALIN.Schedules
{
    /// <summary>
    /// Описывает расписание. В него входят интервалы (Spans). Можно указать дни исключения из этого расписания (ExcDays)
    /// </summary>
    public class fmSchedule
    {
        /// <summary>
        /// Уникальный ID в БД
        /// </summary>
        public ulong schedule_id { get { return _schedule_id; } set { _schedule_id = value; } }

        /// <summary>
        /// ID компании к которой относится
        /// </summary>
        public ulong company_id { get { return _company_id; } set { _company_id = value; } }
        /// <summary>
        /// Название расписания
        /// </summary>
        public string name { get { return _name; } set { _name = value; } }
        /// <summary>
        /// Часовой пояс сервера для которого это расписание действует
        /// </summary>
        public double timezone { get { return _timezone; } set { _timezone = value; } }
        /// <summary>
        /// С какой даты действует расписание
        /// </summary>
        public DateTime From { get { return _From; } set { _From = value; } }
        /// <summary>
        /// По какую дату действует расписание
        /// </summary>
        public DateTime To { get { return _To; } set { _To = value; } }
        /// <summary>
        /// Список интервалов для этого расписания
        /// </summary>
        public List<fmSchedulePart> Spans { get { return _Spans; } set { _Spans = value; } }
        /// <summary>
        /// Список дней когда расписание не действует. Передается в формате YYYY-MM-DD 00:00  Для старых дней расписаний в 
        /// сохранении сетки мы записываем название месяца вместе с годом. Для обратной совместимости делаем использование
        /// стандартных функций с проверкой на try {}
        /// </summary>
        public List<DateTime> ExcDays { get { return _ExcDays; } set { _ExcDays = value; } }
        /// <summary>
        /// Список дней когда расписание действует, несмотря на то, что по нему это день - выходной
        /// </summary>
        public List<DateTime> WorkDays { get { return _WorkDays; } set { _WorkDays = value; } }
        /// <summary>
        /// только для расписания в отчете о пробеге, всегда только одно расписание - рабочая неделя. особенность расписания в том что когда оно становится недействительным мы не удаляем это расписание, а меняем дату From, делая лишь действительной со следующего дня с таким же временем From
        /// </summary>
        public bool isWorkShedule { get { return _isWorkShedule; } set { _isWorkShedule = value; } }

        private ulong _schedule_id = 0;
        private ulong _company_id = 0;
        private string _name = "";
        private double _timezone = 0;
        /// <summary>
        /// With these defaults a new schedule has no limits: From starts at DateTime.MinValue and
        /// To at DateTime.MaxValue.
        /// </summary>
        private DateTime _From = DateTime.MinValue;
        private DateTime _To = DateTime.MaxValue;
        private List<fmSchedulePart> _Spans = new List<fmSchedulePart>();
        /// <summary>
        /// Dates are compared by exact value in isWorkDay, so entries only match when they are at
        /// midnight; dates parsed from the stored YYYY-MM-DD text are.
        /// </summary>
        private List<DateTime> _ExcDays = new List<DateTime>();
        private List<DateTime> _WorkDays = new List<DateTime>();
        /// <summary>
        /// Read and written only when WebStatic.isRNIS is true; otherwise it stays false.
        /// </summary>
        private bool _isWorkShedule = false;
        /// <summary>
        /// Filled from the tzid column when that column exists, and written in both the insert and
        /// the update in Save2db.
        /// </summary>
        public string timeZoneName = "";

        /// <summary>
        /// Чтение изн строки из БД
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public static fmSchedule Parse(DataRow dr)
        {
            // A failure on any required column (uid, company_id, sch_name, from, to, tz, spans,
            // excdays, and workdays or is_work_shed when isRNIS is set) is caught by the outer
            // catch and gives null. One bad value therefore discards the whole schedule, and a
            // null row also gives null.
            try
            {
                fmSchedule result = new fmSchedule();
                result.schedule_id = UInt64.Parse(dr["uid"].ToString());
                result.company_id = UInt64.Parse(dr["company_id"].ToString());
                result.name = dr["sch_name"].ToString();
                result.From = DateTime.Parse(dr["from"].ToString());
                result.To = DateTime.Parse(dr["to"].ToString());
                result.timezone = WebStatic.StrToDbl(dr["tz"]);
                // tzid is read inside its own try, so a row from a table without that column still
                // parses and timeZoneName stays empty.
                try
                {
                    result.timeZoneName = dr["tzid"].ToString(); // just additional info about timeсzone name
                }
                catch { } // do nothing - it is a старт от старой базы без графы tzid
                
                // spans holds entries such as "480,540,1,2,3,4,5;". Each piece between semicolons
                // goes to fmSchedulePart.Parse, which reads this one as a start at minute 480 that
                // lasts 540 minutes on days 1 to 5.
                string spans = dr["spans"].ToString();

                //Устанавливаем интервалы для расписания
                if (!string.IsNullOrEmpty(spans))
                {
                    string[] sps = spans.Split(';');
                    foreach (string item in sps)
                    {
                        // Needed because Save2db ends every entry with ';', so splitting always
                        // leaves an empty last piece.
                        if (string.IsNullOrWhiteSpace(item))
                        {
                            continue;
                        }
                        fmSchedulePart sp = fmSchedulePart.Parse(item);
                        // Pieces that fmSchedulePart.Parse rejects (fewer than three fields or a
                        // non-integer value) are dropped without failing the schedule.
                        if (sp != null) result.Spans.Add(sp);
                    }
                }

                //Устанавливаем даты исключения для расписания
                string exSpans = dr["excdays"].ToString();
                if (!string.IsNullOrEmpty(exSpans))
                {
                    string[] sps = exSpans.Split(';');
                    foreach (string item in sps)
                    {
                        if (string.IsNullOrWhiteSpace(item))
                        {
                            continue;
                        }
                        DateTime day;
                        // Entries that do not parse as a date are skipped instead of aborting the
                        // row, which keeps older stored formats from breaking the load.
                        if (DateTime.TryParse(item, out day))
                            result.ExcDays.Add(day);
                    }
                }

                // workdays and is_work_shed are read only in this mode. If Convert.ToBoolean
                // cannot convert is_work_shed, the exception reaches the outer catch and the whole
                // Parse returns null.
                if (WebStatic.isRNIS)
                {
                    //Устанавливаем даты рабочих дней для расписания
                    string wSpans = dr["workdays"].ToString();
                    if (!string.IsNullOrEmpty(wSpans))
                    {
                        string[] sps = wSpans.Split(';');
                        foreach (string item in sps)
                        {
                            if (string.IsNullOrWhiteSpace(item))
                            {
                                continue;
                            }
                            DateTime day;
                            if (DateTime.TryParse(item, out day))
                                result.WorkDays.Add(day);
                        }
                    }

                    result.isWorkShedule = Convert.ToBoolean(dr["is_work_shed"]);
                }

                return result;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Сохранение в БД
        /// </summary>
        /// <param name="worker"></param>
        /// <returns></returns>
        public int Save2db(FMWork worker)
        {
            // Returns 1 after an insert, the UpdateWhere result after an update, or -1 after a
            // logged exception.
            try
            {
                // Every span is written with a trailing ';'. For example, two spans become
                // "480,540,1,2;1200,120,6;", and Parse splits that back and skips the empty tail.
                string spString = "";
                foreach (fmSchedulePart sp in Spans)
                {
                    spString += sp.getString2db() + ";";
                }
                string exString = "";
                foreach (DateTime exd in ExcDays)
                {
                    // Keeps only the text before the first space of the worker.GetDateTime result,
                    // so each exception day is stored as its date part alone.
                    exString += worker.GetDateTime(exd).Split(' ')[0] + ";";
                }

                // рабочие дни для выходов на линию
                string exwString = "";
                // WorkDays is always serialized here, but the text reaches the database only in
                // the isRNIS branches below.
                foreach (DateTime wd in WorkDays)
                {
                    exwString += worker.GetDateTime(wd).Split(' ')[0] + ";";
                }

                // A schedule_id of 0 means the schedule is not stored yet: it is inserted and
                // keeps the id returned. This path returns 1 at once and does not touch f_objects,
                // unlike the update path.
                if (this.schedule_id == 0)
                {
                    // The field and value lists are matched by position, so both must stay the
                    // same length and order. The isRNIS variant adds workdays and is_work_shed
                    // written as "1" or "0".
                    if (!WebStatic.isRNIS)
                        this.schedule_id = worker.InsertAndLastId("f_schedules", new List<string> { "company_id", "sch_name", "from", "to", "tz", "spans", "excdays", "tzid" }
                                                                         , new List<string> { this.company_id.ToString(), this.name, worker.GetDateTime(this.From), worker.GetDateTime(this.To), this.timezone.ToString(), spString, exString, timeZoneName }, "");
                    else
                        this.schedule_id = worker.InsertAndLastId("f_schedules", new List<string> { "company_id", "sch_name", "from", "to", "tz", "spans", "excdays", "tzid", "workdays", "is_work_shed" }
                                                                         , new List<string> { this.company_id.ToString(), this.name, worker.GetDateTime(this.From), worker.GetDateTime(this.To), this.timezone.ToString(), spString, exString, timeZoneName,exwString,_isWorkShedule?"1":"0" }, "");
                    return 1;
                }
                int retCode = -1;

                // Updates the row with uid equal to schedule_id, using the same column sets as the
                // insert branch.
                if (!WebStatic.isRNIS)
                    retCode = worker.UpdateWhere("f_schedules", new List<string> { "company_id", "sch_name", "from", "to", "tz", "spans", "excdays", "tzid" }
                                                                         , new List<string> { this.company_id.ToString(), this.name, worker.GetDateTime(this.From), worker.GetDateTime(this.To), this.timezone.ToString(), spString, exString, timeZoneName }, "uid=" + this.schedule_id, "");
                else
                    retCode = worker.UpdateWhere("f_schedules", new List<string> { "company_id", "sch_name", "from", "to", "tz", "spans", "excdays", "tzid", "workdays", "is_work_shed" }
                                                                         , new List<string> { this.company_id.ToString(), this.name, worker.GetDateTime(this.From), worker.GetDateTime(this.To), this.timezone.ToString(), spString, exString, timeZoneName, exwString, _isWorkShedule ? "1" : "0" }, "uid=" + this.schedule_id, "");


                //Устанавливаем время последнего изменения для объектов, которые связаны с этим расписанием.
                List<string> list_object = worker.SelectList("f_schedules_obj", "object_id", String.Format("schedule_id={0} or shift1={0} or shift2={0} or shift3={0}", this.schedule_id), true, "");

                // Objects are linked when this schedule is their work schedule or any of their
                // three shifts. Their ids are joined, for example 5 and 9 into "5,9", so that one
                // IN update sets last_change to the current UTC time.
                if ((list_object != null) && (list_object.Count > 0))
                {
                    string object_ids = String.Join<string>(",", list_object.ToArray()); //Составлем строку
                    //Установим всем этим объектам дату изменения
                    worker.UpdateWhere("f_objects", "last_change", worker.GetDateTime(DateTime.UtcNow), "object_id in(" + object_ids + ")", "");
                }

                return retCode;
            }
            catch (Exception ex)
            {
                worker.AddError("Schedule Save2db()", ex);
                return -1;
            }
        }


        /// <summary>
        /// Получение из БД
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="schedule_id"></param>
        /// <returns></returns>
        public static fmSchedule Load(FMWork worker, ulong schedule_id)
        {
            // An id of 0 returns null without a query. Otherwise the row goes to Parse, which also
            // returns null when the row is missing or unreadable.
            if (schedule_id!=0)
                return fmSchedule.Parse(worker.SelectRow("f_schedules", "uid=" + schedule_id, ""));
            
            return null;
        }
        /// <summary>
        /// Takes the row with is_work_shed set to 1; if several rows match, which one is used
        /// depends on worker.SelectRow.
        /// </summary>
        public static fmSchedule LoadReportSchedule(FMWork worker)
        {
            return fmSchedule.Parse(worker.SelectRow("f_schedules", "is_work_shed=1", ""));
        }

        public int Delete(FMWork worker)
        {
            // Linked objects are listed before anything is deleted, because afterwards no
            // f_schedules_obj rows name this schedule and the list could not be built.
            try
            {
                //Устанавливаем время последнего изменения для объектов, которые связаны с этим расписанием.
                List<string> list_object = worker.SelectList("f_schedules_obj", "object_id", String.Format("schedule_id={0} or shift1={0} or shift2={0} or shift3={0}", this.schedule_id), true, "");

                // The four deletes remove every link row that names this schedule in any column.
                // This includes whole rows whose other columns point to different schedules.
                worker.Delete("f_schedules_obj", "schedule_id=" + this.schedule_id, "");
                worker.Delete("f_schedules_obj", "shift1=" + this.schedule_id, "");
                worker.Delete("f_schedules_obj", "shift2=" + this.schedule_id, "");
                worker.Delete("f_schedules_obj", "shift3=" + this.schedule_id, "");

                // Only the result of the f_schedules delete is returned; the results of the link
                // deletes are ignored.
                int retCode = worker.Delete("f_schedules", "uid=" + this.schedule_id, "");

                if ((list_object != null) && (list_object.Count > 0))
                {
                    string object_ids = String.Join<string>(",", list_object.ToArray()); //Составлем строку
                    //Установим всем этим объектам дату изменения
                    worker.UpdateWhere("f_objects", "last_change", worker.GetDateTime(DateTime.UtcNow), "object_id in(" + object_ids + ")", "");
                }

                return retCode;
            }
            catch (Exception ex)
            {
                worker.AddError(String.Format("Delete() in WebStatic.cs"), ex);
                return -1;
            }
        }

        /// <summary>
        /// Для дебага
        /// </summary>
        public string getFields()
        {
            // Returns a one-line field dump with the span count instead of the span contents.
            return "_schedule_id=" + _schedule_id + ", _company_id" + _company_id + ", _name=" + _name + ", _timezone=" + _timezone + ", _from=" + _From + "_to=" + _To + ", _spans.Count=" + _Spans.Count;
        }

        public bool isWorkDay(DateTime day)
        {
            bool result = false;
            // WorkDays is checked first, so a date that appears in both WorkDays and ExcDays
            // counts as a working day. Only the date part of the argument is compared.
            if (WorkDays.Contains(day.Date)) return true;
            if (ExcDays.Contains(day.Date)) return false;
            // A day is a working day when any span lists its weekday number as mapped by
            // ReportsManager.getSheduleSpanDayOfWeek. Span times and the From and To range are not
            // consulted, and a schedule with no spans has no working days except WorkDays.
            foreach (fmSchedulePart part in Spans)
            {
                if (part.OnDays.Contains(ReportsManager.getSheduleSpanDayOfWeek(day.DayOfWeek))) return true;
            }
            
            
            
            return result;
        }


        /// <summary>
        /// Получить строковое представление интервалов в расписании
        /// </summary>
        /// <returns></returns>
        public string GetIntervalsString(string lang)
        {
            string sps_data = "";

            // Each span becomes "|HH:mm - HH:mm days|", measured from midnight of an empty
            // DateTime. For example, from 480 with duration 540 on days 1 and 2 gives "|08:00 -
            // 17:00 Mon, Tue|" with translated names. A span that crosses midnight shows the end
            // time wrapped, so 1320 plus 180 gives "22:00 - 01:00".
            foreach (var sp in this.Spans)
            {
                DateTime dt = new DateTime();
                dt = dt.AddMinutes(sp.from);
                sps_data += "|" + dt.ToString("HH:mm");
                dt = dt.AddMinutes(sp.duration);
                sps_data += " - " + dt.ToString("HH:mm");

                sps_data += DaysToString(sp.OnDays, lang);

                sps_data += "|";
            }

            // Отрежем строковое представление интевалов до 60 символов, чтобы не выходило 
            // за границы контейнера с выводом данных. 
            if (sps_data.Length > 60)
            {
                // Cuts the text to 60 characters and adds "...". This can split an entry in the
                // middle, so the result suits display only.
                sps_data = sps_data.Substring(0, 60) + "...";
            }

            return sps_data;
        }

        /// <summary>
        /// Стоковое представление дней
        /// </summary>
        /// <param name="days"></param>
        /// <param name="lang"></param>
        /// <returns></returns>
        protected string DaysToString(List<int> days, string lang)
        {
            // Starts with a space so the day names are separated from the preceding time range.
            string day_str = " ";
            int count = 0;
            // Numbers 1 to 7 map to Mon through Sun. Other values add no name but still advance
            // count, so for example {8, 1} gives " , Mon".
            foreach (int day in days)
            {
                if (count != 0) day_str += ", ";

                switch (day)
                {
                    case 1: day_str += WebStatic.lang.translate("Mon", lang).ToString(); break;
                    case 2: day_str += WebStatic.lang.translate("Tue", lang).ToString(); break;
                    case 3: day_str += WebStatic.lang.translate("Wed", lang).ToString(); break;
                    case 4: day_str += WebStatic.lang.translate("Thu", lang).ToString(); break;
                    case 5: day_str += WebStatic.lang.translate("Fri", lang).ToString(); break;
                    case 6: day_str += WebStatic.lang.translate("Sat", lang).ToString(); break;
                    case 7: day_str += WebStatic.lang.translate("Sun", lang).ToString(); break;
                }

                count++;
            }

            return day_str;
        }

    }

    
    /// <summary>
    /// Этот класс описывает интервал из расписания. Содержит в себя время в минутах (from), когда начинается интервал
    /// и его длительность в минутах. Еще есть список дней недели на которые распространяется данный интервал
    /// </summary>
    [Serializable]
    public class fmSchedulePart
    {
        /// <summary>
        /// Start of the span in minutes after midnight; 480 is 08:00 as GetIntervalsString prints
        /// it.
        /// </summary>
        private int _from = 0;
        /// <summary>
        /// Length in minutes; Parse turns a stored 0 into 1440, a whole day, and getString2db then
        /// writes 1440.
        /// </summary>
        private int _duration = 0;
        /// <summary>
        /// Weekday numbers, which DaysToString reads as 1 for Monday through 7 for Sunday.
        /// </summary>
        private List<int> _OnDays = new List<int>();
        public int from { get { return _from; } set { _from = value; } }
        public int duration { get { return _duration; } set { _duration = value; } }
        public List<int> OnDays { get { return _OnDays; } set { _OnDays = value; } }

        //Метод чтения из строки
        public static fmSchedulePart Parse(string str)
        {
            // The format is "from,duration,day,day...". For example, "0,0,6,7" becomes from 0 with
            // duration 1440 on days 6 and 7. Fewer than three fields returns null, and any field
            // that is not an integer makes the catch return null. A span saved with no days has
            // only two fields and is rejected when read back.
            try
            {
                if (!string.IsNullOrEmpty(str))
                {
                    string[] strs = str.Split(',');
                    if (strs.Length < 3)
                        return null;
                    fmSchedulePart sp = new fmSchedulePart();
                    sp.from = Int32.Parse(strs[0]);
                    sp.duration = Int32.Parse(strs[1]);
                    if (sp.duration == 0) sp.duration = 1440;
                    for (int i = 2; i < strs.Length; i++)
                    {
                        sp.OnDays.Add(Int32.Parse(strs[i]));
                    }
                    return sp;
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Does the inverse of Parse: writes from, duration and each day separated by commas, with
        /// no trailing comma. The ';' between spans is added by fmSchedule.Save2db.
        /// </summary>
        public string getString2db()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(from);
            sb.Append(',');
            sb.Append(duration);
            foreach (int d in this.OnDays)
            {
                sb.Append(',');
                sb.Append(d);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Получить список расписаний
    /// </summary>
    [Serializable]
    public class fmScheduleObj
    {
        private ulong uid = 0;
        private ulong object_id = 0;
        /// <summary>
        /// Each slot starts as an empty fmSchedule, but Parse replaces a slot with null when its
        /// column is empty.
        /// </summary>
        private fmSchedule workTime = new fmSchedule();
        private fmSchedule shift1 = new fmSchedule();
        private fmSchedule shift2 = new fmSchedule();
        private fmSchedule shift3 = new fmSchedule();

        public ulong Uid { get { return this.uid; } set { this.uid = value; } }
        public ulong Object_id { get { return this.object_id; } set { this.object_id = value; } }
        public fmSchedule WorkTime { get { return this.workTime; } set { this.workTime = value; } }
        public fmSchedule Shift1 { get { return this.shift1; } set { this.shift1 = value; } }
        public fmSchedule Shift2 { get { return this.shift2; } set { this.shift2 = value; } }
        public fmSchedule Shift3 { get { return this.shift3; } set { this.shift3 = value; } }

        public static fmScheduleObj Parse(FMWork worker, DataRow row)
        {
            try
            {
                fmScheduleObj result = new fmScheduleObj();
                result.uid = Convert.ToUInt64(row["uid"]);
                result.object_id = Convert.ToUInt64(row["object_id"]);
                // An empty column, including DBNull whose ToString is empty, gives a null slot. A
                // stored 0 goes to Load, which also returns null, so a row costs up to four extra
                // queries.
                if (!string.IsNullOrEmpty(row["schedule_id"].ToString()))
                    result.workTime = fmSchedule.Load(worker, Convert.ToUInt64(row["schedule_id"]));
                else
                    result.workTime = null;
                if (!string.IsNullOrEmpty(row["shift1"].ToString()))
                    result.shift1 = fmSchedule.Load(worker, Convert.ToUInt64(row["shift1"]));
                else
                    result.shift1 = null;
                if (!string.IsNullOrEmpty(row["shift2"].ToString()))
                    result.shift2 = fmSchedule.Load(worker, Convert.ToUInt64(row["shift2"]));
                else
                    result.shift2 = null;
                if (!string.IsNullOrEmpty(row["shift3"].ToString()))
                    result.shift3 = fmSchedule.Load(worker, Convert.ToUInt64(row["shift3"]));
                else
                    result.shift3 = null;

                return result;
            }
            catch (Exception ex)
            {
                // Any conversion failure is logged and the whole link is dropped as null.
                worker.AddError("fmScheduleObj Parse()", ex);
                return null;
            }
        }
        public static fmScheduleObj LoadByObjId(FMWork worker, ulong object_id)
        {
            try
            {
                // An id of 0 or no matching row gives null. If several link rows exist for the
                // object, only the one SelectRow returns is used.
                if (object_id!=0)
                {
                    DataRow row = worker.SelectRow("f_schedules_obj", "object_id=" + object_id, "");
                    if (row != null)
                        return fmScheduleObj.Parse(worker, row);
                }
                return null;
            }
            catch (Exception ex)
            {
                worker.AddError("fmScheduleObj LoadByObjId()", ex);
                return null;
            }
        }
        public static List<fmScheduleObj> LoadByListObjId(FMWork worker, List<ulong> objectIds)
        {
            List<fmScheduleObj> result = new List<fmScheduleObj>();
            try
            {
                DataTable dt = null;
                bool needFilterInCode = false;
                // Up to 100 ids are filtered in SQL with IN. A longer list reads the whole table
                // and filters here with List.Contains, so 150 ids mean one full read and a linear
                // search for each row.
                if (objectIds.Count <= 100)
                {
                    dt = worker.SelectTable("f_schedules_obj", "object_id in(" + String.Join<ulong>(",", objectIds) + ")", true, "");
                }
                else
                {
                    dt = worker.SelectTable("f_schedules_obj", false, "");
                    needFilterInCode = true;
                }
                // A null table returns the empty list. After an exception the rows collected so
                // far are still returned.
                if (dt == null) return result;
                foreach (DataRow row in dt.Rows)
                {
                    if (needFilterInCode == true)
                    {
                        ulong object_id = Convert.ToUInt64(row["object_id"]);
                        if (!objectIds.Contains(object_id))
                        {
                            continue;
                        }
                    }
                    fmScheduleObj schedule = fmScheduleObj.Parse(worker, row);
                    if (schedule != null)
                        result.Add(schedule);
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmScheduleObj LoadByListObjId()", ex);
            }
            return result;
        }

        public ulong Save(FMWork worker)
        {
            try
            {
                // Builds parallel field and value lists that start with object_id. A schedule
                // column is added only when its slot is not null, and the value is that schedule's
                // schedule_id.
                List<string> fields = new List<string> { "object_id" };
                List<string> vals = new List<string> { this.object_id.ToString() };
                if ((this.WorkTime != null) && (this.WorkTime != new fmSchedule()))
                {
                    fields.Add("schedule_id"); vals.Add(this.workTime.schedule_id.ToString());
                }
                if ((this.shift1 != null) && (this.shift1 != new fmSchedule()))
                {
                    fields.Add("shift1"); vals.Add(this.shift1.schedule_id.ToString());
                }
                if ((this.shift2 != null) && (this.shift2 != new fmSchedule()))
                {
                    fields.Add("shift2"); vals.Add(this.shift2.schedule_id.ToString());
                }
                if ((this.shift3 != null) && (this.shift3 != new fmSchedule()))
                {
                    fields.Add("shift3"); vals.Add(this.shift3.schedule_id.ToString());
                }

                ulong ret_id = worker.InsertAndLastId("f_schedules_obj", fields, vals, "");

                // The object's change mark is set inside the same try as the insert, so an
                // exception here returns 0 after the row has already been inserted.
                WebStatic.setObjectLastChange(worker, this.object_id, "");

                return ret_id;
            }
            catch (Exception ex)
            {
                worker.AddError("fmScheduleObj Save()", ex);
                return 0;
            }
        }
        /// <summary>
        /// Does the same insert, but the slots are given as ids, and 0 leaves that column out of
        /// the insert.
        /// </summary>
        public static ulong Save(FMWork worker, ulong object_id, ulong schedule_id, ulong shift1, ulong shift2, ulong shift3)
        {
            try
            {
                List<string> fields = new List<string> { "object_id" };
                List<string> vals = new List<string> { object_id.ToString() };
                if (schedule_id != 0)
                {
                    fields.Add("schedule_id"); vals.Add(schedule_id.ToString());
                }
                if (shift1 != 0)
                {
                    fields.Add("shift1"); vals.Add(shift1.ToString());
                }
                if (shift2 != 0)
                {
                    fields.Add("shift2"); vals.Add(shift2.ToString());
                }
                if (shift3 != 0)
                {
                    fields.Add("shift3"); vals.Add(shift3.ToString());
                }

                ulong ret_id = worker.InsertAndLastId("f_schedules_obj", fields, vals, "");

                WebStatic.setObjectLastChange(worker, object_id, "");

                return ret_id;
            }
            catch (Exception ex)
            {
                worker.AddError("fmScheduleObj static Save()", ex);
                return 0;
            }
        }

        public int Update(FMWork worker)
        {
            try
            {
                // All five columns are always listed. Each null slot adds null at its position so
                // that vals stays aligned with fields.
                List<string> fields = new List<string> { "object_id", "schedule_id", "shift1", "shift2", "shift3" };
                List<string> vals = new List<string> { this.object_id.ToString() };
                if ((this.WorkTime != null) && (this.WorkTime != new fmSchedule()))
                    vals.Add(this.workTime.schedule_id.ToString());
                else vals.Add(null);
                if ((this.shift1 != null) && (this.shift1 != new fmSchedule()))
                    vals.Add(this.shift1.schedule_id.ToString());
                else vals.Add(null);
                if ((this.shift2 != null) && (this.shift2 != new fmSchedule()))
                    vals.Add(this.shift2.schedule_id.ToString());
                else vals.Add(null);
                if ((this.shift3 != null) && (this.shift3 != new fmSchedule()))
                    vals.Add(this.shift3.schedule_id.ToString());
                else vals.Add(null);

                int ret_code = worker.UpdateWhere("f_schedules_obj", fields, vals, "uid=" + this.uid, "");

                WebStatic.setObjectLastChange(worker, this.object_id, "");

                return ret_code;
            }
            catch (Exception ex)
            {
                worker.AddError("fmScheduleObj Update()", ex);
                return -1;
            }
        }
        public int Delete(FMWork worker)
        {
            try
            {
                // object_id is read from the stored row before it is deleted, so the change mark
                // goes to the object that the row actually linked, not to Object_id.
                ulong object_id = Convert.ToUInt64(worker.SelectField("f_schedules_obj", "object_id", "uid=" + this.uid, ""));

                int ret_code = worker.Delete("f_schedules_obj", "uid=" + this.uid, "");

                WebStatic.setObjectLastChange(worker, object_id, "");

                return ret_code;
            }
            catch (Exception ex)
            {
                worker.AddError("fmScheduleObj Delete()", ex);
                return -1;
            }
        }
        /// <summary>
        /// Removes every link row for the object and marks the object changed, passing transId to
        /// both calls.
        /// </summary>
        public static int DeleteByObjectId(FMWork worker, ulong object_id, string transId = "")
        {
            int ret_code = worker.Delete("f_schedules_obj", "object_id=" + object_id, transId);

            WebStatic.setObjectLastChange(worker, object_id, transId);

            return ret_code;
        }

        public static int DeleteByScheduleId(FMWork worker, ulong schedule_id)
        {
            // Only links in which this id is the work schedule are found and deleted; the shift
            // columns are not checked here, unlike in fmSchedule.Delete.
            List<string> _list_object = worker.SelectList("f_schedules_obj", "object_id", "schedule_id=" + schedule_id, true, "");

            int ret_code = worker.Delete("f_schedules_obj", "schedule_id=" + schedule_id, "");

            for (int i = 0; i < _list_object.Count; i++)
                WebStatic.setObjectLastChange(worker, Convert.ToUInt64(_list_object[i]), "");

            return ret_code;
        }
    }
}
