/*
 * Builds API records for logging terminal sources by reading the LoggingTerminalSource table and
 * adding each object's name and IMEI from f_objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using NORTALIN.Web;
using System.Data;

namespace NORTALIN.Base {
    [DataContract]
    public class LoggingTerminalSourceApi {

        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string imei { get; set; }
        [DataMember]
        public ulong oid { get; set; }

        [DataMember]
        public DateTime addDate { get; set; }

        public static List<LoggingTerminalSourceApi> GetListAll(FMWork worker) {
            List<LoggingTerminalSourceApi> res = new List<LoggingTerminalSourceApi>();
            // A null table gives an empty list.
            DataTable dt = worker.SelectTable(LoggingTerminalSource.tableName);
            if (dt == null) return res;
            foreach (DataRow dr in dt.Rows) {
                var lts = LoggingTerminalSource.Parse(dr, false);
                // Rows that fail to parse, or whose object has no f_objects row, are left out of
                // the result.
                if (lts == null) continue;
                var ltsa = GetFromOrigin(worker, lts);
                if (ltsa == null) continue;
                res.Add(ltsa);
            }
            return res;
        }

        public static LoggingTerminalSourceApi GetFromOrigin(FMWork worker, LoggingTerminalSource info) {
            // Returns null for null input, and also when the object row is missing.
            if (info == null) return null;

            LoggingTerminalSourceApi res = new LoggingTerminalSourceApi() {
                addDate = info.addDate,
                oid = info.ObjectID
            };
            //object_name
            DataRow dr = worker.SelectRow("f_objects", new List<string>() { "object_name", "imei" }, "object_id=" + res.oid, "object_id", true);
            if (dr == null) return null;
            res.imei = dr["imei"].ToString();
            res.name = dr["object_name"].ToString();

            return res;
        }
    }
}
