/*
 * Maps rows of the f_driver_obj table, each recording that a driver was assigned to an object from
 * a given date, and answers questions about those assignments. Instance methods Create, Update and
 * Delete write one row through the shared static fmReferenceBase.worker and report the outcome as
 * a text message. Static loaders join the assignment with f_drivers and f_objects and turn each
 * row into an object through Parse, which also fills the read-only driver and object names. Other
 * static methods take a FMWork explicitly to find which driver held an object at a moment, split a
 * time range into driver periods, or list current or filtered assignments for a company.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Web;

namespace NORTALIN.Reference
{
    /// <summary>
    /// One assignment row. Uid is zero until Create succeeds or Parse reads it from the database,
    /// and Update and Delete address the row by that Uid.
    /// </summary>
    [Serializable]
    public class fmDriverObj
    {
        #region FIELDS

        /// <summary>
        /// Идентификатор в таблице
        /// </summary>

        public UInt64 Uid { get; set; }
        
        /// <summary>
        /// Идентификатор водителя
        /// </summary>
        public UInt64 Driver_id { get; set; }
        
        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        public UInt64 Object_id { get; set; }
        
        /// <summary>
        /// Дата назначения
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Имя водителя
        /// </summary>
        public string NameDriver { get { return nameDriver; } }

        /// <summary>
        /// Имя объекта
        /// </summary>
        public string NameObject { get { return nameObject; } }

        #endregion // Fields

        #region PRIVATS
        // Доп. информация
        string nameDriver = String.Empty;
        /// <summary>
        /// Both names are set only by Parse from the joined driver_name and object_name columns, so
        /// objects built by the constructors keep empty names.
        /// </summary>
        string nameObject = String.Empty;

        /// <summary>
        /// Wraps the value in percent signs for a SQL LIKE substring match, e.g. "Truck" becomes
        /// "%Truck%"; callers skip it for null or empty input.
        /// </summary>
        private static string likePattern(string value)
        {
            return "%" + value + "%";
        }
        #endregion


        //----------------------------------------------------------------------
        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public fmDriverObj()
        {
        }

        /// <summary>
        /// Конструктор с параметрами
        /// </summary>
        public fmDriverObj(UInt64 dirver_id, UInt64 object_id, DateTime date)
        {
            Driver_id = dirver_id;
            Object_id = object_id;
            Date = date;
        }

        //----------------------------------------------------------------------
        #region PUBLICS

        //----------------------------------------------------------------------
        /// <summary>
        /// Создание записи в базе
        /// </summary>
        public string Create(string transId = "")
        {
            try
            {
                // The insert returns the new key, with the date formatted by the worker for the
                // SQL text; a result of zero is treated as failure.
                Uid = fmReferenceBase.worker.InsertAndLastId("f_driver_obj",
                    new List<string> { "driver_id", "object_id", "date" },
                    new List<string> { Driver_id.ToString(), Object_id.ToString(), fmReferenceBase.worker.GetDateTime(Date) }, transId);
                // On failure the worker's Error text is returned instead of the success message,
                // so callers can tell the cases apart only by the string.
                if (Uid == 0) return fmReferenceBase.worker.Error;

                // Success text carries the new key, e.g. "Ok - id:42".
                return "Ok - id:" + Uid;
            }
            catch (Exception e)
            {
                // Exceptions are logged through the worker, and their message is returned as the
                // result instead of being rethrown.
                fmReferenceBase.worker.AddError("Create() in fmDriverObj.cs", e);
                return e.Message;
            }
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Обновление записи в базе
        /// </summary>
        public string Update(string transId = "")
        {
            try
            {
                // Rewrites all three columns of the row matched by uid=Uid, so the object should
                // come from Create or Parse first.
                int ret = fmReferenceBase.worker.UpdateWhere("f_driver_obj",
                    new List<string> { "driver_id", "object_id", "date" },
                    new List<string> { Driver_id.ToString(), Object_id.ToString(), fmReferenceBase.worker.GetDateTime(Date) }, "uid=" + Uid, transId);
                // Only -1 from UpdateWhere counts as failure; any other count, including zero
                // matched rows, is reported as Ok.
                if (ret == -1) return fmReferenceBase.worker.Error;

                return "Ok - id:" + Uid;
            }
            catch (Exception e)
            {
                fmReferenceBase.worker.AddError("Update() in fmDriverObj.cs", e);
                return e.Message;
            }
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Удалние записи в базе
        /// </summary>
        public string Delete(string transId = "")
        {
            try
            {
                // Deletes only the row keyed by Uid, and as in Update a result of -1 is the only
                // failure signal.
                int ret = fmReferenceBase.worker.Delete("f_driver_obj", "uid=" + Uid, transId);
                if (ret == -1) return fmReferenceBase.worker.Error;

                return "Ok - id:" + Uid;
            }
            catch (Exception e)
            {
                fmReferenceBase.worker.AddError("Delete() in fmDriverObj.cs", e);
                return e.Message;
            }
        }

        /// <summary>
        /// Reads the columns uid, driver_id, object_id, date, driver_name and object_name, so the
        /// row must come from the joined queries below. A missing column or a bad value is logged
        /// and yields null.
        /// </summary>
        public static fmDriverObj Parse(DataRow row)
        {
            try
            {
                fmDriverObj final = new fmDriverObj();
                // A null row, e.g. no match in Load, gives a blank object with Uid 0 rather than
                // null.
                if (row == null) return final;

                final.Uid = Convert.ToUInt64(row["uid"]);
                final.Driver_id = Convert.ToUInt64(row["driver_id"]);
                final.Object_id = Convert.ToUInt64(row["object_id"]);
                // Date goes through its string form, so the text must be parseable under the
                // current culture.
                final.Date = DateTime.Parse(row["date"].ToString());
                final.nameDriver = row["driver_name"].ToString();
                final.nameObject = row["object_name"].ToString();
                return final;
            }
            catch (Exception e) { fmReferenceBase.worker.AddError("Parse() in fmDriverObj.cs", e); return null; }
        }

        public static fmDriverObj Load(UInt64 uid)
        {
            try
            {
                // Joins the assignment to f_drivers and f_objects so that Parse gets driver_name
                // and object_name; the filter picks the row by its uid.
                DataRow row = fmReferenceBase.worker.SelectRow(new List<string>() { "f_driver_obj as tro", "f_drivers as t", "f_objects as o" },
                    new List<string>() { "tro.*", "t.name as driver_name", "object_name" },
                    "tro.driver_id=t.driver_id and o.object_id=tro.object_id and tro.uid=" + uid, "");

                return Parse(row);
            }
            catch (Exception e) { fmReferenceBase.worker.AddError("Load() in fmDriverObj.cs", e); return null; }
        }
        public static fmDriverObj LoadByDriverId(UInt64 driver_id)
        {
            try
            {
                // Same join as Load, but filtered by driver. SelectRow returns a single row, so a
                // driver with several assignments gets only one of them parsed.
                DataRow row = fmReferenceBase.worker.SelectRow(new List<string>() { "f_driver_obj as tro", "f_drivers as t", "f_objects as o" },
                    new List<string>() { "tro.*", "t.name as driver_name", "object_name" },
                    "tro.driver_id=t.driver_id and o.object_id=tro.object_id and t.driver_id=" + driver_id, "");

                return Parse(row);
            }
            catch (Exception e) { fmReferenceBase.worker.AddError("Load() in fmDriverObj.cs", e); return null; }
        }
        /// <summary>
        /// Finds the latest assignment, dated no later than endPeriod, for the driver whose rfid
        /// column matches. The given worker only formats the date, while the query itself goes
        /// through fmReferenceBase.worker.
        /// </summary>
        public static fmDriverObj LoadByDriverRFIDAndPeriod(FMWork worker, string rfid, DateTime endPeriod)
        {
            try
            {
                ulong rfidValue;
                // A tag that is not an unsigned integer, e.g. "AB12", returns null without
                // querying.
                if (!ulong.TryParse(rfid, out rfidValue))
                    return null;
                DataTable dt = fmReferenceBase.worker.SelectTable(new List<string>() { "f_driver_obj as tro", "f_drivers as t", "f_objects as o" },
                    new List<string>() { "tro.*", "t.name as driver_name", "object_name" },
                    string.Format("tro.driver_id=t.driver_id and o.object_id=tro.object_id and tro.date<={0} and t.rfid={1}", worker.GetDateTime(endPeriod), rfidValue),false, "");
                if (dt == null || dt.Rows.Count == 0)
                    return null;
                // Sorting the view by date descending and copying it back puts the most recent
                // qualifying assignment at row 0. For example, rows dated day 1 and day 5 with
                // endPeriod day 10 yield the day 5 row.
                DataView dv = dt.DefaultView;
                dv.Sort = "date desc";
                dt = dv.ToTable();
                return (Parse(dt.Rows[0]));
            }
            catch (Exception e) { fmReferenceBase.worker.AddError("Load() in fmDriverObj.cs", e); return null; }
        }

        /// <summary>
        /// Returns the driver_id of an assignment for the object dated at or before endPeriod, or 0
        /// when none is found or an error is logged. The "date" and false arguments passed to
        /// SelectRow decide which of several matching rows is used.
        /// </summary>
        public static UInt64 GetDriverIdByPeriod(FMWork worker, DateTime endPeriod, UInt64 objectId)
        {
            UInt64 ret = 0;
            try
            {
                DataRow row = worker.SelectRow("f_driver_obj",string.Format( "object_id={0} and date <={1}", objectId, worker.GetDateTime(endPeriod)),
                    "date", false, "");
                if (row != null)
                    ret = Convert.ToUInt64(row["driver_id"].ToString());
            }
            catch (Exception e) { fmReferenceBase.worker.AddError("GetDriverIdByPeriod() in fmDriverObj.cs", e); }
            // A result of 0 stands for both "no driver" and a logged error, so callers cannot tell
            // these cases apart.
            return ret;
        }

        /// <summary>
        /// Удаление всей истории водителей для заданного объекта
        /// </summary>
        /// <param name="object_id"></param>
        public static int DeleteByObjectId(FMWork worker,UInt64 object_id, string transId = "")
        {
            // Removes every assignment of the object, not just one row. There is no try/catch
            // here, so exceptions reach the caller.
            int res = worker.Delete("f_driver_obj", "object_id=" + object_id,transId);
            
            // Only a delete that does not fail (result 0 or more) marks the object as changed,
            // within the same transaction id.
            if (res > -1)
                WebStatic.setObjectLastChange(worker, object_id,transId);
            return res;
        }

        /// <summary>
        /// Возвращает водителя, используя кэш на функцию вызова
        /// </summary>
        /// <param name="allDrivers"></param>
        /// <param name="driverId"></param>
        /// <returns></returns>
        private static fmDriver GetDriver(FMWork worker,ref Hashtable allDrivers, ulong driverId)
        {
            // Assigns the given worker to the shared static one when it is unset, so code reading
            // fmReferenceBase.worker has a connection during the lookup.
            if (fmReferenceBase.worker == null)
                fmReferenceBase.worker = worker;
            
            // allDrivers is a cache keyed by driver id that lives for one GetPeriodsForDriver
            // call, so each driver that is found is constructed only once per call.
            if (allDrivers.ContainsKey(driverId))
                return (fmDriver)allDrivers[driverId];
            else
            {
                fmDriver driver = new fmDriver(driverId);
                // A driver with Uid 0 is treated as not found: it is not cached and null is
                // returned, so the period keeps no name or RFID.
                if (driver != null && driver.Uid != 0)
                {
                    allDrivers[driverId] = driver;
                    return driver;
                }
            }
            return null;
        }

        /// <summary>
        /// Возвращает набор периодов работы водителей для данного периода и объекта
        /// </summary>
        public static List<RFIDPeriods> GetPeriodsForDriver(FMWork worker, DateTime start, DateTime stop, FObject obj)
        {
            // Periods are added newest first. An empty list means there were no assignments, an
            // error occurred, or every assignment is after stop.
            List<RFIDPeriods> final = new List<RFIDPeriods>();
            try
            {
                DataTable dt = worker.SelectTable("f_driver_obj", string.Format("object_id={0}", obj.oid), false, "");
                if (dt == null || dt.Rows.Count == 0)
                    return final;
                // The ascending sort, followed by the reverse loop below, walks assignments from
                // latest to earliest. lastDT holds the date of the most recent in-range assignment
                // handled, or MinValue if there is none yet.
                dt.DefaultView.Sort = "date asc";
                dt = dt.DefaultView.ToTable();
                Hashtable allAssigns = new Hashtable();
                DateTime lastDT = DateTime.MinValue;
                // Example with start 10, stop 20 and assignments A at 5, B at 12 and C at 25: C is
                // skipped because it is after stop, B gives 12–20, then A, the first assignment
                // before start, gives 10–12 and the loop ends.
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    DateTime chDT = Convert.ToDateTime(dt.Rows[i]["date"]);
                    if (chDT > stop)
                        continue;
                    // An assignment inside [start, stop] runs until the next later in-range
                    // assignment (lastDT), or until stop if it is the latest.
                    if (chDT >= start)
                    {
                        RFIDPeriods rp = new RFIDPeriods();
                        rp.oid = obj.oid;
                        rp.obj_name = obj.object_name;
                        rp.start = chDT;
                        rp.stop = stop;
                        fmDriver driver = GetDriver(worker,ref allAssigns, Convert.ToUInt64(dt.Rows[i]["driver_id"]));
                        if (driver != null)
                        {
                            rp.fio = driver.Name;
                            rp.rfid = driver.RFID;
                        }
                        if (lastDT != DateTime.MinValue)
                            rp.stop = lastDT;
                        final.Add(rp);
                        lastDT = chDT;
                        continue;
                    }
                    // The first assignment before start covers the gap from start to the earliest
                    // in-range assignment. When that in-range assignment is exactly at start,
                    // lastDT equals start and no extra period is added.
                    if (lastDT > start)
                    {
                        RFIDPeriods rp = new RFIDPeriods();
                        rp.oid = obj.oid;
                        rp.obj_name = obj.object_name;
                        rp.start = start;
                        rp.stop = lastDT;
                        fmDriver driver = GetDriver(worker,ref allAssigns, Convert.ToUInt64(dt.Rows[i]["driver_id"]));
                        if (driver != null)
                        {
                            rp.fio = driver.Name;
                            rp.rfid = driver.RFID;
                        }
                       final.Add(rp);
                    }
                    // No assignment fell in range, so the one in force before start covers the
                    // whole window.
                    if (lastDT == DateTime.MinValue)
                    {
                        RFIDPeriods rp = new RFIDPeriods();
                        rp.oid = obj.oid;
                        rp.obj_name = obj.object_name;
                        rp.start = start;
                        rp.stop = stop;
                        fmDriver driver = GetDriver(worker,ref allAssigns, Convert.ToUInt64(dt.Rows[i]["driver_id"]));
                        if (driver != null)
                        {
                            rp.fio = driver.Name;
                            rp.rfid = driver.RFID;
                        }
                        final.Add(rp);
                    }
                    // Older assignments cannot affect the window, so the loop stops after the
                    // first one before start. If none exists, the span before the earliest
                    // in-range assignment stays uncovered.
                    break;
                }
            }
            catch (Exception e)
            {
                // Logged with the object id and both bounds; the periods built before the error
                // are still returned.
                worker.AddError("GetPeriodsForDriver() in fmDriverObj.cs. obj_id=" + obj.oid.ToString() + ", start=" + start.ToString() + " - " + stop.ToString(), e);
            }
            return final;
        }

        /// <summary>
        /// For each object assigned to one of the company's drivers, keeps the assignment with the
        /// latest date before the current UTC time, and returns these newest first.
        /// </summary>
        public static IEnumerable<fmDriverObj> LoadActiveByCompanyId(FMWork worker, ulong companyId)
        {

            var allFields = new List<string>() { "f_driver_obj AS a", "f_drivers AS d", "f_objects AS o" };
            var allFields2 = new List<string>() { "a.*", "d.name as driver_name", "o.object_name" };
            // Filters on the driver's company_id so only that company's drivers appear; the bound
            // a.date < UtcNow leaves out assignments dated later.
            var where = "d.company_id=" + companyId + " AND d.driver_id=a.driver_id AND o.object_id=a.object_id AND a.date<" + worker.GetDateTime(DateTime.UtcNow);
            DataTable tbl = worker.SelectTable(allFields, allFields2, where, false, "");
            if (tbl == null || tbl.Rows.Count < 1)
            {
                return new List<fmDriverObj>(); // Build empty list
            }
            var driversPerObj = new List<fmDriverObj>();
            foreach (DataRow row in tbl.Rows)
            {
                driversPerObj.Add(Parse(row));
            }
            // Keeps one entry per Object_id: a later Date replaces the stored one, and on equal
            // dates the first row read stays. For example, rows for object 7 dated 3 and 8 leave
            // the one dated 8.
            var lastDriversPerObj = new Dictionary<ulong, fmDriverObj>();
            foreach (var driverPerObj in driversPerObj)
            {
                if (lastDriversPerObj.ContainsKey(driverPerObj.Object_id))
                {
                    if (driverPerObj.Date > lastDriversPerObj[driverPerObj.Object_id].Date)
                    {
                        lastDriversPerObj[driverPerObj.Object_id] = driverPerObj;
                    }
                }
                else
                {
                    lastDriversPerObj.Add(driverPerObj.Object_id, driverPerObj);
                }
            }

            return lastDriversPerObj.Values.OrderByDescending(x => x.Date);
        }


        /// <summary>
        /// Returns every matching assignment of the company's drivers, not just the latest per
        /// object, newest first. DateTime.MinValue for from or to means that bound is not applied,
        /// and an empty name applies no name filter.
        /// </summary>
        public static IEnumerable<fmDriverObj> LoadFilteredByCompanyId(FMWork worker, ulong companyId, DateTime from, DateTime to, string objectName, string driverName)
        {

            var allFields = new List<string>() { "f_driver_obj AS a", "f_drivers AS d", "f_objects AS o" };
            var allFields2 = new List<string>() { "a.*", "d.name as driver_name", "o.object_name" };
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            var parameters = new Dictionary<string, string>();
            sb.Append("d.company_id=");
            sb.Append(companyId);
            sb.Append(" AND d.driver_id=a.driver_id AND o.object_id=a.object_id");
            if (from != DateTime.MinValue)
            {
                sb.Append(" AND a.date>=");
                sb.Append(worker.GetDateTime(from));
            }
            if (to != DateTime.MinValue)
            {
                sb.Append(" AND a.date<=");
                sb.Append(worker.GetDateTime(to));
            }
            if (!string.IsNullOrEmpty(objectName))
            {
                // Name filters go in as named parameters rather than into the SQL text, each as a
                // substring pattern built by likePattern.
                sb.Append(" AND o.object_name like @objectName");
                parameters.Add("@objectName", likePattern(objectName));
            }
            if (!string.IsNullOrEmpty(driverName))
            {
                sb.Append(" AND d.name like @driverName");
                parameters.Add("@driverName", likePattern(driverName));
            }
            DataTable tbl = worker.SelectTable(allFields, allFields2, sb.ToString(), parameters, null, true);
            if (tbl == null || tbl.Rows.Count < 1)
            {
                return new List<fmDriverObj>(); // Build empty list
            }
            var driversPerObj = new List<fmDriverObj>();

            foreach (DataRow row in tbl.Rows)
            {
                driversPerObj.Add(Parse(row));
            }

            // Ordering by Date descending is done in memory, after the query.
            return driversPerObj.OrderByDescending(x => x.Date);
        }
        #endregion
    }
}
