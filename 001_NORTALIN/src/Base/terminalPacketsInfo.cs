/*
 * Gathers packet statistics for one tracked object: its name, group and company names, and packet
 * counts for the last month, the last day and in total, taken from that object's own data table.
 */
using System.Data;
using System;

namespace NORTALIN.Base {
    [System.Serializable()]
    public class terminalPacketsInfo {
        public ulong oid { get; set; }
        public string name { get; set; }
        public string group_name { get; set; }
        public string company_name { get; set; }
        public int last_month_packs { get; set; }
        public int last_day_packs { get; set; }
        public double avg_packs_min { get; set; }
        public int all_packs { get; set; }

        /// <summary>
        /// cmps and grps are caches keyed by the company or group id as a string; they are shared
        /// across calls and filled on a miss.
        /// </summary>
        public void fillInfo(DataRow info_row, ref System.Collections.Hashtable cmps, ref System.Collections.Hashtable grps, FMWork worker) {
            try {
                oid = System.Convert.ToUInt64(info_row["object_id"]);
                name = info_row["object_name"].ToString();

                if (cmps.ContainsKey(info_row["company_id"].ToString()))
                    company_name = cmps[info_row["company_id"].ToString()].ToString();
                else {
                    // The company name is looked up by object id, then stored under that row's
                    // company id.
                    company_name = NORTALIN.Web.WebStatic.getCompanyNameByObjectId(worker, oid);
                    cmps[info_row["company_id"].ToString()] = company_name;
                }

                if (grps.ContainsKey(info_row["group_id"].ToString()))
                    group_name = grps[info_row["group_id"].ToString()].ToString();
                else {
                    group_name = worker.SelectField("f_groups", "group_name", "group_id=" + info_row["group_id"].ToString());
                    grps[info_row["group_id"].ToString()] = group_name;
                }

                // и дальше считаем сколько там пакетов за месяц и за день
                System.DateTime cur_dat = System.DateTime.UtcNow;
                // Packets are counted in the table "f_d_" followed by the object id, using p_time
                // against UTC cutoffs.
                string last_month_val = worker.SelectField("f_d_" + oid.ToString(), "id", string.Format("p_time>={0}", worker.GetDateTime(cur_dat.AddMonths(-1))), fmFunctionDB.Count);
                string last_day_val = worker.SelectField("f_d_" + oid.ToString(), "id", string.Format("p_time>={0}", worker.GetDateTime(cur_dat.AddDays(-1))), fmFunctionDB.Count);
                string all_val = worker.SelectField("f_d_" + oid.ToString(), "id", fmFunctionDB.Count);
                // A null count leaves the field at 0.
                if (last_day_val != null) last_day_packs = System.Convert.ToInt32(last_day_val);
                if (last_month_val != null) last_month_packs = System.Convert.ToInt32(last_month_val);
                if (all_val != null) all_packs = System.Convert.ToInt32(all_val);

                // The monthly count is divided by the minutes in the past month; a 30-day month
                // has 43200 minutes, so 86400 packets give 2.0 per minute.
                avg_packs_min = last_month_packs / (cur_dat - cur_dat.AddMonths(-1)).TotalMinutes;
            }
            catch { }
        }
    }
}
