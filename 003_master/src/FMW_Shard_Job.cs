/*
 * Mirrors one row of f_w_shards_jobs, a job on a table involving a source and a target shard, and
 * writes its lifecycle through the worker. start_job inserts the row and keeps the new id,
 * update_job refreshes t_update and optionally val, and end_job sets t_end. Instances are built
 * either from a loaded DataRow or from values for a new job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace NORTALIN
{
    class FMW_Shard_Job
    {
        internal static string table_name = "f_w_shards_jobs";
        internal ulong job_id = 0;
        internal string job_type = "";
        internal string job_table = "";
        int from_shard = 1;
        int to_shard = 1;
        DateTime job_start = DateTime.MinValue;
        DateTime job_update = DateTime.MinValue;
        DateTime job_end = DateTime.MinValue;
        string val = "";
        string worker_name = "";

        /// <summary>
        /// The parse runs field by field inside one try. The first failure stops the assignments,
        /// leaving that field and every later one at its default.
        /// </summary>
        internal FMW_Shard_Job(DataRow dr)
        {
            try
            {
                job_id = UInt64.Parse(dr["job_id"].ToString());
                job_type = dr["job_type"].ToString();
                job_table = dr["job_table"].ToString();
                from_shard = Int32.Parse(dr["from"].ToString());
                to_shard = Int32.Parse(dr["to"].ToString());
                job_start = Convert.ToDateTime(dr["t_start"]);
                job_update = Convert.ToDateTime(dr["t_update"]);
                job_end = Convert.ToDateTime(dr["t_end"]);
                val = dr["val"].ToString();
                worker_name = dr["worker"].ToString();
            }
            catch { }
        }
        /// <summary>
        /// Detects another writer by comparing t_update values. A mismatch is only logged.
        /// </summary>
        internal void Compare(FMWork worker, FMW_Shard_Job dt_job)
        {
            if (job_update != dt_job.job_update) worker.AddError("FMW_Shard_Job", "Кто-то другой обновил задачу");
        }


        internal FMW_Shard_Job(string _job_type, string _table, int _from_shard, int _to_shard, string module, string _val = "")
        {
            job_type = _job_type;
            job_table = _table;
            from_shard = _from_shard;
            to_shard = _to_shard;
            val = _val;
            worker_name = module;
        }
        /// <summary>
        /// Returns the new job_id, or 0 on failure. With empty true, t_update keeps
        /// DateTime.MinValue, both in this object and in the inserted row.
        /// </summary>
        internal ulong start_job(FMWork worker, bool empty)
        {
            try
            {
                job_start = DateTime.UtcNow;
                if (!empty) job_update = job_start;
                ulong lid = worker.InsertAndLastId(table_name, new List<string> { "job_type", "job_table", "from", "to", "t_start", "t_update", "val", "worker" }, new List<string> { job_type, job_table, from_shard.ToString(), to_shard.ToString(), worker.GetDateTime(job_start), worker.GetDateTime(job_update), val, worker_name }, "");
                job_id = lid;
                return lid;
            }
            catch (Exception ex)
            {
                worker.fmExceptionMessage(String.Format("FMW_Shard_Job start"), ex);
                return 0;
            }
        }
        /// <summary>
        /// An empty _val updates only t_update, so the stored val stays as it was, although the
        /// local val is cleared.
        /// </summary>
        internal void update_job(FMWork worker, string _val)
        {
            job_update = DateTime.UtcNow;
            val = _val;
            if (String.IsNullOrEmpty(_val))
            {
                worker.UpdateWhere(table_name, "t_update", worker.GetDateTime(job_update), "job_id=" + job_id, "");
            }
            else
            {
                worker.UpdateWhere(table_name, new List<string> { "t_update", "val" }, new List<string> { worker.GetDateTime(job_update), val }, "job_id=" + job_id, "");
            }
        }
        internal void end_job(FMWork worker, string _val)
        {
            job_update = DateTime.UtcNow;
            job_end = job_update;
            val = _val;
            worker.UpdateWhere(table_name, new List<string> { "t_update", "t_end", "val" }, new List<string> { worker.GetDateTime(job_update), worker.GetDateTime(job_end), val }, "job_id=" + job_id, "");
            if (job_type == "alter")
            {
                FMW_Shard_Job new_job = new FMW_Shard_Job("queue", job_table, from_shard, from_shard, worker_name);
            }
        }
        /// <summary>
        /// Exact, case-sensitive match against this job's table.
        /// </summary>
        internal bool Need2Cache(string table)
        {
            if (job_table == table) 
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Elapsed time since job_start in UTC, as a TimeSpan string such as "00:01:30.1234567".
        /// </summary>
        internal string getJobTime()
        {
            return (DateTime.UtcNow - job_start).ToString();
        }
    }
}
