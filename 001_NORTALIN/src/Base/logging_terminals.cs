/*
 * Tracks which objects have terminal-source logging switched on, with one row per oid in
 * f_logs_terminal_source. add_dt holds the start or refresh time, and the latest MTInfo is
 * serialised into mt_info. LoggingTerminalSource maps that row and offers the begin, end, lookup
 * and cleanup calls. LoggingTerminalSourceML keeps an in-memory oid table and stores MTInfo only
 * for oids in it; its one-minute timer removes rows older than 24 hours and reloads the table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Timers;
using IxmeTec;

namespace NORTALIN.Base
{
    public class LoggingTerminalSource
    {
        public static string tableName = "f_logs_terminal_source";
        /// <summary>
        /// The unique index on oid keeps one row per object, which matches Save refreshing an
        /// existing row instead of inserting a second one.
        /// </summary>
        public static string tableCreateQuery = "create table if not exists "+tableName+"(oid bigint UNSIGNED NOT NULL, mt_info text null,add_dt DATETIME NOT NULL, UNIQUE INDEX oid_idx(oid)) CHARACTER SET=utf8;";
        public ulong ObjectID;
        public MTInfo mtInfo;
        public DateTime addDate;

        /// <summary>
        /// With no MTInfo set, a new row gets an empty mt_info; an existing row only has its add_dt
        /// renewed.
        /// </summary>
        public static bool BeginLogging(FMWork worker, ulong oid)
        {
            LoggingTerminalSource info = new LoggingTerminalSource() { ObjectID = oid };
            return info.Save(worker);
        }

        public static bool EndLogging(FMWork worker, ulong oid)
        {
            LoggingTerminalSource info = new LoggingTerminalSource() { ObjectID = oid };
            return info.Delete(worker);
        }

        public static LoggingTerminalSource GetLastInfo(FMWork worker, ulong oid)
        {
            DataRow row = worker.SelectRow(tableName, "oid=" + oid, "");
            return Parse(row, true);
        }

        /// <summary>
        /// The cutoff is UtcNow minus hours, compared with add_dt, which Save also writes in UTC;
        /// with hours 24 at noon, rows added before noon the day before are removed.
        /// </summary>
        public static void ClearOld(FMWork worker, int hours)
        {
            DateTime d = DateTime.UtcNow.AddHours(-hours);
            worker.Delete(tableName, "add_dt<" + worker.GetDateTime(d), "");
        }

        /// <summary>
        /// A null row, or an add_dt or oid that fails to convert, gives null; a failing mt_info
        /// parse only leaves mtInfo null and keeps the record.
        /// </summary>
        public static LoggingTerminalSource Parse(DataRow row, bool needParseMT)
        {
            if(row == null)
                return null;
            LoggingTerminalSource result = new LoggingTerminalSource();
            try
            {
                result.addDate = Convert.ToDateTime(row["add_dt"]);
                result.ObjectID = Convert.ToUInt64(row["oid"]);
                if (needParseMT)
                {
                    try
                    {
                        string data = row["mt_info"].ToString();
                        
                        result.mtInfo = MTInfo.GetMTI(data);
                    }
                    catch 
                    { }
                }
            }
            catch
            {
                result = null;
            }
            return result;
        }

        public static List<LoggingTerminalSource> GetAll(FMWork worker)
        {
            List<LoggingTerminalSource> result = new List<LoggingTerminalSource>();
            DataTable T = worker.SelectTable(tableName, false);
            if(T == null)
                return result;
            foreach (DataRow row in T.Rows)
            {
                LoggingTerminalSource lats = Parse(row, false);
                if(lats != null)
                    result.Add(lats);
            }
            return result;
        }

        /// <summary>
        /// An existing row returns true without touching mt_info; only the insert path stores the
        /// current mtInfo.
        /// </summary>
        public bool Save(FMWork worker)
        {
            string oid = worker.SelectField(tableName, "oid", "oid=" + ObjectID);
            if (!string.IsNullOrEmpty(oid))
            {
                worker.UpdateWhere(tableName, "add_dt", worker.GetDateTime(DateTime.UtcNow), "oid=" + ObjectID);
                return true;
            }

            long lid = worker.Insert(tableName, new List<string>() { "oid", "mt_info", "add_dt" }, 
                                                new List<string>() { ObjectID.ToString(), mtInfo == null ? "" : mtInfo.GetStr(), worker.GetDateTime(DateTime.UtcNow) });
            return (lid > -1);
        }

        public void Update(FMWork worker, MTInfo info)
        {
            mtInfo = info;
            Update(worker);
        }

        /// <summary>
        /// Rewrites mt_info only and leaves add_dt alone, so the 24-hour cleanup counts from when
        /// logging began or was renewed, not from the last data.
        /// </summary>
        public void Update(FMWork worker)
        {
            worker.UpdateWhere(tableName, "mt_info", mtInfo == null ? "" : mtInfo.GetStr(),"oid=" + ObjectID);
        }

        public bool Delete(FMWork worker)
        {
            int ra = worker.Delete(tableName, "oid=" + ObjectID);
            return (ra > -1);
        }
    }

    public class LoggingTerminalSourceML
    {
        private Hashtable terminalList = new Hashtable();
        private FMWork worker = null;
        private Timer pollTimer;

        public void StartWorkML(FMWork worker)
        {
            this.worker = worker;
            FillTerminalsList();
            // AutoReset off makes each elapse a single shot; the handler restarts the timer after
            // its work, so runs never overlap.
            pollTimer = new Timer(60*1000);
            pollTimer.AutoReset = false;
            pollTimer.Elapsed += new ElapsedEventHandler(pollTimer_Elapsed);
            pollTimer.Start();
        }

        private void FillTerminalsList()
        {
            Hashtable newList = new Hashtable();
            List<LoggingTerminalSource> l = LoggingTerminalSource.GetAll(worker);
            foreach (LoggingTerminalSource l2 in l)
            {
                newList[l2.ObjectID] = l2;
            }
            // The table is swapped whole rather than edited, so readers see either the old set or
            // the new one.
            terminalList = Hashtable.Synchronized(newList);
        }

        public void StopWork()
        {
            pollTimer.Stop();
            pollTimer.Elapsed -= new ElapsedEventHandler(pollTimer_Elapsed);
        }


        /// <summary>
        /// Oids absent from the table are ignored, so only logging present at the last reload
        /// receives data; each accepted call writes the info straight to the database.
        /// </summary>
        public void AddLogMTInfo(ulong oid, MTInfo info)
        {
            if(!terminalList.ContainsKey(oid))
                return;
            LoggingTerminalSource data = terminalList[oid] as LoggingTerminalSource;
            if (data == null)
                data = new LoggingTerminalSource() { ObjectID = oid };
            data.Update(worker, info);
            
            terminalList[oid] = data;
        }

        private void pollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DateTime dtStart = DateTime.Now;
            pollTimer.Stop();
            int hours = 24;

            LoggingTerminalSource.ClearOld(worker, hours);

            FillTerminalsList();

            pollTimer.Start();
        }



    }
}
