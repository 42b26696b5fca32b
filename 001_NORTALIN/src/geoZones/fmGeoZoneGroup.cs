/*
 * Holds a named zone group and keeps it in step with the f_geozones_group table, where parent_id
 * links a group to its parent. A group is read from a row or by id. canCreate and canDelete are
 * separate checks for the caller to run before createGroup or deleteGroup. The write methods
 * return null on success or the exception message.
 */
using NORTALIN.Base;
using System;
using System.Collections.Generic;
using System.Data;

namespace NORTALIN.geoZones
{
    public class fmGeoZoneGroup
    {
        public UInt64 group_id;
        public UInt64 company_id;
        public string group_name = @"DefGroupName";
        /// <summary>
        /// Parent group id; 0 is the default, and canCreate compares names only among groups with
        /// the same parent_id.
        /// </summary>
        public UInt64 parent_id=0;

        public fmGeoZoneGroup(DataRow dr)
        {
            loadFromDB(dr);
        }

        public fmGeoZoneGroup()
        {
        }

        /// <summary>
        /// Numeric columns fall back to 0 through TryParse; any exception, including one from a
        /// null row, is swallowed and leaves the remaining fields at their current values.
        /// </summary>
        void loadFromDB(DataRow dr)
        {
            try
            {
                UInt64.TryParse(dr["group_id"].ToString(), out group_id);
                UInt64.TryParse(dr["parent_id"].ToString(), out parent_id);
                UInt64.TryParse(dr["company_id"].ToString(), out company_id);
                group_name = (string)dr["group_name"];
            }
            catch { }
        }
        /// <summary>
        /// Any query error is logged and leaves the default field values, including group_id 0.
        /// </summary>
        public fmGeoZoneGroup(FMWork worker, UInt64 id)
        {
            DataRow dr;
            try
            {
                dr = worker.SelectRow("f_geozones_group", "group_id=" + id,"");
                loadFromDB(dr);
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZoneGroup load, oid=" + id,ex);
            }
        }

        /// <summary>
        /// Returns false when a sibling group under the same parent already has this exact name,
        /// excluding this group_id itself; on a query error it logs and returns true.
        /// </summary>
        public bool canCreate(FMWork worker)
        {
            bool result = true;

            DataTable dt;
            try
            {
                //exclusive
                dt = worker.SelectTable("f_geozones_group", "group_id<>" + group_id.ToString()+" and parent_id="+ parent_id.ToString(),false,"");
                if (dt != null)
                {
                    for (int i = 0; i < dt.Rows.Count; ++i)
                        if (dt.Rows[i]["group_name"].ToString() == group_name) { result = false; break; }
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZoneGroup canCreate, group_name=" + group_name, ex);
            }
            return result;
        }

        /// <summary>
        /// Returns false while any zone still has this group_id; on a query error it logs and
        /// returns true.
        /// </summary>
        public bool canDelete(FMWork worker)
        {
            bool result = true;

            DataTable dt;
            try
            {
                dt = worker.SelectTable("f_geozones", "group_id=" + group_id.ToString(),false,"");
                if (dt.Rows.Count > 0)
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZoneGroup canDelete, group_name=" + group_name, ex);
            }
            return result;
        }

        public string createGroup(FMWork worker)
        {
            string result = null;

            try
            {
                // Stores the id of the new row into group_id.
                group_id = worker.InsertAndLastId("f_geozones_group",
                    new List<string> { "group_name","company_id", "parent_id" },
                    new List<string> { group_name, company_id.ToString(), parent_id.ToString() },"");
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZoneGroup Create, group_name=" + group_name, ex);
                result = ex.Message;
            }
            return result;
        }
        public string deleteGroup(FMWork worker)
        {
            string result = null;

            try
            {
                // The result of Delete is not checked, so null is returned unless an exception is
                // thrown.
                worker.Delete("f_geozones_group",
                    "group_id=" + group_id.ToString(),"");
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZoneGroup delete, group_name=" + group_name, ex);
                result = ex.Message;
            }
            return result;
        }
        public string updateGroup(FMWork worker)
        {
            string result = null;

            try
            {
                // Writes name, company and parent for the row matching group_id; null means no
                // exception was thrown.
                worker.UpdateWhere("f_geozones_group",
                    new List<string> { "group_name", "company_id", "parent_id" },
                    new List<string> { group_name, company_id.ToString(), parent_id.ToString() }, "group_id=" + group_id.ToString(), "");
            }
            catch (Exception ex)
            {
                worker.AddError("fmGeoZoneGroup update, group_name=" + group_name, ex);
                result = ex.Message;
            }
            return result;
        }

    }
}
