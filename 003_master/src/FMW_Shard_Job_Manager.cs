/*
 * Holds the unfinished jobs (rows with a null t_end) of f_w_shards_jobs, reloaded by CheckJobs. It
 * answers whether a table has an open job, in which case FMW_ShardManager caches that table's
 * queries. Queuer is set for modules whose name starts with Queuer, Messenger or MLv3.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace NORTALIN
{
    class FMW_Shard_Job_Manager
    {
        private Timer JobberTimer;
        private TimerCallback JobberTimerDelegate;
        FMWork worker = null;
        bool Queuer = false;

        List<FMW_Shard_Job> jobs = new List<FMW_Shard_Job>();

        internal FMW_Shard_Job_Manager(FMWork _worker)
        {
            worker = _worker;
            if(worker.Module.StartsWith("Queuer") || worker.Module.StartsWith("Messenger") || worker.Module.StartsWith("MLv3"))
            {
                Queuer = true;
            }
        }
        /// <summary>
        /// Timer callback using a disable-then-re-arm pattern: the timer is always re-armed for 60
        /// seconds in finally, even when the count is zero.
        /// </summary>
        private void JobberWork(Object state)
        {
            try
            {
                JobberTimer.Change(-1, -1);
                int cnt = worker.SelectCount("f_w_queries", "uid", null, "");
                if (cnt <= 0) return;
            }
            catch (Exception ex)
            {
                worker.fmExceptionMessage("JobberWork()", ex);
            }
            finally
            {
                JobberTimer.Change(60000, -1);
            }
        }
        internal void CheckJobs()
        {
            try
            {
                // The whole list is replaced under the lock. When no open rows come back, or
                // anything throws, the previous list is kept.
                DataTable dt = worker.SelectTable(FMW_Shard_Job.table_name, "t_end is null", false, "");
                if (dt == null || dt.Rows == null || dt.Rows.Count == 0) return;
                List<FMW_Shard_Job> new_jobs = new List<FMW_Shard_Job>();
                foreach (DataRow dr in dt.Rows)
                {
                    FMW_Shard_Job job = new FMW_Shard_Job(dr);
                    new_jobs.Add(job);
                }
                lock (jobs)
                {
                    jobs = new_jobs;
                }
                CheckEmptyJobs();
            }
            catch (Exception)
            {
            }
        }
        void CheckEmptyJobs()
        {
            if (!Queuer) return;
            try
            {
            }
            catch(Exception ex)
            {
                worker.fmExceptionMessage("CheckEmptyJobs()", ex);
            }
        }
        /// <summary>
        /// Returns null when no loaded job has that id.
        /// </summary>
        internal FMW_Shard_Job find_job(ulong id)
        {
            return jobs.Find(x => x.job_id == id);
        }
        /// <summary>
        /// Any exception while scanning counts as no open job.
        /// </summary>
        internal bool Need2Cache(string table)
        {
            try
            {
                foreach (FMW_Shard_Job job in jobs)
                {
                    if (job != null && job.Need2Cache(table)) return true;
                }
            }
            catch { }
            return false;
        }
        internal FMW_Shard_Job Check4Alter(FMW_query query)
        {
            return null;
        }
    }
}
