/*
 * Maps rows of f_trailers_obj, each recording that a trailer was attached to an object from a
 * given date. Create, Update and Delete write one row through the shared fmReferenceBase.worker
 * and return a text result. Load and LoadByTrailerId join f_trailers and f_objects so that Parse
 * can fill the trailer and object names. Static methods taking a FMWork delete an object's whole
 * history, split a time range into trailer periods, and list current or date-filtered attachments
 * for a company.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using NORTALIN.Base;
using NORTALIN.Web;


namespace NORTALIN.Reference
{
    /// <summary>
    /// One attachment row. Uid is zero until Create succeeds or Parse reads a row, and Update and
    /// Delete select the row by it.
    /// </summary>
    [Serializable]
    public class fmTrailerObj
    {
        #region FIELDS

        /// <summary>
        /// Идентификатор в таблице
        /// </summary>

        public UInt64 Uid { get; set; }
        
        /// <summary>
        /// Идентификатор прицепа
        /// </summary>
        public UInt64 Trailer_id { get; set; }
        
        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        public UInt64 Object_id { get; set; }
        
        /// <summary>
        /// Дата назначения
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Имя прицепа
        /// </summary>
        public string NameTrailer { get { return nameTrailer; } }

        /// <summary>
        /// Имя объекта
        /// </summary>
        public string NameObject { get { return nameObject; } }

        #endregion // Fields

        #region PRIVATS
        // Доп. информация
        string nameTrailer = String.Empty;
        /// <summary>
        /// The names are filled only by Parse, from the joined trailer_name and object_name
        /// columns.
        /// </summary>
        string nameObject = String.Empty;

        #endregion


        //----------------------------------------------------------------------
        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public fmTrailerObj()
        {
        }

        /// <summary>
        /// Конструктор с параметрами
        /// </summary>
        public fmTrailerObj(UInt64 trailer_id, UInt64 object_id, DateTime date)
        {
            Trailer_id = trailer_id;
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
                // A returned key of 0 counts as failure and the worker's Error text is returned;
                // otherwise the result is "Ok - id:" followed by the new key.
                Uid = fmReferenceBase.worker.InsertAndLastId("f_trailers_obj",
                    new List<string> { "trailer_id", "object_id", "date" },
                    new List<string> { Trailer_id.ToString(), Object_id.ToString(), fmReferenceBase.worker.GetDateTime(Date) }, transId);
                if (Uid == 0) return fmReferenceBase.worker.Error;

                return "Ok - id:" + Uid;
            }
            catch (Exception e)
            {
                // Exceptions are logged and their message is returned as the result instead of
                // being rethrown.
                fmReferenceBase.worker.AddError("Create() in fmTrailerObj.cs", e);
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
                // All three columns are rewritten for uid=Uid. Only -1 counts as failure, so zero
                // updated rows still reports Ok.
                int ret = fmReferenceBase.worker.UpdateWhere("f_trailers_obj",
                    new List<string> { "trailer_id", "object_id", "date" },
                    new List<string> { Trailer_id.ToString(), Object_id.ToString(), fmReferenceBase.worker.GetDateTime(Date) }, "uid=" + Uid, transId);
                if (ret == -1) return fmReferenceBase.worker.Error;

                return "Ok - id:" + Uid;
            }
            catch (Exception e)
            {
                fmReferenceBase.worker.AddError("Update() in fmTrailerObj.cs", e);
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
                // Deletes the single row keyed by Uid; a result of -1 returns the worker's Error
                // text.
                int ret = fmReferenceBase.worker.Delete("f_trailers_obj", "uid=" + Uid, transId);
                if (ret == -1) return fmReferenceBase.worker.Error;

                return "Ok - id:" + Uid;
            }
            catch (Exception e)
            {
                fmReferenceBase.worker.AddError("Delete() in fmTrailerObj.cs", e);
                return e.Message;
            }
        }

        /// <summary>
        /// Needs the trailer_name and object_name columns from the joined loaders. A null row gives
        /// a blank object with Uid 0, and a missing column or conversion error is logged and gives
        /// null.
        /// </summary>
        public static fmTrailerObj Parse(DataRow row)
        {
            try
            {
                fmTrailerObj final = new fmTrailerObj();
                if (row == null) return final;

                final.Uid = Convert.ToUInt64(row["uid"]);
                final.Trailer_id = Convert.ToUInt64(row["trailer_id"]);
                final.Object_id = Convert.ToUInt64(row["object_id"]);
                // The date is parsed from its string form under the current culture.
                final.Date = DateTime.Parse(row["date"].ToString());
                final.nameTrailer = row["trailer_name"].ToString();
                final.nameObject = row["object_name"].ToString();
                return final;
            }
            catch (Exception e) { fmReferenceBase.worker.AddError("Parse() in fmTrailerObj.cs", e); return null; }
        }

        public static fmTrailerObj Load(UInt64 uid)
        {
            try
            {
                // Joins the attachment to its trailer and object to supply the names, selecting by
                // uid.
                DataRow row = fmReferenceBase.worker.SelectRow(new List<string>() { "f_trailers_obj as tro", "f_trailers as t", "f_objects as o" },
                    new List<string>() { "tro.*", "t.name as trailer_name", "object_name" },
                    "tro.trailer_id=t.trailer_id and o.object_id=tro.object_id and tro.uid=" + uid, "");

                return Parse(row);
            }
            catch (Exception e) { fmReferenceBase.worker.AddError("Load() in fmTrailerObj.cs", e); return null; }
        }

        public static fmTrailerObj LoadByTrailerId(UInt64 trailer_id)
        {
            try
            {
                // Filters by trailer. SelectRow yields one row, so a trailer with several
                // attachments gets only one of them parsed.
                DataRow row = fmReferenceBase.worker.SelectRow(new List<string>() { "f_trailers_obj as tro", "f_trailers as t", "f_objects as o" },
                    new List<string>() { "tro.*", "t.name as trailer_name", "object_name" },
                    "tro.trailer_id=t.trailer_id and o.object_id=tro.object_id and t.trailer_id=" + trailer_id, "");

                return Parse(row);
            }
            catch (Exception e) { fmReferenceBase.worker.AddError("Load() in fmTrailerObj.cs", e); return null; }
        }


        /// <summary>
        /// Удаление всей истории прицепов для заданного объекта
        /// </summary>
        /// <param name="object_id"></param>
        public static int DeleteByObjectId(FMWork worker,UInt64 object_id, string transId = "")
        {
            // Clears the object's entire trailer history. When the delete does not fail, the
            // object's last-change mark is updated in the same transaction; exceptions are not
            // caught here.
            int res = worker.Delete("f_trailers_obj", "object_id=" + object_id,transId);
            if (res > -1)
                WebStatic.setObjectLastChange(worker, object_id,transId);
            return res;
        }

        /// <summary>
        /// Builds the trailer periods of an object over [start, stop]: attachments inside the
        /// window come first, then the attachment in force at start, and the whole list is sorted
        /// by start. Errors are logged and the periods built so far are returned.
        /// </summary>
        public static List<fmTrailerPeriod> GetListByPeriod(FMWork worker, DateTime start, DateTime stop, FObject obj)
        {
            List<fmTrailerPeriod> final = new List<fmTrailerPeriod>();
            try
            {
                // Only trailer_id and date are read, and each row constructs a new fmTrailer from
                // its id.
                DataTable dt = worker.SelectTable("f_trailers_obj", new List<string> { "trailer_id", "date" },
                    string.Format("object_id={0} and date >={1} and date <={2}", obj.oid, worker.GetDateTime(start), worker.GetDateTime(stop)), false, "");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        DateTime db = Convert.ToDateTime(dt.Rows[i]["date"]);
                        ulong dr_id = Convert.ToUInt64(dt.Rows[i]["trailer_id"]);
                        fmTrailerPeriod tp = new fmTrailerPeriod()
                        {
                            start = db,
                            trailer = new fmTrailer(dr_id)
                        };
                        // Each new attachment ends the previous period, so periods chain in the
                        // order the rows are returned, and the last row runs to stop. For example,
                        // start 10, stop 20 and rows at 12 (X) and 15 (Y) give X 12–15 and Y
                        // 15–20.
                        if (final.Count > 0)
                            final[final.Count - 1].stop = tp.start;
                        if (i == dt.Rows.Count - 1)
                            tp.stop = stop;
                        final.Add(tp);
                    }
                }

                // Looks up an attachment dated at or before start, with the "date" and false
                // arguments deciding which row SelectRow returns; it covers the span from start to
                // the first in-window period.
                DataRow dr = worker.SelectRow("f_trailers_obj", string.Format("object_id={0} and date <={1}", obj.oid, worker.GetDateTime(start)),
                    "date", false, "");
                if (dr != null)
                {
                    DateTime db = Convert.ToDateTime(dr["date"]);
                    ulong dr_id = Convert.ToUInt64(dr["trailer_id"]);
                    fmTrailerPeriod tp = new fmTrailerPeriod()
                    {
                        start = start,
                        trailer = new fmTrailer(dr_id)
                    };
                    // final[0] is the first in-window row as read, before sorting. With no
                    // in-window rows, the earlier trailer covers the full window. Continuing the
                    // example, a row at 5 (W) gives W 10–12.
                    if (final.Count > 0)
                        tp.stop = final[0].start;
                    else
                        tp.stop = stop;
                    final.Add(tp);
                }

                // Sorting by start puts the period from start first, giving W, X, Y in the
                // example.
                final = final.OrderBy(x => x.start).ToList();
            }
            catch (Exception e)
            {
                worker.AddError("GetListByPeriod in fmTrailerObj", e);
            }
            return final;
        }
        /// <summary>
        /// For each object among the company's trailers, keeps the attachment with the latest date
        /// before the current UTC time, and returns these newest first.
        /// </summary>
        public static IEnumerable<fmTrailerObj> LoadActiveByCompanyId(FMWork worker, ulong companyId)
        {

            var allFields = new List<string>() { "f_trailers_obj AS a", "f_trailers AS t", "f_objects AS o" };
            var allFields2 = new List<string>() { "a.*", "t.name as trailer_name", "o.object_name" };
            var where = "t.company_id=" + companyId + " AND t.trailer_id=a.trailer_id AND o.object_id=a.object_id AND a.date<" + worker.GetDateTime(DateTime.UtcNow);
            DataTable tbl = worker.SelectTable(allFields, allFields2, where, false, "");
            if (tbl == null || tbl.Rows.Count < 1)
            {
                return new List<fmTrailerObj>(); // Build empty list
            }
            var driversPerObj = new List<fmTrailerObj>();
            foreach (DataRow row in tbl.Rows)
            {
                driversPerObj.Add(Parse(row));
            }
            // A later Date replaces the stored entry for an object; on equal dates the first row
            // read is kept.
            var lastDriversPerObj = new Dictionary<ulong, fmTrailerObj>();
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
        /// Returns every attachment of the company's trailers within the optional bounds, newest
        /// first, sorted in memory. DateTime.MinValue for from or to leaves that bound out.
        /// </summary>
        public static IEnumerable<fmTrailerObj> LoadFilteredByCompanyId(FMWork worker, ulong companyId, DateTime from, DateTime to)
        {

            var allFields = new List<string>() { "f_trailers_obj AS a", "f_trailers AS t", "f_objects AS o" };
            var allFields2 = new List<string>() { "a.*", "t.name as trailer_name", "o.object_name" };
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("t.company_id=");
            sb.Append(companyId);
            sb.Append(" AND t.trailer_id=a.trailer_id AND o.object_id=a.object_id");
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
            DataTable tbl = worker.SelectTable(allFields, allFields2, sb.ToString(), false, "");
            if (tbl == null || tbl.Rows.Count < 1)
            {
                return new List<fmTrailerObj>(); // Build empty list
            }
            var driversPerObj = new List<fmTrailerObj>();

            foreach (DataRow row in tbl.Rows)
            {
                driversPerObj.Add(Parse(row));
            }

            return driversPerObj.OrderByDescending(x => x.Date);
        }
        #endregion
    }
}
