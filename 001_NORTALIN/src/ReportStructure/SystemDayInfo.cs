/*
 * Builds a daily snapshot of system counts, traffic and payments from the database, stores it as
 * one parent row plus per-protocol child rows, and reads it back for reports. fillDayStatistics
 * queries each figure over the given day, fills a SystemDayInf and calls save, which inserts the
 * parent row first and uses its new id as day_id for every protocol row. parse reverses this: it
 * reads a parent row, loads its protocol rows by that id, and pads the list with every other known
 * protocol name. LogInfo loads level 1 log entries over a time range and flattens their text for
 * display, and ExtendedSystemInfo combines those entries with the retranslation list and objects
 * that have bad sensors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Globalization;

namespace NORTALIN.ReportStructure
{
    public class SystemDayInf
    {
        public static string table_name = "f_day_stat_info";

        /// <summary>
        /// Column names here must match the name lists used in save and the row keys read in parse.
        /// </summary>
        public static string table_create = "CREATE TABLE IF NOT EXISTS " + table_name + " (" +
            "id INT(10) UNSIGNED NOT NULL AUTO_INCREMENT, " +
            "stat_day datetime, " +
            "obj_all int default 0, " +
            "obj_act int default 0," +
            "obj_data int default 0, " +
            "cmp_all int default 0, " +
            "usr_all int default 0, " +
            "usr_act int default 0," +
            "usr_conn int default 0, " +
            "obj_conn int default 0, " +
            "pkts_all int default 0, " +
            "pkts_minute int default 0, " +
            "pay_all double default 0, " +
            "pay_dlr double default 0," +
            "PRIMARY KEY (id), index day_idx(stat_day)) CHARACTER SET=utf8";

        public static string table_proto_name = "f_day_stat_proto";

        /// <summary>
        /// Child rows are linked only by day_id, which holds the id returned when the parent row
        /// was inserted; it is indexed but not a key.
        /// </summary>
        public static string table_proto_create = "CREATE TABLE IF NOT EXISTS " + table_proto_name + " (" +
            "day_id INT(10) UNSIGNED NOT NULL, " +
            "proto_id int default 0, " +
            "proto_name varchar(150)," +
            "cnt int default 0, " +
            "index day_idx(day_id)) CHARACTER SET=utf8";

        /// <summary>
        /// Holds the day start exactly as the caller passed it, while the queries in
        /// fillDayStatistics run on the UTC-converted range.
        /// </summary>
        public DateTime stat_day;
        public int obj_all = 0;
        public int obj_act = 0;
        public int cmp_all = 0;
        public int usr_all = 0;
        public int usr_act = 0;
        public int usr_conn = 0;
        public int obj_conn = 0;
        public int obj_data = 0;
        public int pkts_all = 0;
        public int pkts_minute = 0;
        public double pay_all = 0;
        public double pay_dlr = 0;
        public int errorCount = 0;

        public List<ProtoInfo> protocols = new List<ProtoInfo>();

        /// <summary>
        /// Returns the new parent id, or 0 when the insert fails. Payments are formatted with en-US
        /// so the decimal separator is always a dot; "##0.##" rounds to two places, so -12.456
        /// becomes "-12.46" and 0 becomes "0".
        /// </summary>
        public UInt64 save(FMWork worker)
        {
            var res = worker.InsertAndLastId(table_name, 
                new List<string> { "stat_day", 
                    "obj_all", "obj_act", "obj_data", "cmp_all", 
                    "usr_all", "usr_act", "usr_conn",
                    "obj_conn", "pkts_all", "pkts_minute", 
                    "pay_all", "pay_dlr" },
                new List<string> { worker.GetDateTime(stat_day), 
                    obj_all.ToString(), obj_act.ToString(), obj_data.ToString(), cmp_all.ToString(), 
                    usr_all.ToString(), usr_act.ToString(), usr_conn.ToString(), 
                    obj_conn.ToString(), pkts_all.ToString(), pkts_minute.ToString(), 
                    pay_all.ToString("##0.##",new CultureInfo("en-US")), 
                    pay_dlr.ToString("##0.##",new CultureInfo("en-US")) });

            // Without a parent id there is nothing for day_id to point at, so no protocol rows are
            // written.
            if (res == 0) return res;

            foreach (var proto in protocols)
            {
                worker.Insert(table_proto_name, new List<string> { "day_id", "proto_id", "proto_name", "cnt" },
                    new List<string> { res.ToString(), proto.proto_id.ToString(), proto.proto_name, proto.count.ToString() });
            }

            return res;
        }

        /// <summary>
        /// Each query result arrives as a string; int.TryParse and double.TryParse set the field to
        /// 0 when that string is null, empty or not a number, so a failed query yields 0 rather
        /// than an exception.
        /// </summary>
        public static void fillDayStatistics(FMWork worker, DateTime day_start, DateTime day_stop)
        {
            // With isRNIS set, nothing is queried or written.
            if (NORTALIN.Web.WebStatic.isRNIS) return;

            SystemDayInf res = new SystemDayInf();

            // Assigned before the conversion below, so the stored stat_day keeps the caller's
            // local value.
            res.stat_day = day_start;

            day_start = day_start.ToUniversalTime();
            day_stop = day_stop.ToUniversalTime();

            string str = worker.SelectField("f_objects", "object_id");
            int.TryParse(str, out res.obj_all);

            str = worker.SelectField("f_objects", "object_id", "block_time is null", fmFunctionDB.Count);
            int.TryParse(str, out res.obj_act);

            str = worker.SelectField("f_users_company", "users_company_id");
            int.TryParse(str, out res.cmp_all);

            str = worker.SelectField("f_users", "users_id", "users_deleted is null", fmFunctionDB.Count);
            int.TryParse(str, out res.usr_all);

            str = worker.SelectField("f_users", "users_id", "users_deleted is null and users_ban=0 and billing_ban=0", fmFunctionDB.Count);
            int.TryParse(str, out res.usr_act);


            // Entries with action 70 or 71 in the window; usr_conn becomes the length of the
            // returned list and stays 0 when the list is null.
            var users = worker.SelectList("f_users_actions_log", "user_id", string.Format("action_time>={0} and action_time<={1} and (action_id=70 or action_id=71)",
                worker.GetDateTime(day_start),
                worker.GetDateTime(day_stop)), true);

            if (users != null) res.usr_conn = users.Count;

            double d = 0;

            str = worker.SelectField("f_logs_ml_stats", "connected",
                string.Format("time>={0} and time<={1}", worker.GetDateTime(day_start), worker.GetDateTime(day_stop)), fmFunctionDB.Avg);
            // The average is truncated, not rounded: an average of 12.9 stores 12.
            double.TryParse(str, out d);
            res.obj_conn = (int)d;

            str = worker.SelectField("f_logs_terminals", "num_pakets",
                string.Format("time>={0} and time<={1}", worker.GetDateTime(day_start), worker.GetDateTime(day_stop)), fmFunctionDB.Sum);
            // A sum is parsed as int, so a result with a decimal point or beyond int range fails
            // to parse and leaves pkts_all at 0.
            int.TryParse(str, out res.pkts_all);

            str = worker.SelectField("f_logs_ml_stats", "pakets_per_min",
                string.Format("time>={0} and time<={1}", worker.GetDateTime(day_start), worker.GetDateTime(day_stop)), fmFunctionDB.Avg);
            double.TryParse(str, out d);
            res.pkts_minute =  (int)d;

            var objs = worker.SelectList("f_logs_terminals", "object_id", string.Format("time>={0} and time<={1}",
                worker.GetDateTime(day_start),
                worker.GetDateTime(day_stop)), true);

            if (objs != null) res.obj_data = objs.Count;

            // Only negative payments are summed, so pay_all is zero or negative.
            str = worker.SelectField("f_account_payments", "payment",
                string.Format("p_time>={0} and p_time<={1} and payment<0", 
                worker.GetDateTime(day_start),
                worker.GetDateTime(day_stop)), fmFunctionDB.Sum);
            double.TryParse(str, out res.pay_all);

            // Account ids are joined into an IN list, e.g. "5,8,13"; the dealer sum runs only when
            // at least one id exists, and otherwise pay_dlr stays 0.
            objs = worker.SelectList("f_accounts", "uid", "acc_type=2");
            if(objs != null && objs.Count > 0)
            {
                string ss = string.Join(",", objs.ToArray());

                str = worker.SelectField("f_account_payments", "payment",
                string.Format("p_time>={0} and p_time<={1} and payment<0 and acc_id in({2})",
                    worker.GetDateTime(day_start),
                    worker.GetDateTime(day_stop), ss), fmFunctionDB.Sum);
                double.TryParse(str, out res.pay_dlr);
            }


            // Counts objects per protocol across the whole f_objects table, not per day, highest
            // count first; rows that ProtoInfo.parse rejects are dropped.
            var dataTable = worker.SelectTable("select count(f_objects.object_id) as cnt, f_objects.protocol_id as proto_id, f_protocols.protocol_name as proto_name " +
                "from f_objects,f_protocols where f_protocols.protocol_id=f_objects.protocol_id group by f_objects.protocol_id order by cnt desc");
            if (dataTable != null)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    ProtoInfo info = ProtoInfo.parse(row);
                    if (info != null)
                    {
                        res.protocols.Add(info);
                    }
                }
            }

            var id = res.save(worker);

            // A failed save is logged through the worker and not thrown.
            if (id == 0)
            {
                worker.AddError("Error on save day stats");
            }
        }

        /// <summary>
        /// Returns null if any conversion or query inside the try throws, so a row with a missing
        /// or DBNull column gives null, not a partial object.
        /// </summary>
        public static SystemDayInf parse(DataRow row, FMWork worker)
        {
            SystemDayInf res = new SystemDayInf();

            try
            {
                res.cmp_all = Convert.ToInt32(row["cmp_all"]);
                res.obj_act = Convert.ToInt32(row["obj_act"]);
                res.obj_all = Convert.ToInt32(row["obj_all"]);
                res.obj_conn = Convert.ToInt32(row["obj_conn"]);
                res.obj_data = Convert.ToInt32(row["obj_data"]);
                res.pay_all = Convert.ToDouble(row["pay_all"]);
                res.pay_dlr = Convert.ToDouble(row["pay_dlr"]);
                res.pkts_all = Convert.ToInt32(row["pkts_all"]);
                res.pkts_minute = Convert.ToInt32(row["pkts_minute"]);
                res.stat_day = Convert.ToDateTime(row["stat_day"]);
                res.usr_act = Convert.ToInt32(row["usr_act"]);
                res.usr_all = Convert.ToInt32(row["usr_all"]);
                res.usr_conn = Convert.ToInt32(row["usr_conn"]);

                var id = Convert.ToInt32(row["id"]);

                var table = worker.SelectTable(table_proto_name, "day_id=" + id.ToString());

                var loaded = new List<string>();
                if (table != null)
                {
                    foreach (DataRow trow in table.Rows)
                    {
                        var info = ProtoInfo.parse(trow);
                        if (info != null)
                        {
                            res.protocols.Add(info);
                            loaded.Add(info.proto_name);
                        }
                    }
                }

                // A null list here throws inside the try, which makes parse return null.
                var ptable = worker.SelectList("f_protocols", "protocol_name");

                foreach (var s in ptable)
                {
                    // Protocols already loaded for the day are skipped; the rest are added with
                    // only their name set.
                    if (loaded.Contains(s)) continue;
                    ProtoInfo info = new ProtoInfo();
                    info.proto_name = s;
                    res.protocols.Add(info); 
                }

                // Sorting by name mixes loaded and padded entries into one alphabetical list.
                res.protocols = res.protocols.OrderBy(x => x.proto_name).ToList();
            }
            catch
            {
                res = null;
            }



            return res;
        }
    }

    public class LogInfo
    {
        /// <summary>
        /// Parse never sets level, so every loaded entry keeps 1, matching the level=1 filter in
        /// LoadErrors.
        /// </summary>
        public int level = 1;
        public string module;
        public string message;
        public string descr;
        public string extend;
        public DateTime time;

        public static LogInfo Parse(DataRow row)
        {
            return new LogInfo()
            {
                module = row["module"].ToString(),
                message = EscapeString(row["message"].ToString()),
                descr = EscapeString(row["description"].ToString()),
                extend = EscapeString(row["extension"].ToString()),
                time = Convert.ToDateTime(row["time"])
            };
        }

        /// <summary>
        /// CR is removed before LF is replaced, so "a\r\nb\t\"c\"" becomes "a&lt;br&gt;b   c" with
        /// one break per line ending.
        /// </summary>
        public static string EscapeString(string str)
        {
            return str.Replace("\r", "").Replace("\n", "<br>").Replace("\t", "   ").Replace("\"", "");
        }

        /// <summary>
        /// Any exception is swallowed; rows added before the failure stay in the returned list, and
        /// an empty range gives an empty list.
        /// </summary>
        public static List<LogInfo> LoadErrors(FMWork worker, DateTime start, DateTime stop)
        {
            List<LogInfo> result = new List<LogInfo>();

            try
            {
                var dataTable = worker.SelectTable("f_logs",
                    new List<string> { "time", "module", "message", "description", "extension" },
                    string.Format("time>={0} and time<={1} and level=1",
                            worker.GetDateTime(start),
                            worker.GetDateTime(stop)), false);

                if (dataTable == null || dataTable.Rows.Count == 0) return result;

                foreach (DataRow row in dataTable.Rows)
                {
                    result.Add(Parse(row));
                }
            }
            catch { }

            return result;
        }
    }

    public class ExtendedSystemInfo
    {
        public List<LogInfo> logsLines = new List<LogInfo>();
        public List<NORTALIN.Reference.fmRetranslation> RetranslationsList = new List<Reference.fmRetranslation>();
        public List<NORTALIN.Base.FObject> BadObjects = new List<Base.FObject>();

        /// <summary>
        /// The counts are computed on each read from the current lists, so they follow any later
        /// reassignment.
        /// </summary>
        public int ErrorsCount { get { return logsLines.Count; } }
        public int RetranslationsCount { get { return RetranslationsList.Count; } }
        public int RetranslationsActive
        {
            get
            {
                return RetranslationsList.Count(x => x.Active);
            }
        }

        public IEnumerable<NORTALIN.Reference.fmRetranslation> RetranslationsListWithErrors
        {
            get
            {
                // Lazily evaluated: the filter runs each time the sequence is enumerated, against
                // the list as it is then.
                return RetranslationsList.Where(x => x.Active && !string.IsNullOrEmpty(x.Status));
            }
        }        

        /// <summary>
        /// The steps run in order inside one try, so a failure skips the rest and leaves later
        /// fields at their empty defaults; if LoadAll succeeds and the objects step throws,
        /// RetranslationsList is filled while BadObjects stays empty.
        /// </summary>
        public ExtendedSystemInfo(FMWork worker, DateTime start, DateTime stop, string lang)
        {
            try
            {
                RetranslationsList = NORTALIN.Reference.fmRetranslation.LoadAll(worker, false);
                logsLines = LogInfo.LoadErrors(worker, start, stop);

                var bm = new BaseManager(worker);
                var om = new ObjectsManager(bm);
                // SetWorkWeb is called with the requested language before Objs is read below.
                om.SetWorkWeb(lang);

                BadObjects = om.Objs.Where(x => x.sensorManager.BadSensors.Count > 0).ToList();


            }
            catch (Exception ex)
            {
                worker.AddError("ExtendedSystemInfo constr",ex);
            }

        }
    }

}
