/*
 * fmReferenceBase gives table-backed classes generic save, update, delete and load by reading a
 * subclass's own protected static properties through reflection, then calling the hooks
 * additionalSave, additionalUpdate and additionalDelete. fmTaskPoint uses it for rows of
 * f_tasks_points, each tying a task to a geozone with a start time, a finish time and an order
 * index. All database access goes through one static worker shared by every instance and subclass,
 * so it must be assigned before these methods run. Results are strings: "Ok - id:N" on success,
 * otherwise an error text or null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Newtonsoft.Json;
using System.Linq;
using NORTALIN.Web;

namespace NORTALIN.Reference
{
    [Serializable]
    public class fmTaskPoint : fmReferenceBase
    {
        /// <summary>
        /// The base class takes the first property reflection returns as the table name, the second
        /// as the column list and the third as the id column, so these three must keep that role
        /// and order.
        /// </summary>
        protected static string tableName { get { return "f_tasks_points"; } }
        protected static List<string> tableFields { get { return new List<string>() { "task_id", "geo_id", "date_start", "date_finish", "index" }; } }
        protected static string id_name { get { return "uid"; } }
        protected static string fileName { get { return "fmTaskPoint.cs"; } }

        public UInt64 Task_id { get; set; }
        public UInt64 Geo_id { get; set; }

        public string Geo_name { get { return geo_name; } }
        public string Geo_address { get { return geo_address; } }
        public DateTime Date_start { get; set; }

        public DateTime Date_finish { get; set; }
        public int Index { get; set; } // порядковый номер заезда

        /// <summary>
        /// Values line up position by position with tableFields; dates are formatted by the worker.
        /// </summary>
        protected override List<string> tableValues { get { return new List<string>() { Task_id.ToString(), Geo_id.ToString(), worker.GetDateTime(Date_start), worker.GetDateTime(Date_finish), Index.ToString()}; } }
        /// <summary>
        /// Filled only by Parse when a matching geozone is passed in; otherwise they stay empty.
        /// </summary>
        private string geo_name = string.Empty;
        private string geo_address = string.Empty;
        /// <summary>
        /// Set lazily by loadZone.
        /// </summary>
        public geoZones.fmGeoZone zone = null;

        public fmTaskPoint(){}

        public fmTaskPoint(UInt64 task_id, UInt64 geo_id, DateTime date_start, DateTime date_finish, int index)
        {
            Task_id = task_id;
            Geo_id = geo_id;
            Date_start = date_start;
            Date_finish = date_finish;
            Index = index;
        }

        public string Create(string transId = "")
        {
            return DBSave(transId);
        }

        public string Update(string transId = "")
        {
            return DBUpdate(transId);
        }

        public string Delete(string transId = "")
        {
            return DBDelete(transId);
        }

        public override string Parse(DataRow row)
        {
            return Parse(row, new List<geoZones.fmGeoZone>());
        }

        public string Parse(DataRow row, List<geoZones.fmGeoZone> geozones)
        {
            try
            {
                // Any missing or unconvertible column jumps to the catch, which logs with this
                // class's file name and returns null rather than an "Ok" text.
                Uid = Convert.ToUInt64(row["uid"]);
                Task_id = Convert.ToUInt64(row["task_id"]);
                Geo_id = Convert.ToUInt64(row["geo_id"]);
                Date_start = DateTime.Parse(row["date_start"].ToString());
                Date_finish = DateTime.Parse(row["date_finish"].ToString());
                Index = Convert.ToInt32(row["index"]);
                // The first zone whose geo_id matches supplies the name, and its sys_ident is used
                // as the address; with the empty list from Parse(row) both stay empty.
                foreach (var t in geozones)
                    if (t.geo_id == Geo_id)
                    {
                        geo_name = t.geo_name;
                        geo_address = t.sys_ident;
                        break;
                    }
                return "Ok - id:" + Uid;
            }
            catch (Exception ex)
            {
                worker.AddError("Parse(row, geozones) in " + fileName, ex);
                return null;
            }
        }

        public static string DeleteFromTask(UInt64 task_id, string transId = "")
        {
            // Removes every point of the task. Zero removed rows still counts as success; only -1
            // returns worker.Error.
            var result = worker.Delete(tableName, "task_id=" + task_id, transId);
            if (result > -1) return "Ok - id:" + task_id;
            return worker.Error;
        }

        public void loadZone(FMWork worker)
        {
            // Loads the zone once through the worker passed in, not the static one; later calls
            // keep the first zone even if Geo_id has changed.
            if (zone == null) zone = new geoZones.fmGeoZone(worker, Geo_id, true);
        }

    }
    public abstract class fmReferenceBase
    {
        protected static string tableName { get { return string.Empty; } }
        protected static List<string> tableFields { get { return new List<string>(); } }
        protected static string id_name { get { return string.Empty; } }
        protected static string fileName { get { return "fmReferenceBase.cs"; } }

        /// <summary>
        /// Static, so assigning it anywhere changes it for every subclass and instance.
        /// </summary>
        public static FMWork worker { get; set; }
        protected virtual List<string> tableValues { get { return new List<string>(); } }
        protected static Base.FMAclient FMA = new Base.FMAclient();

        public UInt64 Uid { get; set; }

        protected string DBSave(string transId = "")
        {
            try
            {
                // Without FlattenHierarchy, this call returns only statics declared on the runtime
                // subclass, not these base ones. pi[0] is taken as the table name and pi[1] as the
                // column list.
                PropertyInfo[] pi = this.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static);
                // The new row id becomes Uid before the hook runs, so additionalSave can link
                // child rows to it. Any hook text other than null or empty is returned in place of
                // the success string.
                this.Uid = worker.InsertAndLastId(pi[0].GetValue(null, null).ToString(), (List<string>)pi[1].GetValue(null, null),tableValues, transId);
                string ret = additionalSave(transId);
                if (string.IsNullOrEmpty(ret)) return "Ok - id:" + Uid;
                else return ret;
            }
            catch (Exception ex)
            {
                worker.AddError("DBSave() in " + fileName, ex);
                return ex.Message;
            }
        }

        protected string DBUpdate(string transId = "")
        {
            try
            {
                PropertyInfo[] pi = this.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static);
                // The WHERE clause is pi[2] followed by Uid, for example "uid=15" for a task
                // point.
                int ret = worker.UpdateWhere(pi[0].GetValue(null, null).ToString(), (List<string>)pi[1].GetValue(null, null), tableValues, pi[2].GetValue(null, null).ToString() + "=" + Uid, transId);
                if (!(ret == -1))
                {
                    // The hook runs only after the row update did not return -1.
                    string res = additionalUpdate(transId);
                    if (string.IsNullOrEmpty(res)) return "Ok - id:" + this.Uid;
                    else return res;
                }
                return worker.Error;

            }
            catch (Exception ex)
            {
                worker.AddError("DBUpdate() in " + fileName, ex);
                return ex.Message;
            }
        }

        protected string DBDelete(string transId = "")
        {
            try
            {
                PropertyInfo[] pi = this.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static);
                // The hook runs before the main row is removed, and a non-empty result stops the
                // delete.
                string ret = additionalDelete(transId);
                if (!string.IsNullOrEmpty(ret)) return ret;
                int result = worker.Delete(((string)pi[0].GetValue(null, null)), pi[2].GetValue(null, null).ToString() + "=" + Uid, transId);
                // Removing no row counts as failure and returns worker.Error.
                if (result < 1) return worker.Error;
                return "Ok - id:" + Uid;
            }
            catch (Exception ex)
            {
                worker.AddError("Delete() in " + fileName, ex);
                return ex.Message;
            }
        }

        public virtual string Parse(DataRow row)
        {
            // Reached only when a subclass does not override Parse(DataRow).
            worker.AddError("Parse() in " + fileName, "Trying to parse a string from a base class");
            return null;
        }

        public string Load(UInt64 uid)
        {
            try
            {
                PropertyInfo[] pi = GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Static);
                // Reads the row by the id column. It then finds the public Parse(DataRow) by
                // reflection and invokes it on this instance, which dispatches to the subclass
                // override; that method's return text becomes Load's result.
                var dr = worker.SelectRow(((string)pi[0].GetValue(null, null)), (pi[2].GetValue(null, null).ToString()) + "=" + uid, "");
                return GetType().GetMethod("Parse", new Type[] { dr.GetType() }).Invoke(this, new object[] { dr }).ToString();
            }
            catch (Exception ex)
            {
                worker.AddError("Load(uid=" + uid + ") in " + fileName, ex);
                return ex.Message;
            }
        }

        protected virtual string additionalSave(string transId = "") { return null; }
        protected virtual string additionalUpdate(string transId = "") { return null; }
        protected virtual string additionalDelete(string transId = "") { return null; }

    }
}
